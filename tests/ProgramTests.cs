namespace PRIVINEX.Tests
{
    using System.Diagnostics;
    using EP_USB_TEST;
    using NUnit.Framework;

    [TestFixture]
    public class ProgramTests
    {
        /// <summary>
        /// Runs the built program with the Front Base wired over I2C, and returns its exit code
        /// (modulo 256, as Linux gives it), or null when it is still running after the time given.
        /// </summary>
        private static int? Run(string arguments, string version, int seconds)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["FRONTBASE_USB"] = "";
            start.EnvironmentVariables["FRONTBASE_IIC"] = "1";
            start.EnvironmentVariables["FRONTBASE_VERSION"] = version;
            using (Process process = Process.Start(start))
            {
                process.BeginOutputReadLine();
                if (!process.WaitForExit(seconds * 1000))
                {
                    process.Kill();
                    return null;
                }
                return process.ExitCode;
            }
        }

        [Test]
        public void FileArgumentUpdatesAndEndsByItself()
        {
            Assert.AreEqual(0, Run("\"" + TestHelper.WriteFirmware(0x22) + "\"", "11", 60));
            // With a missing file no update starts, and the window closes all the same.
            Assert.AreEqual(0, Run("\"" + System.IO.Path.Combine(TestHelper.NewFolder(), "FW") + "\"", "11", 30));
        }

        [Test]
        public void CheckExitsWithTheVersionComparison()
        {
            string file = TestHelper.WriteFirmware(0x22);
            Assert.AreEqual(-6 & 0xff, Run("-check \"" + file + "\"", "21", 30));
            Assert.AreEqual(1, Run("-check \"" + file + "\"", "22", 30));
            Assert.AreEqual(-5 & 0xff, Run("-check \"" + file + "\"", "23", 30));
        }
    }
}
