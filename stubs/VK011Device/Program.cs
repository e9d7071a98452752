// Stand-in for the VK011 temperature logger, played on the device end of a pseudo-terminal pair.
// Usage: VK011Device <device end> <readings file> [title]
// It answers the menu commands one a line (? opens the menu, S steps to and answers the next option of the
// current group, N moves to the next group, X runs). Running, it sends a clear-screen line, the title, then a set
// of readings every sample period: one line of four degC values (empty: sensor not connected; any other field
// that is not a number goes out as it is) of the readings file a set, in turn. Lines end in CR LF and go out
// paced as a 9600-baud line sends them.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace VK011Device
{
    static class Program
    {
        private static readonly string[][] options =
        {
            new[] { "DegC", "DegF" }, new[] { "CSV Y", "CSV N" }, new[] { "Short", "Long" }, new[] { "Sec", "Min" }
        };
        private static readonly int[] optionCounts = { 2, 2, 2, 2, 60 };
        private static readonly int[] selected = new int[5];
        private static FileStream output;
        private static int running;

        static void Main(string[] args)
        {
            string[] readings = File.ReadAllLines(args[1]);
            string title = args.Length > 2 ? args[2] : "QKits.com";
            FileStream input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            int group = -1;   //menu closed
            StringBuilder line = new StringBuilder();
            byte[] buffer = new byte[256];
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (buffer[i] != '\n')
                    {
                        line.Append((char)buffer[i]);
                        continue;
                    }
                    string command = line.ToString().Trim();
                    line.Clear();
                    if (command == "?")
                    {
                        Interlocked.Increment(ref running);
                        group = 0;
                    }
                    else if (group >= 0 && command == "S")
                    {
                        selected[group] = (selected[group] + 1) % optionCounts[group];
                        Send(Option(group));
                    }
                    else if (group >= 0 && command == "N")
                    {
                        group = (group + 1) % optionCounts.Length;
                    }
                    else if (group >= 0 && command == "X")
                    {
                        group = -1;
                        int run = Interlocked.Increment(ref running);
                        new Thread(() => Run(run, title, readings)) { IsBackground = true }.Start();
                    }
                }
            }
        }

        private static string Option(int group)
        {
            string unit = options[3][selected[3]];
            switch (group)
            {
                case 3:
                    return "Sample rate " + unit;
                case 4:
                    return string.Format("Sample rate {0:00} {1}", selected[4] + 1, unit);
                default:
                    return options[group][selected[group]];
            }
        }

        private static void Run(int run, string title, string[] readings)
        {
            bool degF = selected[0] == 1;
            int period = (selected[4] + 1) * (selected[3] == 0 ? 1000 : 60000);
            Send("\x1B[2J");
            Send(title);
            for (int set = 0; run == running; set++)
            {
                string[] values = readings[set % readings.Length].Split(',');
                for (int sensor = 0; sensor < 4 && sensor < values.Length; sensor++)
                {
                    double value;
                    if (double.TryParse(values[sensor], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        Send(string.Format(CultureInfo.InvariantCulture, "Sensor {0},{1:0.0}", sensor + 1,
                            degF ? value * 9 / 5 + 32 : value));
                    }
                    else if (values[sensor].Trim() != "")
                    {
                        Send(string.Format("Sensor {0},{1}", sensor + 1, values[sensor].Trim()));
                    }
                }
                Thread.Sleep(period);
            }
        }

        private static void Send(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text + "\r\n");
            lock (output)
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
                // About a millisecond a character, as at 9600 baud.
                Thread.Sleep(bytes.Length);
            }
        }
    }
}
