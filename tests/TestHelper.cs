namespace PRIVINEX.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using EP_USB_TEST;

    internal static class TestHelper
    {
        /// <summary>
        /// One Intel HEX record with its checksum.
        /// </summary>
        public static string Record(int address, int type, params byte[] data)
        {
            List<byte> bytes = new List<byte>(new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type });
            bytes.AddRange(data);
            int sum = 0;
            foreach (byte value in bytes)
            {
                sum += value;
            }
            bytes.Add((byte)(-sum));
            return ":" + BitConverter.ToString(bytes.ToArray()).Replace("-", "");
        }

        /// <summary>
        /// Writes data from start to end (inclusive) in 16-byte records: each byte is the low byte
        /// of its address, except the version byte at 0x2000.
        /// </summary>
        public static void WriteHex(string path, int start, int end, byte version)
        {
            List<string> lines = new List<string>();
            for (int address = start; address <= end; address += 16)
            {
                byte[] data = new byte[Math.Min(16, end + 1 - address)];
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = (address + i == 0x2000) ? version : (byte)(address + i);
                }
                lines.Add(Record(address, 0, data));
            }
            lines.Add(Record(0, 1));
            File.WriteAllLines(path, lines.ToArray());
        }

        /// <summary>
        /// Writes small images FW.H00 (0x2000-0x20FF, the version at 0x2000), FW.H01 (0x8000-0x80FF)
        /// and FW.H02 (0xFF00-0xFFFF, the top of the address space) to a new folder and returns their
        /// base path.
        /// </summary>
        public static string WriteFirmware(byte version)
        {
            string file = Path.Combine(NewFolder(), "FW");
            WriteHex(file + ".H00", 0x2000, 0x20ff, version);
            WriteHex(file + ".H01", 0x8000, 0x80ff, version);
            WriteHex(file + ".H02", 0xff00, 0xffff, version);
            return file;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "privinex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Sets the simulated Front Base's wiring; null removes a setting.
        /// </summary>
        public static void Wire(string usb, string iic)
        {
            Environment.SetEnvironmentVariable("FRONTBASE_USB", usb);
            Environment.SetEnvironmentVariable("FRONTBASE_IIC", iic);
        }

        /// <summary>
        /// Creates the window on its own STA thread and runs its message loop, as Program.Main
        /// does, and returns once it is shown.
        /// </summary>
        public static MainForm Open()
        {
            MainForm form = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread thread = new Thread(delegate()
            {
                form = new MainForm();
                form.Shown += delegate { shown.Set(); };
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            if (!shown.WaitOne(20000))
            {
                throw new TimeoutException("the window did not open");
            }
            return form;
        }

        public static void Close(MainForm form)
        {
            form.Invoke(new MethodInvoker(form.Close));
        }

        public static string Text(MainForm form, string control)
        {
            return form.Controls.Find(control, true)[0].Text;
        }

        /// <summary>
        /// Clicks the Start button and waits until the update thread says it is done.
        /// </summary>
        public static void ClickStart(MainForm form, int seconds)
        {
            MethodInfo click = typeof(MainForm).GetMethod("BTN_Update_Start_Click", BindingFlags.Instance | BindingFlags.NonPublic);
            form.m_bUpdateProcessDone = false;
            form.Invoke(new MethodInvoker(delegate { click.Invoke(form, new object[] { form, EventArgs.Empty }); }));
            for (int i = 0; (i < seconds * 10) && !form.m_bUpdateProcessDone; i++)
            {
                Thread.Sleep(100);
            }
        }
    }
}
