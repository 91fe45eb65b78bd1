/*
 * Drives MainForm against the simulated Front Base. Each test wires the USB and I2C links through
 * environment variables, opens the window on its own thread and clicks Start through reflection.
 * It then checks the status labels, the progress bar and the simulated flash. TearDown clears the
 * wiring so that no test inherits a link. FrontBase's flash and mode are static, so bytes a test
 * programs stay in place for later tests.
 */
namespace PRIVINEX.Tests
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using EP_USB_TEST;
    using NUnit.Framework;

    [TestFixture]
    public class MainFormTests
    {
        [TearDown]
        public void Unwire()
        {
            TestHelper.Wire(null, null);
        }

        [Test]
        public void StatusLineTellsHowTheFrontBaseAnswers()
        {
            // Each row holds the USB setting, the I2C setting, the expected connection label and
            // the expected update label.
            string[,] cases = { { null, null, "FB Not Connected", "" }, { null, "1", "IIC Connected", "" }, { "1", null, CMessages.Get(1), "Front Base ready" } };
            for (int i = 0; i < cases.GetLength(0); i++)
            {
                TestHelper.Wire(cases[i, 0], cases[i, 1]);
                MainForm form = TestHelper.Open();
                Assert.AreEqual(cases[i, 2], TestHelper.Text(form, "m_labelMsg"));
                // Compared trimmed, so spaces around the update label don't count.
                Assert.AreEqual(cases[i, 3], TestHelper.Text(form, "label_Update_msg").Trim());
                TestHelper.Close(form);
            }
        }

        [Test]
        public void GroupBoxShowsTheVersionOfTheFirmwareInTheWorkingFolder()
        {
            string folder = Environment.CurrentDirectory;
            // The version file is written by a relative path, so the test moves to a fresh folder;
            // the working directory is process-wide, hence the restore in finally.
            Environment.CurrentDirectory = TestHelper.NewFolder();
            try
            {
                // Only 0x2000-0x200F is written, with 0x12 at 0x2000; 0x12 is 18 in decimal, the
                // last part of V1.0.0.18.
                TestHelper.WriteHex("ASUS_OSD.H00", 0x2000, 0x200f, 0x12);
                MainForm form = TestHelper.Open();
                // Invoked because the form's controls belong to the thread that Open started.
                form.Invoke(new System.Windows.Forms.MethodInvoker(form.Load_Hex_Ver));
                Assert.AreEqual("Front Base Firmware update: V1.0.0.18", TestHelper.Text(form, "groupBox1"));
                TestHelper.Close(form);
            }
            finally
            {
                Environment.CurrentDirectory = folder;
            }
        }

        [Test]
        public void UsbUpdateEndsInEcModeWithTheNewVersion()
        {
            TestHelper.Wire("1", null);
            MainForm form = TestHelper.Open();
            form.m_strFilename = TestHelper.WriteFirmware(0x21);
            // A device that answers neither bootloader nor normal firmware is not programmed.
            FrontBase.Mode = 0;
            // Ten seconds is a ceiling only; ClickStart returns as soon as the update thread sets
            // m_bUpdateProcessDone.
            TestHelper.ClickStart(form, 10);
            // Set back to normal firmware before the second attempt, after the refusal is already
            // shown.
            FrontBase.Mode = FrontBase.MODE_EC;
            Assert.AreEqual("Front Base - Image Has Damaged", TestHelper.Text(form, "label_Update_msg"));
            // Image 2 reaches 0xFFFF: the device's bytes below it stay as they were.
            FrontBase.Flash[2][0] = 0x5a;
            TestHelper.ClickStart(form, 60);
            Assert.AreEqual("Front Base - EC_Mode Pass !", TestHelper.Text(form, "label_Update_msg"));
            // 1 is the result when the device runs the file's version, here 0x21;
            // CheckExitsWithTheVersionComparison gives -6 and -5 when it is lower or higher.
            Assert.AreEqual(1, form.IsFBNeedsToBeUpgraded());
            Assert.AreEqual(0x5a, FrontBase.Flash[2][0]);
            TestHelper.Close(form);
        }

        [Test]
        public void StartWithAMissingImageStartsNothing()
        {
            TestHelper.Wire("1", null);
            MainForm form = TestHelper.Open();
            form.m_strFilename = TestHelper.WriteFirmware(0x21);
            // With the second image gone, Start must refuse before doing anything, and the update
            // label names the missing file.
            File.Delete(form.m_strFilename + ".H01");
            // With zero seconds ClickStart does not wait, but its Invoke is synchronous, so the
            // label already holds the click's own result.
            TestHelper.ClickStart(form, 0);
            Assert.AreEqual("Error : " + form.m_strFilename + ".H01 is not exist", TestHelper.Text(form, "label_Update_msg"));
            Assert.IsFalse(form.f_updaing);
            TestHelper.Close(form);
        }

        [Test]
        public void I2cUpdateEndsWithTheBarFullAndTheNewVersion()
        {
            TestHelper.Wire(null, "1");
            MainForm form = TestHelper.Open();
            form.m_strFilename = TestHelper.WriteFirmware(0x22);
            FrontBase.Flash[2][0] = 0x5a;
            TestHelper.ClickStart(form, 60);
            Assert.AreEqual("Front Base - Programming Done", TestHelper.Text(form, "label_Update_msg"));
            System.Windows.Forms.ProgressBar bar = (System.Windows.Forms.ProgressBar)form.Controls.Find("progressBar1", true)[0];
            // A bar at its maximum shows the progress was driven to the end.
            Assert.AreEqual(bar.Maximum, bar.Value);
            Assert.AreEqual(1, form.IsFBNeedsToBeUpgraded());
            Assert.AreEqual(0x5a, FrontBase.Flash[2][0]);
            TestHelper.Close(form);
        }

        [Test]
        public void ConsoleRunLeavesTheWindowToItsOwnThread()
        {
            TestHelper.Wire(null, "1");
            MainForm form = TestHelper.Open();
            form.m_strFilename = TestHelper.WriteFirmware(0x23);
            // In a console run the form closes itself when done, which fires FormClosed and ends
            // the run.
            form.m_bExecutedByConsole = true;
            string[] texts = null;
            // The labels are captured here, on the window's own thread, because the window closes
            // itself at the end of the run.
            form.FormClosed += delegate { texts = new string[] { TestHelper.Text(form, "m_labelMsg"), TestHelper.Text(form, "label_Update_msg") }; };
            // Windows Forms throws on a cross-thread call to a control once this is on, as it is
            // under a debugger.
            System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = true;
            try
            {
                // AutoExecProcess is private, so it is reached by reflection and run on a thread
                // other than the window's; any direct control access in it then throws while the
                // check is on.
                MethodInfo autoExec = typeof(MainForm).GetMethod("AutoExecProcess", BindingFlags.Instance | BindingFlags.NonPublic);
                Thread thread = new Thread(delegate() { autoExec.Invoke(form, null); });
                thread.Start();
                // texts stays null if the window never closed, which fails the next assert.
                Assert.IsTrue(thread.Join(60000));
                Assert.AreEqual(new string[] { "IIC Detected", "Front Base - Programming Done" }, texts);
            }
            finally
            {
                // The setting is static for the whole process, so it is reset in finally to keep
                // it from reaching other tests.
                System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = false;
            }
        }

        [Test]
        public void StartWithoutAnyLinkStartsNothing()
        {
            // No Wire call: this relies on both links being unset, as each TearDown leaves them.
            MainForm form = TestHelper.Open();
            form.m_strFilename = TestHelper.WriteFirmware(0x22);
            TestHelper.ClickStart(form, 0);
            Assert.AreEqual("Front Base - Could Not Find FrontBase !", TestHelper.Text(form, "label_Update_msg"));
            Assert.IsFalse(form.f_updaing);
            TestHelper.Close(form);
        }
    }
}
