using System.IO;
using Xunit;

namespace VK011.Tests
{
    /// <summary>
    /// The service against the stand-in device: each complete set of the selected channels becomes a row.
    /// </summary>
    public class LoggingTests
    {
        [Theory]
        [InlineData("true", null)]
        [InlineData("false", "VK011.csv")]
        public void EachSetBecomesARowInTheFile(string dailyFile, string name)
        {
            using (ServiceRun run = new ServiceRun("DailyFile", dailyFile, "Channel4Present", "false"))
            {
                run.StartDevice("QKits.com", "20.5,21,22.5,23", "19.5,20,21.5,22");
                run.StartService();
                string csv = run.WaitForLog(name ?? ServiceRun.DailyCsv, 60, "\"19.5\",\"20\",\"21.5\",\"0\",\"DegC\"");
                Assert.StartsWith("\"Timestamp\",\"Channel 1\",\"Channel 2\",\"Channel 3\",\"Channel 4\"\n\"", csv);
                Assert.Contains("\",\"20.5\",\"21\",\"22.5\",\"0\",\"DegC\"\n", csv);
            }
        }

        /// <summary>
        /// Only channels 1 and 3 are selected ("True" is not "true"); DegF makes the device report in degF, and an
        /// unknown unit keeps DegC.
        /// </summary>
        [Theory]
        [InlineData("DegF", "\"68\",\"0\",\"104\",\"0\",\"DegF\"")]
        [InlineData("Kelvin", "\"20\",\"0\",\"40\",\"0\",\"DegC\"")]
        public void SelectedChannelsInTheConfiguredUnit(string unit, string row)
        {
            using (ServiceRun run = new ServiceRun("TemperatureUnit", unit, "Channel2Present", "false", "Channel4Present", "True"))
            {
                run.StartDevice("QKits.com", "20,30,40,50");
                run.StartService();
                string csv = run.WaitForLog(ServiceRun.DailyCsv, 60, row);
                Assert.DoesNotContain("\"30\"", csv);
                Assert.DoesNotContain("\"50\"", csv);
            }
        }
    }
}
