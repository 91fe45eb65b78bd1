namespace PRIVINEX.Tests
{
    using System;
    using System.IO;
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
            string[,] cases = { { null, null, "FB Not Connected", "" }, { null, "1", "IIC Connected", "" }, { "1", null, CMessages.Get(1), "Front Base ready" } };
            for (int i = 0; i < cases.GetLength(0); i++)
            {
                TestHelper.Wire(cases[i, 0], cases[i, 1]);
                MainForm form = TestHelper.Open();
                Assert.AreEqual(cases[i, 2], TestHelper.Text(form, "m_labelMsg"));
                Assert.AreEqual(cases[i, 3], TestHelper.Text(form, "label_Update_msg").Trim());
                TestHelper.Close(form);
            }
        }

        [Test]
        public void GroupBoxShowsTheVersionOfTheFirmwareInTheWorkingFolder()
        {
            string folder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = TestHelper.NewFolder();
            try
            {
                TestHelper.WriteHex("ASUS_OSD.H00", 0x2000, 0x200f, 0x12);
                MainForm form = TestHelper.Open();
                form.Invoke(new System.Windows.Forms.MethodInvoker(form.Load_Hex_Ver));
                Assert.AreEqual("Front Base Firmware update: V1.0.0.18", TestHelper.Text(form, "groupBox1"));
                TestHelper.Close(form);
            }
            finally
            {
                Environment.CurrentDirectory = folder;
            }
        }
    }
}
