using System.IO;
using Xunit;

namespace VK011.Tests
{
    /// <summary>
    /// The error paths against the stand-in device, read in the service log, and the stop.
    /// </summary>
    public class ErrorTests
    {
        [Fact]
        public void SensorThatDoesNotReportTimesOutAndNoRowIsWritten()
        {
            using (ServiceRun run = new ServiceRun("SampleRateValue", "11"))
            {
                // The empty second field makes the device send nothing for sensor 2, so the set
                // never completes.
                run.StartDevice("QKits.com", "20,,22,23");
                run.StartService();
                run.WaitForLog("VK011_ServiceLog.txt", 60, "Are all sensors connected to the VK011? [Information]\nData collection timeout occured. [Error]\n");
                // Only the header line is there, so the incomplete set became no row.
                Assert.Single(File.ReadAllLines(Path.Combine(run.Dir, ServiceRun.DailyCsv)));
            }
        }

        [Fact]
        public void ReadingThatIsNoNumberIsLoggedAndTheNextSetBecomesARow()
        {
            using (ServiceRun run = new ServiceRun())
            {
                // The device sends Err as it is for sensor 2, and it sends the readings in turn,
                // so the complete second set follows.
                run.StartDevice("QKits.com", "20,Err,22,23", "20,21,22,23");
                run.StartService();
                run.WaitForLog(ServiceRun.DailyCsv, 60, "\"20\",\"21\",\"22\",\"23\",\"DegC\"");
                Assert.Contains("Error reading the serial port " + run.Port + ": The input string 'Err' was not in a correct format. [Information]",
                    File.ReadAllText(Path.Combine(run.Dir, "VK011_ServiceLog.txt")));
            }
        }

        [Fact]
        public void UnrecognisedDeviceStopsTheServicePastTheErrorLimit()
        {
            using (ServiceRun run = new ServiceRun())
            {
                // The service does not recognize this title; the test expects twelve attempts to
                // be logged before the service stops itself with exit code 0.
                run.StartDevice("OtherKit.com", "20,21,22,23");
                run.StartService();
                Assert.Equal(0, run.WaitForExit(60));
                string log = File.ReadAllText(Path.Combine(run.Dir, "VK011_ServiceLog.txt"));
                Assert.Equal(12, log.Split("The VK011 was not recognized. [Information]").Length - 1);
                Assert.EndsWith("Too many errors. Shutting down service. [Error]\n", log);
            }
        }

        [Fact]
        public void StopClosesThePortAndExitsWithZero()
        {
            using (ServiceRun run = new ServiceRun())
            {
                run.StartDevice("QKits.com", "20,21,22,23");
                run.StartService();
                run.WaitForLog(ServiceRun.DailyCsv, 60, "\"DegC\"");
                // Stop sends SIGTERM; exit code 0 and empty standard error show the stop raised
                // nothing.
                Assert.Equal(0, run.Stop());
                Assert.Equal("", run.Errors.Trim());
            }
        }
    }
}
