// Stand-in for the USB HID link to the Front Base (the device, simulated by PRIVINEX.FrontBase).
// It is enumerated while FRONTBASE_USB=1 and it is not re-enumerating. A mode jump makes the device
// leave USB and come back about 2 s later in the new mode, with a removal and an arrival notice
// sent through DM. Block commands are taken by the bootloader (0xBB) only.
namespace EP_USB_TEST
{
    using System;
    using System.Threading;
    using PRIVINEX;

    public class CUSB
    {
        private const string DEVICE_PATH = @"\\?\hid#frontbase#1";
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private static volatile bool m_bReEnumerating;
        private static byte m_image;
        private static ushort m_address;
        private bool m_bOpen;

        public static string[] _EnumPorts_()
        {
            if (FrontBase.UsbAttached && !m_bReEnumerating)
            {
                return new string[] { DEVICE_PATH };
            }
            return new string[0];
        }

        public bool Open(string path)
        {
            this.m_bOpen = (_EnumPorts_().Length != 0) && (path == DEVICE_PATH);
            return this.m_bOpen;
        }

        public void Close()
        {
            this.m_bOpen = false;
        }

        public bool CmdRead(ref byte[] pData)
        {
            if (!this.IsReady(false))
            {
                return false;
            }
            if (pData[0] == 0xbb)
            {
                pData[1] = FrontBase.Mode;
                return true;
            }
            if (pData[0] == 12)
            {
                pData[2] = FrontBase.Version;
                return true;
            }
            return false;
        }

        public bool CmdWrite(byte[] pData, ref byte result)
        {
            if (!this.IsReady(true))
            {
                return false;
            }
            if ((pData[0] == 0xab) && (pData[1] < FrontBase.Flash.Length))
            {
                m_image = pData[1];
                return true;
            }
            if (pData[0] == 0xaa)
            {
                m_address = (ushort)((pData[1] << 8) | pData[2]);
                return true;
            }
            return false;
        }

        public bool CmdWriteEx(byte[] pData)
        {
            if (!this.IsReady(false) || (pData[0] != 0xbb) || ((pData[1] != FrontBase.MODE_ICP) && (pData[1] != FrontBase.MODE_EC)))
            {
                return false;
            }
            byte mode = pData[1];
            Guid hidGuid = new Guid();
            HID.HidD_GetHidGuid(ref hidGuid);
            m_bReEnumerating = true;
            this.m_bOpen = false;
            DM.DeviceChanged(DBT_DEVICEREMOVECOMPLETE, hidGuid, DEVICE_PATH);
            Thread thread = new Thread(delegate()
            {
                Thread.Sleep(2000);
                FrontBase.Mode = mode;
                m_bReEnumerating = false;
                DM.DeviceChanged(DBT_DEVICEARRIVAL, hidGuid, DEVICE_PATH);
            });
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        public bool WriteBlock(byte[] data, ref byte[] pData, ref byte result)
        {
            if (!this.IsReady(true))
            {
                return false;
            }
            for (int i = 0; i < 0x200; i++)
            {
                FrontBase.Flash[m_image][(ushort)(m_address + i)] = data[i];
            }
            return true;
        }

        public bool ReadBlock(ref byte[] buf, ref byte[] pData, ref byte result)
        {
            if (!this.IsReady(true))
            {
                return false;
            }
            buf[0] = 0;
            for (int i = 0; i < 0x200; i++)
            {
                buf[i + 1] = FrontBase.Flash[m_image][(ushort)(m_address + i)];
            }
            return true;
        }

        private bool IsReady(bool bootloader)
        {
            return this.m_bOpen && (_EnumPorts_().Length != 0) && (!bootloader || (FrontBase.Mode == FrontBase.MODE_ICP));
        }
    }
}
