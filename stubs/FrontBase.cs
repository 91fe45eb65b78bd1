// Stand-in for the Front Base module itself (the device), shared by the USB stand-in (CUSB) and
// the I2C stand-in (PRIVINEX.acpi). Its wiring comes from the environment: FRONTBASE_USB=1 (attached
// over USB), FRONTBASE_IIC=1 (the I2C link answers), FRONTBASE_VERSION (hex byte: the running
// firmware version, kept at byte 0x2000 of image 0). It holds three 64 KB flash images, blank
// (0xFF) at start, and runs normal firmware (0xEC) or the bootloader (0xBB).
namespace PRIVINEX
{
    using System;
    using System.Globalization;

    public static class FrontBase
    {
        public const byte MODE_ICP = 0xbb;
        public const byte MODE_EC = 0xec;
        public static readonly byte[][] Flash = new byte[3][];
        public static volatile byte Mode = MODE_EC;

        static FrontBase()
        {
            for (int image = 0; image < Flash.Length; image++)
            {
                Flash[image] = new byte[0x10000];
                EP_USB_TEST.MainForm.memset(Flash[image], 0xff, Flash[image].Length);
            }
            string version = Environment.GetEnvironmentVariable("FRONTBASE_VERSION");
            if (!string.IsNullOrEmpty(version))
            {
                Flash[0][0x2000] = byte.Parse(version, NumberStyles.HexNumber);
            }
        }

        public static bool UsbAttached
        {
            get { return Environment.GetEnvironmentVariable("FRONTBASE_USB") == "1"; }
        }

        public static bool IicAnswers
        {
            get { return Environment.GetEnvironmentVariable("FRONTBASE_IIC") == "1"; }
        }

        public static byte Version
        {
            get { return Flash[0][0x2000]; }
        }
    }
}
