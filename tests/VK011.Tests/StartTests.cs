/*
 * Starts the service without a usable port or log folder and checks that it logs the failure and
 * then either runs on, frees the port and stops with 0, or writes to the event log.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VK011.Tests
{
    /// <summary>
    /// Starting the service with no device to talk to.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void PortThatCannotBeOpenedIsLoggedAndTheServiceRunsOn()
        {
            using (ServiceRun run = new ServiceRun("Channel2Label", "Inside"))
            {
                run.StartService();
                string log = run.WaitForLog("VK011_ServiceLog.txt", 30, "Error initializing the serial port " + run.Port + ": ");
                Assert.Contains("[Information]", log);
                string csv = File.ReadAllText(Path.Combine(run.Dir, ServiceRun.DailyCsv));
                // The header is written although no data came, with Channel2Label in place of the
                // second heading.
                Assert.Equal("\"Timestamp\",\"Channel 1\",\"Inside\",\"Channel 3\",\"Channel 4\"\n", csv);
                Thread.Sleep(1000);
                Assert.False(run.HasExited);
            }
        }

        [Fact]
        public void DeviceThatDoesNotAnswerLeavesThePortFreeAndTheServiceStops()
        {
            using (ServiceRun run = new ServiceRun())
            {
                // A null title makes the pty pair but starts no device, so nothing answers the
                // service.
                run.StartDevice(null);
                run.StartService();
                run.WaitForLog("VK011_ServiceLog.txt", 30, "Error initializing the serial port " + run.Port + ": The operation has timed out.");
                string pty = new FileInfo(run.Port).LinkTarget;
                // None of the service's open descriptors may point at the pty, so the port was
                // closed after the timeout.
                Assert.DoesNotContain(pty, Directory.GetFiles("/proc/" + run.Id + "/fd").Select(fd => new FileInfo(fd).LinkTarget));
                Assert.Equal(0, run.Stop());
                Assert.Equal("", run.Errors.Trim());
            }
        }

        [Fact]
        public void ServiceLogThatCannotBeWrittenGoesToTheEventLog()
        {
            // This pair follows the LogFileLocation the constructor sets and replaces that value,
            // so this folder wins.
            using (ServiceRun run = new ServiceRun("LogFileLocation", "/nonexistent/VK011"))
            {
                run.StartService();
                ServiceRun.Until(() => run.Errors.Contains("VK011 Data Collection Service [Error]: Error writing to Log File at/nonexistent/VK011"), 30);
                Assert.Contains("VK011 Data Collection Service [Error]: Could not find a part of the path", run.Errors);
            }
        }
    }
}
