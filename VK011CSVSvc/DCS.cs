/*
 * Runs as a Windows service that takes serial-port and channel settings from the DCSModules/VK011
 * configuration section, passes them to a VK011Manager, and appends each temperature record the
 * manager reports to a CSV file. OnStart configures the manager, registers VK011Data and
 * VK011Error as its callbacks, writes a header row, and only then calls InitVK011; OnStop calls
 * CleaupVK011. Every write opens its file in append mode and closes it again, so no stream is held
 * between records. Errors go to a text log in the same directory, with the Windows Application
 * event log as the fallback, and a running error count stops the service once it passes
 * ERRORLIMIT.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using VK011Manager;
using System.Configuration;

namespace VK011CSVSvc
{
  public class DCS :  ServiceBase
    {
        /// <summary>
        /// Created in the constructor and configured in OnStart; every setting is written before
        /// InitVK011 is called at the end of OnStart.
        /// </summary>
        private VK011Manager.VK011Manager vkMgr;
        /// <summary>
        /// Directory for the CSV files and the service text log, read from appSettings in OnStart
        /// and joined to file names with the platform directory separator.
        /// </summary>
        private string LogPath;
        /// <summary>
        /// Counts calls to VK011Error over the life of the service; nothing here resets it.
        /// </summary>
        private int errorCount;
        /// <summary>
        /// Quote character written around every CSV field.
        /// </summary>
        private String delimiter = "\"";
        private String separator = ",";
        /// <summary>
        /// When true, records go to a file named for the current day; replaced from appSettings in
        /// OnStart.
        /// </summary>
        private bool DailyFile = true;
        
        /// <summary>
        /// With the post-increment test in VK011Error the service stops on the twelfth error: the
        /// eleventh call sees errorCount 10, which is not above 10, and the twelfth sees 11.
        /// </summary>
        protected int ERRORLIMIT = 10;

        //Component object
        private System.ComponentModel.IContainer components;


        public DCS()
        {
            InitializeComponent();

            vkMgr = new VK011Manager.VK011Manager();
  
        }

        /// <summary>
        /// Each setting re-reads the DCSModules/VK011 section as a NameValueCollection; a missing
        /// key yields null, so int.Parse or Equals on it throws and the start fails.
        /// </summary>
        protected override void OnStart(string[] args)
        {   
            // Write settings
            vkMgr.PortName = ((System.Collections.Specialized.NameValueCollection)
                          System.Configuration.ConfigurationManager.GetSection("DCSModules/VK011"))["PortName"];
            vkMgr.BaudRate = int.Parse(((System.Collections.Specialized.NameValueCollection)
                          System.Configuration.ConfigurationManager.GetSection("DCSModules/VK011"))["BaudRate"]);
            vkMgr.DataBits = int.Parse(((System.Collections.Specialized.NameValueCollection)
                          System.Configuration.ConfigurationManager.GetSection("DCSModules/VK011"))["DataBits"]);
            int stopBits = int.Parse(((System.Collections.Specialized.NameValueCollection)
                          System.Configuration.ConfigurationManager.GetSection("DCSModules/VK011"))["StopBits"]);
            // Config value 0, 1 or 2 maps to the matching StopBits member; any other number, such
            // as 3, falls back to One.
            switch (stopBits)
            {
                case 0:
                    vkMgr.StopBits = System.IO.Ports.StopBits.None;
                    break;
                case 1:
                    vkMgr.StopBits = System.IO.Ports.StopBits.One;
                    break;
                case 2:
                     vkMgr.StopBits = System.IO.Ports.StopBits.Two;
                     break;
                default:
                    vkMgr.StopBits = System.IO.Ports.StopBits.One;
                    break;
            }
            // Matching is exact and case-sensitive, so "even" or a missing value falls to the
            // default of None.
            switch (((System.Collections.Specialized.NameValueCollection)
                          System.Configuration.ConfigurationManager.GetSection("DCSModules/VK011"))["Parity"])
            {
                case "None":
                    vkMgr.Parity = System.IO.Ports.Parity.None;
                    break;
                case "Even":
                    vkMgr.Parity = System.IO.Ports.Parity.Even;
                    break;
                case "Odd":
                    vkMgr.Parity = System.IO.Ports.Parity.Odd;
                    break;
                default:
                    vkMgr.Parity = System.IO.Ports.Parity.None;
                    break;
            }


            vkMgr.TemperatureUnit = ((System.Collections.Specialized.NameValueCollection)
                          System.Configuration.ConfigurationManager.GetSection("DCSModules/VK011"))["TemperatureUnit"];
            vkMgr.SampleRateUnit = ((System.Collections.Specialized.NameValueCollection)
                          System.Configuration.ConfigurationManager.GetSection("DCSModules/VK011"))["SampleRateUnit"];
            vkMgr.SampleRateValue = int.Parse(((System.Collections.Specialized.NameValueCollection)
                          System.Configuration.ConfigurationManager.GetSection("DCSModules/VK011"))["SampleRateValue"]);
            // Only the exact lowercase string "true" enables a channel; "True" or "1" leaves it
            // off.
            vkMgr.CollectChannel1 = ((System.Collections.Specialized.NameValueCollection)
                          System.Configuration.ConfigurationManager.GetSection("DCSModules/VK011"))["Channel1Present"].Equals("true");
            vkMgr.CollectChannel2 = ((System.Collections.Specialized.NameValueCollection)
                          System.Configuration.ConfigurationManager.GetSection("DCSModules/VK011"))["Channel2Present"].Equals("true");
            vkMgr.CollectChannel3 = ((System.Collections.Specialized.NameValueCollection)
                          System.Configuration.ConfigurationManager.GetSection("DCSModules/VK011"))["Channel3Present"].Equals("true");
            vkMgr.CollectChannel4 = ((System.Collections.Specialized.NameValueCollection)
                          System.Configuration.ConfigurationManager.GetSection("DCSModules/VK011"))["Channel4Present"].Equals("true");
            // Callbacks are attached before InitVK011 so that records or errors raised from
            // initialisation onward have a handler.
            vkMgr.CallBackHandler = new TemperatureDataHandler(VK011Data);
            vkMgr.OnError = new ErrorHandler(VK011Error);

            LogPath = ConfigurationManager.AppSettings.Get("LogFileLocation");
            DailyFile = ConfigurationManager.AppSettings.Get("DailyFile").Equals("true");

            // Runs after LogPath and DailyFile are read because it needs both; it appends a header
            // on every start, so a file spanning restarts holds several header rows.
            VK011WriteChannelInfo();
            vkMgr.InitVK011();
        }


        protected override void OnStop()
        {
            vkMgr.CleaupVK011();
        }

        #region private methods

        /// <summary>
        /// Writes the header row: a quoted Timestamp column followed by the four channel labels
        /// from configuration, into the file VK011Data would choose at this moment.
        /// </summary>
        private void VK011WriteChannelInfo()
        {
            StreamWriter logFile = null;
            try
            {
                if (DailyFile)
                {
                    // Daily name is VK011_ plus a four-digit year, two-digit month and two-digit
                    // day, so the files sort by date.
                    logFile = File.AppendText(LogPath + Path.DirectorySeparatorChar + "VK011_" + DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + ".csv");
                }
                else
                {
                    logFile = File.AppendText(LogPath + Path.DirectorySeparatorChar + "VK011.csv");
                }

                logFile.WriteLine(delimiter + "Timestamp" + delimiter + separator
                + delimiter + ((System.Collections.Specialized.NameValueCollection)
                          ConfigurationManager.GetSection("DCSModules/VK011"))["Channel1Label"] + delimiter
                + separator + delimiter + ((System.Collections.Specialized.NameValueCollection)
                          ConfigurationManager.GetSection("DCSModules/VK011"))["Channel2Label"] + delimiter 
                + separator + delimiter + ((System.Collections.Specialized.NameValueCollection)
                          ConfigurationManager.GetSection("DCSModules/VK011"))["Channel3Label"] + delimiter
                + separator + delimiter + ((System.Collections.Specialized.NameValueCollection)
                          ConfigurationManager.GetSection("DCSModules/VK011"))["Channel4Label"] + delimiter );
            }
            catch (Exception e)
            {
                // A failure to open or write the file is reported and counted like any device
                // error.
                VK011Error(e.Message, e);
            }
            finally
            {
                if (logFile != null)
                {
                    logFile.Close();
                    logFile.Dispose();
                }

            }
        }

        /// <summary>
        /// Called by the manager for each TempRecord; appends one row of six quoted fields, the
        /// timestamp, four channel temperatures and the unit, so rows carry one more column than
        /// the header.
        /// </summary>
        private void VK011Data(TempRecord temperatures)
        {
            StreamWriter logFile = null;
            try
            {
                if (DailyFile)
                {
                    // The name is recomputed for every record, so a new day's file starts with
                    // that day's first record, without the header that VK011WriteChannelInfo
                    // writes.
                    logFile = File.AppendText(LogPath + Path.DirectorySeparatorChar + "VK011_" + DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + ".csv");
                }
                else
                {
                    logFile = File.AppendText(LogPath + Path.DirectorySeparatorChar + "VK011.csv");
                }

                logFile.WriteLine(delimiter + temperatures.timestamp.ToString() + delimiter + separator
                                      + delimiter + temperatures.channel1Temperature.ToString() + delimiter
                                      + separator + delimiter + temperatures.channel2Temperature.ToString() + delimiter 
                                      + separator + delimiter + temperatures.channel3Temperature.ToString() + delimiter
                                      + separator + delimiter + temperatures.channel4Temperature.ToString() + delimiter 
                                      + separator + delimiter + temperatures.temperatureUnit + delimiter );
            }
            catch (Exception e)
            {
                VK011Error(e.Message, e);
            }
            finally
            {
                // Releasing the stream after each row leaves the file unlocked between records.
                if (logFile != null)
                {
                    logFile.Close();
                    logFile.Dispose();
                }

            }
        }
        
        /// <summary>
        /// Logs the message at Information level, then the exception's message and its inner
        /// exception's message, if any, at Error level; with e null only the message is written.
        /// </summary>
        private void VK011Error(string message, Exception e)
        {
            WriteToApplicationLog(message,
                                       EventLogEntryType.Information);
            if(e != null)
            {
                WriteToApplicationLog(e.Message, EventLogEntryType.Error);
            }
            if (e != null && e.InnerException != null)
            {
                WriteToApplicationLog(e.InnerException.Message, EventLogEntryType.Error);
            }
            // Stop runs OnStop, which cleans up the manager.
            if (errorCount++ > ERRORLIMIT)
            {
                WriteToApplicationLog("Too many errors. Shutting down service.", EventLogEntryType.Error);
                Stop();
            }
        }

        /// <summary>
        /// Appends one line, the message followed by the entry type in brackets, to
        /// VK011_ServiceLog.txt in LogPath.
        /// </summary>
        private void WriteToApplicationLog(string message, EventLogEntryType type)
        {
            StreamWriter logFile = null;
            try
            {
                logFile = File.AppendText(LogPath + Path.DirectorySeparatorChar + "VK011_ServiceLog.txt");
                logFile.WriteLine(message + " [" + type.ToString() + "]");
            }
            catch (Exception e)
            {
                // The original message is not forwarded; the Windows log receives the log path and
                // the exception text instead.
                WriteToWindowsLog("Error writing to Log File at" + LogPath, EventLogEntryType.Error );
                WriteToWindowsLog(e.Message, EventLogEntryType.Error);
                
            }
            finally {
                if ( logFile != null){
                    logFile.Close();
                    logFile.Dispose();
                }
                
            }
        }

        /// <summary>
        /// Registers the event source under the Application log on first use, then writes the
        /// entry; exceptions here are not caught.
        /// </summary>
        private void WriteToWindowsLog(string message, EventLogEntryType type)
        {
            string sSource = "VK011 Data Collection Service";
            string sLog = "Application";
      
            if (!EventLog.SourceExists(sSource))
            {
                EventLog.CreateEventSource(sSource, sLog);
            }

            EventLog.WriteEntry(sSource, message, type);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if( disposing && (components != null) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }
        
        /// <summary>
        /// Sets the name the service controller sees; runs from the constructor before the manager
        /// is created.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            this.ServiceName = "VK011 CSV Logger Service";
        }
        #endregion
    }
}
