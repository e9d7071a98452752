namespace VK011Manager
{
    using System;
    using System.Threading;
    using System.IO.Ports;
    using System.Globalization;


    /// <summary>
    /// One complete set of readings. Unselected channels hold 0, and the unit is the one configured
    /// when the set was sent.
    /// </summary>
    public struct TempRecord
    {
        public DateTime timestamp;
        public double channel1Temperature;
        public double channel2Temperature;
        public double channel3Temperature;
        public double channel4Temperature;
        public string temperatureUnit;
    }
    /// <summary>
    /// Called on the serial port's event thread, once for each complete set.
    /// </summary>
    public delegate void TemperatureDataHandler(TempRecord temperatures);
    /// <summary>
    /// Called from the serial event thread or the timer thread, with a user message and the cause.
    /// </summary>
    public delegate void ErrorHandler(string message, Exception e);
    public class VK011Manager
    {
        //user configurable variables
        private string portName = "COM1";
        private int baudRate = 9600;
        private int dataBits = 8;
        private StopBits stopBits = StopBits.One;
        private Parity parity = Parity.None;
        private bool collectChannel1 = true;
        private bool collectChannel2 = false;
        private bool collectChannel3 = false;
        private bool collectChannel4 = false;

        private char[] delimiterChars = { ',', '\t' };
        private string sampleRateUnit = "Min";
        private int sampleRateValue = 1;
        private string temperatureUnit = "DegC";

        private bool validated = false;
        private bool fault = false;
        private bool channel1Collected = false;
        private bool channel2Collected = false;
        private bool channel3Collected = false;
        private bool channel4Collected = false;

        //status variables for the communication port
        SerialPort comPort = null;     //port connected to VK011
        /// <summary>
        /// Stays true during setup so the data event ignores incoming bytes.
        /// </summary>
        bool suspended = true;  //flag to suspend event handler when new data is cominb in

        private TemperatureDataHandler callbackHandler = null; //delegate for handler to be called when temperature data is collected
        private ErrorHandler errorHandler = null; //delegate for handler to be called when an error occurs
        TempRecord vk011Data = new TempRecord();
        /// <summary>
        /// Delay in milliseconds after each command sent to the device.
        /// </summary>
        private static int COMMANDWAIT = 100;
        private CultureInfo culture = new CultureInfo("en-US");
        private Timer receiveTimer;
        /// <summary>
        /// Milliseconds allowed from a Sensor 1 line until the set completes.
        /// </summary>
        static int timerTimeout = 10000; //ten seconds until we give the user an error

        //Properties
        public string PortName
        {
            get { return this.portName; }
            set { this.portName = value; }
        }

        public int BaudRate
        {
            get { return this.baudRate; }
            set { this.baudRate = value; }

        }

        public int DataBits
        {
            get { return this.dataBits; }
            set { this.dataBits = value; }


        }

        public StopBits StopBits
        {
            get { return this.stopBits; }
            set { this.stopBits = value; }
        }


        public Parity Parity
        {
            get { return this.parity; }
            set { this.parity = value; }

        }

        public bool CollectChannel1
        {
            get { return this.collectChannel1; }
            set { this.collectChannel1 = value; }
        }

        public bool CollectChannel2
        {
            get { return this.collectChannel2; }
            set { this.collectChannel2 = value; }
        }

        public bool CollectChannel3
        {
            get { return this.collectChannel3; }
            set { this.collectChannel3 = value; }
        }

        public bool CollectChannel4
        {
            get { return this.collectChannel4; }
            set { this.collectChannel4 = value; }
        }

        public string TemperatureUnit
        {
            get { return this.temperatureUnit; }
            set
            {
                // Values other than DegC and DegF are silently ignored, and the previous unit is
                // kept.
                if (value.Equals("DegC") || (value.Equals("DegF")))
                {
                    this.temperatureUnit = value;
                }
            }
        }

        public string SampleRateUnit
        {
            get { return this.sampleRateUnit; }

            set { this.sampleRateUnit = value; }

        }

        public int SampleRateValue
        {
            get { return this.sampleRateValue; }

            set { this.sampleRateValue = value; }

        }

        public TemperatureDataHandler CallBackHandler
        {
            set { this.callbackHandler = value; }
        }

        public ErrorHandler OnError
        {
            set { this.errorHandler = value; }
        }

        /**
        * Methods
        * 
        */

        //constructors
        public VK011Manager(SerialPort newPort)
        {

            //save reference to port
            comPort = newPort;

        }

        public VK011Manager()
        {
            // The port settings are applied from the properties when InitVK011 is called.
            this.comPort = new SerialPort();
        }

        /// <summary>
        /// Configures and opens the port, sends the setup commands, then starts the device running.
        /// It returns false if any step throws, and the exception is passed to the error handler.
        /// </summary>
        public bool InitVK011()
        {
            bool initialized = false;

            try
            {
                //open serial port and configure it
                InitComPort();
                // Pause between opening, configuring and each command so the device has time to
                // act before the next step.
                Thread.Sleep(COMMANDWAIT);
                comPort.Open();
                Thread.Sleep(COMMANDWAIT);
                //put device into ascii addressed multi-drop mode 
                //send a QUERY command to set all VK011s into ascii addressed mode
                comPort.WriteLine("?");
                Thread.Sleep(COMMANDWAIT);
                //send a SELECT command with the temperatureUnit to set it for all
                SendCommandAndRepeat("S", temperatureUnit);
                Thread.Sleep(COMMANDWAIT);
                //open and close the menu as a method of clearing out the error message in the response buffer
                comPort.WriteLine("N");
                Thread.Sleep(COMMANDWAIT);
                //send the CSV Y command to change the output format
                SendCommandAndRepeat("S", "CSV Y");
                Thread.Sleep(COMMANDWAIT);
                //open and close the menu as a method of clearing out the error message in the response buffer
                comPort.WriteLine("N");
                Thread.Sleep(COMMANDWAIT);
                //send the Short command to change output type to Short
                SendCommandAndRepeat("S", "Short");
                Thread.Sleep(COMMANDWAIT);
                //open and close the menu as a method of clearing out the error message in the response buffer
                comPort.WriteLine("N");
                Thread.Sleep(COMMANDWAIT);
                //send the Sample rate command with the proper time unit
                SendCommandAndRepeat("S", string.Format("Sample rate {0}", sampleRateUnit));
                Thread.Sleep(COMMANDWAIT);
                //open and close the menu as a method of clearing out the error message in the response buffer
                comPort.WriteLine("N");
                Thread.Sleep(COMMANDWAIT);
                //send the Sample rate command with the proper time value
                SendCommandAndRepeat("S", string.Format("Sample rate {0:00} {1}", sampleRateValue, sampleRateUnit));
                Thread.Sleep(COMMANDWAIT);
                // Drop the leftover setup replies so the first line the handler reads is output
                // after the run command.
                comPort.DiscardInBuffer();
                //send the run command
                comPort.WriteLine("X");
                Thread.Sleep(COMMANDWAIT);
                // Create the timer disarmed, with due time and period Timeout.Infinite. It stays idle until
                // the first Sensor 1 line.
                receiveTimer = new Timer(new TimerCallback(timedOut), null, Timeout.Infinite, Timeout.Infinite);
                //allow the event handler to respond to data
                suspended = false;
                initialized = true;
            }
            catch (Exception e)
            {
                // Leave the port closed and without the handler, so that a retry can set it up again.
                comPort.DataReceived -= new SerialDataReceivedEventHandler(PortDataReceived);
                comPort.Close();
                if (errorHandler != null)
                {
                    errorHandler(string.Format("Error initializing the serial port {0}: {1}\n",portName,e.Message), e);
                }
            }

            return initialized;
        }

        /// <summary>
        /// The timer only exists after a successful InitVK011.
        /// </summary>
        public void CleaupVK011()
        {
            comPort.Close();
            if (receiveTimer != null)
            {
                receiveTimer.Dispose();
            }
        }


        /**
         * This is the method that handles the data coming in from the VK011.
         */
        private void PortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            //if the event handler is not suspended, this is an operation report
            if (!suspended)
            {
                //if we are not validatd
                if (!validated)
                {
                    //see if the device talkng on this port is a valid VK011
                    try
                    {
                        validated = TestVK011();
                    }
                    catch (Exception ex)
                    {
                        if (errorHandler != null)
                        {
                            errorHandler(string.Format("Error reading the serial port {0}: {1}", portName, ex.Message), ex);
                        }
                        return;
                    }
                    //if we were not validated by, we have a fault
                    fault = !validated;
                }

                //if we have not had a fault
                if (!fault)
                {
                    try
                    {
                        //read a line of delieted ascii values
                        string[] channels = ReadCleanLineDelimited(comPort).Split(delimiterChars);
                        // ReadCleanLineDelimited has already removed tabs, so only commas split the
                        // line. "Sensor 2,23.5" gives the label "Sensor 2" and the value "23.5". Lines
                        // with any other label change nothing.
                        switch (channels[0])
                        {
                            case "Sensor 1":
                            
                                if (receiveTimer != null)
                                {
                                    // Only a Sensor 1 line arms the timeout. If the rest of the
                                    // selected channels do not arrive within ten seconds of it,
                                    // timedOut reports an error.
                                    receiveTimer.Change(VK011Manager.timerTimeout, VK011Manager.timerTimeout);
                                }
                                if (collectChannel1)
                                {
                                    // Parsing with en-US culture reads '.' as the decimal point
                                    // whatever the machine's locale is. The float result is widened
                                    // into the double field.
                                    vk011Data.channel1Temperature = float.Parse(channels[1], culture);
                                    channel1Collected = true;
                                }
                                break;
                            case "Sensor 2":
                                if (collectChannel2)
                                {
                                    vk011Data.channel2Temperature = float.Parse(channels[1], culture);
                                    channel2Collected = true;
                                }
                                break;
                            case "Sensor 3":
                                if (collectChannel3)
                                {
                                    vk011Data.channel3Temperature = float.Parse(channels[1], culture);
                                    channel3Collected = true;
                                }
                                break;
                            case "Sensor 4":
                                if (collectChannel4)
                                {
                                    vk011Data.channel4Temperature = float.Parse(channels[1], culture);
                                    channel4Collected = true;
                                }
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A read timeout, a line without a value or a value that is not a number is
                        // reported, and the next data event reads on.
                        if (errorHandler != null)
                        {
                            errorHandler(string.Format("Error reading the serial port {0}: {1}", portName, ex.Message), ex);
                        }
                        return;
                    }

                    // A set is complete only when every selected channel has a reading since the
                    // last set. Unselected channels count as done. For example, with channels 1
                    // and 3 selected, the callback fires after the Sensor 1 and Sensor 3 lines,
                    // and Sensor 2 lines are ignored.
                    if((((collectChannel1 && channel1Collected) || !collectChannel1)
                        && (collectChannel2 && channel2Collected || !collectChannel2)
                        && (collectChannel3 && channel3Collected || !collectChannel3) 
                        && (collectChannel4 && channel4Collected || !collectChannel4)))
                    {
                        // Once the set is complete, disarm the timeout so no error fires between
                        // sets. The next Sensor 1 line arms it again.
                        receiveTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        vk011Data.temperatureUnit = temperatureUnit;
                        vk011Data.timestamp = DateTime.Now;
                        // TempRecord is a struct, so the callback receives a copy, and the resets
                        // below do not change the record it was given.
                        callbackHandler(vk011Data);
                        // Clear the values and flags so the next set starts empty. Unselected
                        // channels are always reported as 0.
                        vk011Data.channel1Temperature = 0;
                        vk011Data.channel2Temperature = 0;
                        vk011Data.channel3Temperature = 0;
                        vk011Data.channel4Temperature = 0;
                        channel1Collected = false;
                        channel2Collected = false;
                        channel3Collected = false;
                        channel4Collected = false;
                    }
                }
                else
                {
                    // Each data event that arrives while the title has not matched raises this
                    // error.
                    if (errorHandler != null)
                    {
                        errorHandler("The VK011 was not recognized.", new Exception("VK011 not connected."));
                    }
                }
            }
        }

        public void timedOut(Object stateInfo)
        {
            // This runs on a thread-pool thread. It disarms the timer so the error is reported
            // once per missed set, until a Sensor 1 line arms the timer again.
            receiveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (errorHandler != null)
            {
                errorHandler("Are all sensors connected to the VK011?", new TimeoutException("Data collection timeout occured."));
            }
        }

        /**
         * This method reads a line from a comm port, cleans it up and removes the commas
         */
        private string ReadCleanLine(SerialPort port)
        {
            //read a line from the serial port
            string readLine = ReadCleanLineDelimited(port);

            //remove any commas from the string as we don't need them and the parsing gets easier
            while (readLine.IndexOf(',') > -1)
            {
                readLine = readLine.Remove((readLine.IndexOf(',')), 1);
            }
            //return the string after trimming off white space
            return readLine.Trim();
        }

        /**
        * This method reads a line from a comm port and cleans it up
        */
        private string ReadCleanLineDelimited(SerialPort port)
        {
            //read a line from the serial port
            string readLine = port.ReadLine();
            // Skip empty lines and this exact sequence so they are never taken as a reply or a
            // reading. ReadLine blocks up to ReadTimeout and then throws TimeoutException.
            while (readLine.Equals("") || readLine.Equals("\x1B[2J\r"))
            {
                readLine = port.ReadLine();
            }

            //remove any newline charaters from the string as we don't need them and the parsing gets easier
            while (readLine.IndexOf('\n') > -1)
            {
                readLine = readLine.Remove((readLine.IndexOf('\n')), 1);
            }

            //remove any tab charaters from the string as we don't need them and the parsing gets easier
            while (readLine.IndexOf('\t') > -1)
            {
                readLine = readLine.Remove((readLine.IndexOf('\t')), 1);
            }

            //remove any carriage return charaters from the string as we don't need them and the parsing gets easier
            while (readLine.IndexOf('\r') > -1)
            {
                readLine = readLine.Remove((readLine.IndexOf('\r')), 1);
            }

            //remove any form feed charaters from the string as we don't need them and the parsing gets easier
            while (readLine.IndexOf('\f') > -1)
            {
                readLine = readLine.Remove((readLine.IndexOf('\f')), 1);
            }

            //remove any vertical tab charaters from the string as we don't need them and the parsing gets easier
            while (readLine.IndexOf('\v') > -1)
            {
                readLine = readLine.Remove((readLine.IndexOf('\v')), 1);
            }

            //remove any "NULL" charaters from the string as we don't need them and the parsing gets easier
            while (readLine.IndexOf('\0') > -1)
            {
                readLine = readLine.Remove((readLine.IndexOf('\0')), 1);
            }

            //        return the string after trimming off white space
            return readLine.Trim();
        }

        /**
        *   This method repeats a command until the proper response is found to make sure that the 
        * VK011 validates what it is doing.
        */
        private bool SendCommandAndRepeat(string Command, string Response)
        {
            // The counter is decremented before the check, so the command is sent at most 101
            // times. Each try waits COMMANDWAIT and then up to ReadTimeout for a line. The result
            // is true only if the expected reply was seen.
            int tries = 101;
            bool repeatSend = true;   //we begin by repeating the command
            //continue to resend the command until we get back the expected response
            while (repeatSend)
            {
                //throw out any old data
                comPort.DiscardInBuffer();
                //send the command
                comPort.WriteLine(Command);
                //Delay while the command is processed
                Thread.Sleep(COMMANDWAIT);
                //read a clean version of the response line
                repeatSend = !(ReadCleanLine(comPort)).Equals(Response);

                //if we have tried the command enough times, and things are seeminly not working, bail out
                if (--tries == 0) { break; }
            }
            return !(repeatSend);
        }

        /**
        * This method opens sets up the comPort to talk to the VK011.
        */
        private void InitComPort()
        {
            //attach the port name
            comPort.PortName = portName;
            //set the baud rate
            comPort.BaudRate = baudRate;
            //set data bits
            comPort.DataBits = dataBits;

            //set stop bits
            comPort.StopBits = stopBits;
            //set parity check
            comPort.Parity = parity;

            //We want to do our own port validation and don't want to rely on
            //the "CD" control signal that might be sent by the device.
            comPort.Handshake = Handshake.None;
            //Some USB-serial converters drop the "Data Terminal Ready (DTR)"
            //control signal when the port is opened.  The VK011 requires DTR to be
            //high to talk.
            comPort.DtrEnable = true;
            // RTS is raised along with DTR even though handshaking is off.
            comPort.RtsEnable = true;
            //We need enough of a timeout to allow our commands to complete and
            //a little margin for response time.
            comPort.ReadTimeout = 1500;

            //Set the event handler for when data is recieved on the COM port
            comPort.DataReceived += new SerialDataReceivedEventHandler(PortDataReceived);

            //We get perdiodic character updates from the VK011, but since we
            //are waiting on multiple values, we'll use some character count limit as a trigger event.
            comPort.ReceivedBytesThreshold = 80;

            //the SerialDataReceivedEventHandler we assigned will now be managing serial port events.
        }

        /**
        *   This method tests the recieved string for the title of the VK011 device
        */
        private bool TestVK011()
        {
            return ReadCleanLine(comPort).Equals("QKits.com");
        }


    }
}
