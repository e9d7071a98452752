using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace VK011.Tests
{
    /// <summary>
    /// One run of the service as Program starts it, from a copy of its build output with its own configuration,
    /// against the stand-in device on a pseudo-terminal pair, as stubs/run.sh joins them.
    /// </summary>
    sealed class ServiceRun : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("vk011").FullName;
        public string Port => Path.Combine(Dir, "port");
        /// <summary>
        /// Today's CSV when DailyFile is true.
        /// </summary>
        public static string DailyCsv => string.Format("VK011_{0:yyyyMMdd}.csv", DateTime.Now);
        private readonly StringBuilder errors = new StringBuilder();
        private Process socat, device, service;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        /// <summary>
        /// Copies the build output, points PortName and LogFileLocation into the run's folder, and changes the
        /// settings given as key, value pairs.
        /// </summary>
        public ServiceRun(params string[] settings)
        {
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(Dir, Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            string config = Path.Combine(Dir, "VK011CSVSvc.dll.config");
            string text = File.ReadAllText(config);
            settings = new[] { "PortName", Port, "LogFileLocation", Dir }.Concat(settings).ToArray();
            for (int i = 0; i < settings.Length; i += 2)
            {
                text = Regex.Replace(text, "key=\"" + settings[i] + "\" value=\"[^\"]*\"", "key=\"" + settings[i] + "\" value=\"" + settings[i + 1] + "\"");
            }
            File.WriteAllText(config, text);
        }

        /// <summary>
        /// Makes the pty pair at Port and starts the device with the readings, one set a line; no title starts no device.
        /// </summary>
        public void StartDevice(string title, params string[] readings)
        {
            File.WriteAllLines(Path.Combine(Dir, "readings.txt"), readings);
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + Port + ".device");
            Until(() => File.Exists(Port) && File.Exists(Port + ".device"), 10);
            if (title != null)
            {
                device = Process.Start("dotnet", Path.Combine(Dir, "VK011Device.dll") + " " + Port + ".device " + Path.Combine(Dir, "readings.txt") + " " + title);
            }
        }

        public void StartService()
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(Dir, "VK011CSVSvc.dll")) { RedirectStandardError = true };
            info.Environment["LD_PRELOAD"] = Path.Combine(Dir, "libmodemlines.so");
            service = Process.Start(info);
            service.ErrorDataReceived += (sender, e) => { lock (errors) { errors.AppendLine(e.Data); } };
            service.BeginErrorReadLine();
        }

        public bool HasExited => service.HasExited;

        public int Id => service.Id;

        public string Errors
        {
            get { lock (errors) { return errors.ToString(); } }
        }

        /// <summary>
        /// Sends SIGTERM and returns the exit code.
        /// </summary>
        public int Stop()
        {
            kill(service.Id, 15);
            return WaitForExit(30);
        }

        public int WaitForExit(int seconds)
        {
            Until(() => service.HasExited, seconds);
            service.WaitForExit();
            return service.ExitCode;
        }

        /// <summary>
        /// Waits until the file in the log folder (the run's folder) holds the text, and returns its content.
        /// </summary>
        public string WaitForLog(string name, int seconds, string text)
        {
            string path = Path.Combine(Dir, name);
            string content = "";
            Until(() => (content = File.Exists(path) ? File.ReadAllText(path) : "").Contains(text), seconds);
            return content;
        }

        public static void Until(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Waited " + seconds + " s in vain.");
                }
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            foreach (Process process in new[] { service, device, socat })
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            Directory.Delete(Dir, true);
        }
    }
}
