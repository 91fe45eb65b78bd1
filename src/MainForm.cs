/*
 * Drives a firmware update of an attached device from a borderless Windows Forms window. The user
 * picks a .H00 hex file, and its base name with .H00, .H01 and .H02 forms a three-part image. The
 * Start button checks that all three parts exist, then launches one of two background workers.
 * Usb_Update_Process talks to the device through CUSB command frames, and Acpi_Update_Process uses
 * PRIVINEX.acpi item reads and writes. Both parse each part with HexFile, send it in 512-byte
 * blocks and report progress through Invoke calls to the UpBlock methods, while device arrival and
 * removal messages refresh m_bUsbConnected and m_strUSBSymbolicLinks, which the USB worker polls
 * during re-enumeration.
 */
namespace EP_USB_TEST
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// The form hosts the UI and also owns all update state. Worker threads, the window procedure
    /// and the auto-run thread all share its fields, and f_updaing tells OnUSBChanged to leave the
    /// labels alone while a worker runs.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Length in bytes of each command frame sent to or read from the device through CUSB;
        /// pData and buffer2 are sized from it.
        /// </summary>
        private const int MAX_CMD_FRAME = 6;
        /// <summary>
        /// Number of one-second polls the USB worker makes for re-enumeration after a mode jump
        /// before it reports failure, after an initial one-second sleep.
        /// </summary>
        public const int m_nEnumTimeOut = 15;
        public const uint u32MaxBufferSize = 0x40;
        /// <summary>
        /// Negative of the point, in form coordinates, where the left button went down; MouseMove
        /// adds it to the cursor's screen position to place the form.
        /// </summary>
        private Point mouseOffset;
        private bool isMouseDown;
        /// <summary>
        /// Set true by OnUSBChanged when enumeration finds at least one port and false otherwise.
        /// The USB worker clears it before a mode jump and polls it to see the device come back,
        /// and StartUpdateProcess uses it to choose the USB or ACPI path.
        /// </summary>
        public bool m_bUsbConnected;
        /// <summary>
        /// Device handle for the USB path; each command sequence opens a new CUSB on the first
        /// enumerated port and closes it afterwards.
        /// </summary>
        private CUSB m_usb;
        private IntPtr m_HidNotification;
        private IntPtr m_ComNotification;
        /// <summary>
        /// Result of the latest CUSB._EnumPorts_ call. Every CUSB open uses element 0, so it must
        /// be non-empty whenever a USB command is sent.
        /// </summary>
        private string[] m_strUSBSymbolicLinks;
        /// <summary>
        /// Current update worker; StartUpdateProcess and the close button abort any earlier one
        /// before it is replaced.
        /// </summary>
        private Thread m_thread;
        private Thread m_threadAutoExec;
        /// <summary>
        /// Base path of the image whose version Load_Hex_Ver shows.
        /// </summary>
        private string BRIVERIA_OSD_File_Name;

        /// <summary>
        /// True from just before a worker starts until it ends or fails; while set, OnUSBChanged
        /// records only the connection state and leaves the labels untouched.
        /// </summary>
        public bool f_updaing;
        /// <summary>
        /// Item identifiers passed to AcpiGet and AcpiSet; the constructor assigns their values.
        /// </summary>
        public uint m_idVersion;
        public uint m_idConnectSts;
        public uint m_idEnterIcp;
        public uint m_idBlockIdx;
        public uint m_idJump2BB;
        public uint m_idJump2EC;
        public uint m_idSetBuffer;
        public uint m_idChkCodeSpace;
        /// <summary>
        /// Selected image path without its extension; the parts are this plus .H00, .H01 and .H02.
        /// An empty string means no file has been chosen.
        /// </summary>
        public string m_strFilename;
        /// <summary>
        /// When set before the form loads, AutoExecProcess waits for the update to finish and then
        /// closes the form.
        /// </summary>
        public bool m_bExecutedByConsole;
        /// <summary>
        /// Set by each worker at its very end, after success or failure, and polled by
        /// AutoExecProcess.
        /// </summary>
        public bool m_bUpdateProcessDone;
        private IContainer components;

        /// <summary>
        /// The steps run in a fixed order. InitializeComponent creates the labels that SetStatus
        /// writes, and InitializeNotification needs the window handle. AcpiInit must run before
        /// OnUSBChanged, because its not-connected branch queries the connection item through ACPI.
        /// </summary>
        public MainForm()
        {
            this.mouseOffset = new Point();
            this.m_bUsbConnected = false;
            this.m_strUSBSymbolicLinks = new string[0];
            // A relative path, so it resolves against the working directory, which
            // BTN_OpenFile_Click restores after its dialog.
            this.BRIVERIA_OSD_File_Name = @".\ASUS_OSD";

            this.m_idVersion = 0x130E10D4;
            this.m_idConnectSts = 0x130E10D6;
            this.m_idEnterIcp = 0x130E10D7;
            this.m_idBlockIdx = 0x130E10D8;
            this.m_idJump2BB = 0x130E10D9;
            this.m_idJump2EC = 0x130E10D9;
            this.m_idSetBuffer = 0x130E10DA;
            this.m_idChkCodeSpace = 0x130E10DB;
            this.m_strFilename = "";
            this.InitializeComponent();
            this.InitializeNotification();
			PRIVINEX.acpi.AcpiInit();
            // Initial enumeration, so a device already plugged in at start-up is shown, since no
            // arrival message comes for it.
            this.m_strUSBSymbolicLinks = CUSB._EnumPorts_();
            if (this.m_strUSBSymbolicLinks.Length == 0)
            {
                this.OnUSBChanged(false);
            }
            else
            {
                this.OnUSBChanged(true);

            }
            // The auto-run thread starts only on Load, once the form exists, because it calls
            // Invoke on the form.
            this.m_threadAutoExec = new Thread(new ThreadStart(this.AutoExecProcess));
            if (this.m_threadAutoExec != null)
            {
                this.m_threadAutoExec.IsBackground = true;
                this.Load += delegate { this.m_threadAutoExec.Start(); };
            }
        }

        /// <summary>
        /// Returns the ACPI layer's status. Callers treat 0 as failure and read value only
        /// otherwise.
        /// </summary>
        public uint AcpiGet(uint id, ref uint value)
        {
            return PRIVINEX.acpi.AcpiGetItem(id, ref value);
        }

        /// <summary>
        /// Writes one item; every caller here treats a return of 0 as failure.
        /// </summary>
        public uint AcpiSet(uint id, uint value)
        {
            return PRIVINEX.acpi.AcpiSetItem(id, value);
        }

        /// <summary>
        /// Sends a byte buffer as a list of 32-bit words in one buffer item; Acpi_Update_Process
        /// calls it once per 32-byte burst.
        /// </summary>
        public uint AcpiSetBuffer(uint id, byte[] buffer, int bufferSize)
        {
            uint status = 0;

            // bufferSize / 4, rounded down: a 32-byte burst gives 8 words, and trailing bytes past
            // the last whole word go into no word.
            uint nParmNum = (uint)(bufferSize / Marshal.SizeOf(status));
            uint nParmLen = (uint)bufferSize;
            uint[] param_list = new uint[nParmNum];
            for (int index = 0; index < param_list.Length; index++)
            {
                int idx = index * Marshal.SizeOf(nParmLen);
                // Little-endian packing: bytes 01 02 03 04 starting at idx give 0x04030201.
                param_list[index] = (uint)(((((buffer[idx + 3] << 24) | (buffer[idx + 2] << 16)) | (buffer[idx + 1] << 8)) | buffer[idx]));
            }
			// The length passed by reference is the original byte count, not the word count.
			status = PRIVINEX.acpi.AcpiSetItemBuffer(id, 0, param_list, ref nParmLen);
            return status;
        }
        
        /// <summary>
        /// Runs on the worker thread for the ACPI path, so each UI change goes through Invoke. It
        /// validates all three parts first, switches the device into ICP mode, then selects each
        /// 512-byte block by index and streams it in 32-byte bursts. Last it sends the jump that
        /// restarts normal firmware. Any failed step throws, and the catch reports the message
        /// through HandleException.
        /// </summary>
        public void Acpi_Update_Process()
        {
            try
            {
                // Blocks 0x38 to 0x3F, addresses 0x7000 to 0x7FFF, are never written. Only .H00
                // can reach them, because the other parts start at 0x8000 or later, which is block
                // 0x40.
                ushort skip_block_last = 0x3f;
                ushort skip_block_first = 0x38;
                byte index;
                ushort offset = 0;
                string msg;
                string path;
                // One 64 KB image buffer, refilled with 0xFF before each part, so any gap the hex
                // file does not cover is sent as 0xFF.
                byte[] buffer = new byte[0x10000];
                ushort[] start_addr = new ushort[3];
                ushort[] end_addr = new ushort[3];
                byte[] tw_buf = new byte[0x200];
                bool is_fty = true;
                int i = 0;
                uint burst_size = 0x20;
                uint ret = 0;
                byte[] burst_buf = new byte[burst_size];
                int size_written = 0;
                int total_size = 0;
                uint jump2bb_value = 170;
                uint jump2ec_value = 170;
                uint enter_icp_value = 1;
                uint item_value = 0;

                // Progress uses a 0 to 100 scale on this path.
                this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgressMax), new object[] { 100 });
                this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgress), new object[] { 5 });
                index = 0;
                // The first pass only checks the parts and sums their block counts into
                // total_size, so the progress figure in the write pass has a fixed denominator.
                while (index < 3)
                {
                    // D02 gives two digits, so index 1 yields base.H01.
                    path = this.m_strFilename + ".H" + string.Format("{0:D02}", index);
                    if (!File.Exists(path))
                    {
                        throw new Exception(string.Format("Front Base - {0} is not exist", path));
                    }
                    memset(buffer, 0xff, buffer.Length);
                    IFilePaser paser = new HexFile();
                    paser.read(path, buffer, ref start_addr[index], ref end_addr[index]);
                    if (index != 0)
                    {
                        // Parts .H01 and .H02 are clamped to start at 0x8000 or later, so their
                        // first block is at least 0x40.
                        start_addr[index] = (start_addr[index] < 0x8000) ? ((ushort)0x8000) : start_addr[index];
                    }
                    if (index == 0)
                    {
                        // .H00 must start at a nonzero address and have start at most end;
                        // otherwise the update stops before any command reaches the device.
                        if ((start_addr[0] == 0) || (start_addr[index] > end_addr[index]))
                        {
                            msg = string.Format("File({0}) is not correct [0x{1:X4} - 0x{2:X4}]", path, start_addr[index], end_addr[index]);
                            throw new Exception(msg);
                        }
                    }
                    else if (start_addr[index] > end_addr[index])
                    {
                        // A later part with no data ends the scan, so any part after it is neither
                        // counted nor written.
                        break;
                    }
                    // Blocks are 512-byte units. A start of 0x8000 gives block 0x40, and an end of
                    // 0x9234 gives 0x49, rounded up to 0x4A because the remainder is nonzero.
                    byte first_block = (byte)(start_addr[index] / 0x200);
                    byte last_block = (byte)(end_addr[index] / 0x200);
                    if (((end_addr[index] % 0x200) != 0) && (last_block < 0x7f))
                    {
                        last_block = (byte)(last_block + 1);
                    }
                    // The write loop covers first_block to last_block inclusive.
                    total_size += last_block - first_block + 1;
                    index = (byte)(index + 1);
                }
                // Handshake into ICP mode. The code-space item reads 0xBB when the device is
                // already in ICP mode and 0xEC when normal firmware runs; a failed read or any
                // other value aborts.
                do
                {
                    ret = AcpiGet(this.m_idChkCodeSpace, ref item_value);
                    if (ret == 0)
                    {
                        throw new Exception("Front Base - Could Not Find FrontBase !");
                    }
                    if (item_value == 0xbb)
                    {
                        this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { "Front Base -  (((( ICP_Mode ))))", Color.Gray });
                        break;
                    }
                    if (item_value != 0xec)
                    {
                        throw new Exception("Front Base - Image Has Damaged");
                    }
                    this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { "Front Base - Jumping To ICP_Mode", Color.Gray });
                    // Asks the running firmware to jump into ICP, waits 500 ms, then reads the
                    // code-space item again on the next pass.
                    ret = AcpiSet(this.m_idJump2BB, jump2bb_value);
                    if (ret == 0)
                    {
                        throw new Exception("Front Base - Execute 'Jump2BB' Command Has Failed !");
                    }
                    Thread.Sleep(0x1f4);
                    i++;
                }
                while ((item_value == 0xec) && (i <= 3));
                // i counts jump requests, and the loop allows up to four. After the fourth, i is 4
                // and this check throws. A break on 0xBB always leaves i at 3 or less.
                if (i > 3)
                {
                    throw new Exception("Front Base - Jumped to ICP Failed");
                }
                // Enter ICP is sent once the device reports ICP mode, before any block index is
                // set.
                ret = AcpiSet(this.m_idEnterIcp, enter_icp_value);
                if (ret == 0)
                {
                    msg = "Front Base - Execute 'Enter Icp' Command Has Failed ! ";
                    throw new Exception(msg);
                }
                // The second pass parses each part again, because the single buffer holds only the
                // last part parsed, and writes its blocks.
                this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgress), new object[] { 10 });
                index = 0;
                while (index <= 2)
                {
                    path = this.m_strFilename + ".H" + string.Format("{0:D02}", index);
                    if (!File.Exists(path))
                    {
                        throw new Exception(string.Format("Front Base - {0} is not exist", path));
                    }
                    memset(buffer, 0xff, buffer.Length);
                    IFilePaser paser = new HexFile();
                    paser.read(path, buffer, ref start_addr[index], ref end_addr[index]);
                    if (index != 0)
                    {
                        start_addr[index] = (start_addr[index] < 0x8000) ? ((ushort)0x8000) : start_addr[index];
                    }
                    if (index == 0)
                    {
                        if ((start_addr[0] == 0) || (start_addr[index] > end_addr[index]))
                        {
                            msg = string.Format("File({0}) is not correct [0x{1:X4} - 0x{2:X4}]", path, start_addr[index], end_addr[index]);
                            this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                            is_fty = false;
                            break;
                        }
                    }
                    else if (start_addr[index] > end_addr[index])
                    {
                        break;
                    }
                    byte first_block = (byte)(start_addr[index] / 0x200);
                    byte last_block = (byte)(end_addr[index] / 0x200);
                    if (((end_addr[index] % 0x200) != 0) && (last_block < 0x7f))
                    {
                        last_block = (byte)(last_block + 1);
                    }
                    // The loop bound is inclusive and last_block was already rounded up. For
                    // 0x8000..0x81FF this gives blocks 0x40..0x41, so one extra 512-byte block
                    // past the data is sent, padded with 0xFF. The rounding stops at block 0x7F,
                    // the last one inside the 64 KB image.
                    for (byte bank = first_block; bank <= last_block; bank = (byte)(bank + 1))
                    {
                        // Skipped blocks still advance size_written below, matching total_size,
                        // which counts them too.
                        if ((bank < skip_block_first) || (bank > skip_block_last))
                        {
                            // The block index sent encodes the part: .H00 blocks go as they are,
                            // .H01 adds 0x40 and .H02 adds 0x80. Block 0x40 of .H01 is sent as
                            // 0x80, and block 0x7F of .H02 as 0xFF.
                            item_value = bank;
                            if (index == 1)
                            {
                                item_value += 0x40;
                            }
                            else if (index == 2)
                            {
                                item_value += 0x80;
                            }
                           
                            ret = AcpiSet(this.m_idBlockIdx, item_value);
                            if (ret == 0)
                            {
                                throw new Exception("Front Base - Execute 'Set Block Idx' Command Has Failed !");
                            }
                            // This is a ushort product. Block 0x80 or above would wrap to 0, but
                            // last_block stops at 0x7F.
                            offset = (ushort)(bank * 0x200);
                            // tw_buf holds the one 512-byte block taken from offset in the image
                            // buffer.
                            Array.Copy(buffer, offset, tw_buf, 0, 0x200);
                            // Progress runs from 10 to about 98 (0x58 = 88 steps) as blocks
                            // complete. With a total of 40 and 20 written, that gives 54.
                            int progress = ((size_written * 0x58) / total_size) + 10;
                            this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgress), new object[] { progress });
                            // The part number shown is 1-based, so index 0 appears as Bk:1.
                            msg = string.Format("Front Base - Programming Bk:{0:D} Adr:0x{1:X05}", (index + 1), offset);
                            this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Gray });
                            // 512 / 32 gives 16 bursts per block, all sent after the block index
                            // is set.
                            for (int burst = 0; burst < (0x200 / ((int)burst_size)); burst++)
                            {
                                Array.Copy(tw_buf, burst * burst_size, burst_buf, 0L, (int)burst_size);
                                ret = AcpiSetBuffer(this.m_idSetBuffer, burst_buf, burst_buf.Length);
                                if (ret == 0)
                                {
                                    msg = string.Format("Front Base - wx Failed - Bk:{0:D} Adr:{1:X4}", (index + 1), offset);
                                    throw new Exception(msg);
                                }
                            }
                            // A 100 ms pause after each block's bursts, before the next block
                            // index is set.
                            Thread.Sleep(100);
                        }
                        size_written++;
                    }
                    index = (byte)(index + 1);
                }
                // m_idJump2EC holds the same ID as m_idJump2BB, and the value is the same 170:
                // sent now, from the bootloader, the jump starts normal firmware.
                ret = AcpiSet(this.m_idJump2EC, jump2ec_value);
                if (ret == 0)
                {
                    throw new Exception("Front Base - Execute 'Jump To EC' Command Has Failed !");
                }
                // 0x63 is 99, shown once the jump command has succeeded.
                this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgress), new object[] { 0x63 });
                this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { "Front Base - Jump To EC ...", Color.Red });
                // The done message and the full bar appear only while is_fty is still set.
                if (is_fty)
                {
                    this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgress), new object[] { 100 });
                    this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { "Front Base - Programming Done", Color.Gray });
                    Thread.Sleep(500);
                }
                BTN_Update_Start.UseWaitCursor = false;
                this.f_updaing = false;
            }
            catch (Exception exception)
            {
                // f_updaing is cleared here on failure, and above when the run ends, so that
                // OnUSBChanged shows the status again.
                this.f_updaing = false;
                this.HandleException(exception.Message, 1);
            }
            // Set on every exit, after success or after the catch, so AutoExecProcess stops
            // waiting.
            this.m_bUpdateProcessDone = true;
        }

        #region USB

        /// <summary>
        /// Registers the window for device-interface arrival and removal messages for two interface
        /// classes: the HID class from HidD_GetHidGuid, and a second fixed class GUID whose handle
        /// is kept in m_ComNotification. The same structure is reused with only the class GUID
        /// changed. A failed registration only shows the Win32 error text in the status label, and
        /// start-up continues.
        /// </summary>
        private void InitializeNotification()
        {
            DM.DEV_BROADCAST_DEVICEINTERFACE dev_broadcast_deviceinterface = new DM.DEV_BROADCAST_DEVICEINTERFACE();
            dev_broadcast_deviceinterface.dbcc_size = Marshal.SizeOf(dev_broadcast_deviceinterface);
            // Type 5 is the device-interface broadcast type, so the filter matches by class GUID.
            dev_broadcast_deviceinterface.dbcc_devicetype = 5;
            Guid dbcc_classguid = new Guid();
            HID.HidD_GetHidGuid(ref dbcc_classguid);
            dev_broadcast_deviceinterface.dbcc_classguid = dbcc_classguid;
            // The filter structure is copied to unmanaged memory for the call and freed as soon as
            // the call returns.
            IntPtr ptr = Marshal.AllocHGlobal(dev_broadcast_deviceinterface.dbcc_size);
            Marshal.StructureToPtr(dev_broadcast_deviceinterface, ptr, true);
            this.m_HidNotification = DM.RegisterDeviceNotification(this.Handle, ptr, 0);
            if (this.m_HidNotification == IntPtr.Zero)
            {
                this.SetStatus(CMessages.GetLastWin32ErrorToString(), Color.Black);
            }
            Marshal.FreeHGlobal(ptr);

            Guid guid = new Guid(0x86e0d1e0, 0x8089, 0x11d0, 0x9c, 0xe4, 8, 0, 0x3e, 0x30, 0x1f, 0x73);
            dev_broadcast_deviceinterface.dbcc_classguid = guid;
            ptr = Marshal.AllocHGlobal(dev_broadcast_deviceinterface.dbcc_size);
            Marshal.StructureToPtr(dev_broadcast_deviceinterface, ptr, true);
            this.m_ComNotification = DM.RegisterDeviceNotification(this.Handle, ptr, 0);
            if (this.m_ComNotification == IntPtr.Zero)
            {
                this.SetStatus(CMessages.GetLastWin32ErrorToString(), Color.Black);
            }
            Marshal.FreeHGlobal(ptr);
        }

        /// <summary>
        /// 0x219 is WM_DEVICECHANGE. Every message still goes on to the base handler afterward, so
        /// default processing is kept.
        /// </summary>
        protected override void WndProc(ref Message wndMessage)
        {
            if (wndMessage.Msg == 0x219)
            {
                this.OnDeviceChanged(ref wndMessage);
            }
            base.WndProc(ref wndMessage);
        }

        /// <summary>
        /// Handles only arrival (0x8000) and removal-complete (0x8004) events, where LParam points
        /// to a broadcast header and type 5 marks a device interface. Either event re-enumerates
        /// the ports, and the enumeration result, not the kind of event, decides whether the device
        /// counts as connected.
        /// </summary>
        private void OnDeviceChanged(ref Message wndMessage)
        {
            DM.DEV_BROADCAST_HDR dev_broadcast_hdr;
            if ((((int)wndMessage.WParam) == 0x8000) || (((int)wndMessage.WParam) == 0x8004))
            {
                dev_broadcast_hdr = (DM.DEV_BROADCAST_HDR)Marshal.PtrToStructure(wndMessage.LParam, typeof(DM.DEV_BROADCAST_HDR));
                if (5 == dev_broadcast_hdr.dbch_devicetype)
                {
                    this.m_strUSBSymbolicLinks = CUSB._EnumPorts_();
                    if (this.m_strUSBSymbolicLinks.Length == 0)
                    {
                        this.OnUSBChanged(false);
                    }
                    else
                    {
                        this.OnUSBChanged(true);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread, from the constructor and from WndProc. With no ports it asks ACPI
        /// for the connection state: status 0 or value 0 shows not connected, and value 1 shows the
        /// I2C link. While an update runs, only m_bUsbConnected changes, which the USB worker polls
        /// during re-enumeration.
        /// </summary>
        private void OnUSBChanged(bool bEnable)
        {
            if (!bEnable)
            {
                this.m_bUsbConnected = false;
                if (!this.f_updaing)
                {
                    uint status = 0;
                    uint value = 0;
                    status = this.AcpiGet(this.m_idConnectSts, ref value);
                    if ((status == 0) || (value == 0))
                    {
                        this.SetStatus("FB Not Connected", Color.Gray);
                    }
                    if (value == 1)
                    {
                        this.SetStatus("IIC Connected", Color.Gray);
                    }
                    // Invoke called from the UI thread runs the delegate at once, here blanking
                    // the update message.
                    this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { " ", Color.Gray });
                    this.Update();
                    return;
                }
            }
            else
            {
                this.m_bUsbConnected = true;
                if (!this.f_updaing)
                {
                    this.SetStatus(CMessages.Get(1), Color.Gray);
                    this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { "Front Base ready                      ", Color.Gray });
                    this.Update();
                }
            }
        }

        #endregion

        /// <summary>
        /// Status and error text share m_labelMsg, so each call overwrites whichever was shown
        /// last.
        /// </summary>
        public void SetStatus(string message, Color txt_color)
        {
            this.m_labelMsg.ForeColor = Color.FromArgb(0xE4, 1, 1);
            this.m_labelMsg.Text = message;
        }

        /// <summary>
        /// Formats the text as "Error : message" and shows it only when Tab_select is 1, which
        /// every caller here passes. Invoke lets worker threads call it.
        /// </summary>
        private void HandleException(string strMsgException, int Tab_select)
        {
            string message = string.Format("Error : {0}", strMsgException);
            if (Tab_select != 1)
            {
                return;
            }
            this.Invoke(new UpBlockMsgDelegate(this.UpBlock_ErrorMsg), new object[] { message, Color.Red });
        }

        #region Layout and Close,

        /// <summary>
        /// The close and minimize picture boxes swap between normal and hover images on enter and
        /// leave.
        /// </summary>
        private void pictureBox_Close_MouseLeave(object sender, EventArgs e)
        {
            pictureBox_Close.Image = PRIVINEX.Properties.Resources.x_n;
            pictureBox_Close.TabStop = false;
        }

        private void pictureBox_Close_MouseEnter(object sender, EventArgs e)
        {
            pictureBox_Close.Image = PRIVINEX.Properties.Resources.x_o;
            pictureBox_Close.TabStop = false;
        }

        /// <summary>
        /// Aborts a running update thread before the form closes.
        /// </summary>
        private void pictureBox_Close_Click(object sender, EventArgs e)
        {
            if (this.m_thread != null)
            {
                this.m_thread.Abort();
                this.m_thread = null;
            }
            this.Close();
        }

        private void pictureBox_mini_MouseLeave(object sender, EventArgs e)
        {
            pictureBox_mini.Image = PRIVINEX.Properties.Resources.small_n;
            pictureBox_mini.TabStop = false;
        }

        private void pictureBox_mini_MouseEnter(object sender, EventArgs e)
        {
            pictureBox_mini.Image = PRIVINEX.Properties.Resources.small_o;
            pictureBox_mini.TabStop = false;
        }

        private void pictureBox_mini_Click(object sender, EventArgs e)
        {
            base.WindowState = FormWindowState.Minimized;
        }


        private void BTN_Update_Start_MouseLeave(object sender, EventArgs e)
        {
           BTN_Update_Start.Image = PRIVINEX.Properties.Resources.button_n;
        }

        private void BTN_Update_Start_MouseEnter(object sender, EventArgs e)
        {
            BTN_Update_Start.Image = PRIVINEX.Properties.Resources.button_o;
            BTN_Update_Start.TabStop = false;            
        }

        #endregion


        /// <summary>
        /// Runs on the UI thread, from the Start button or through Invoke from AutoExecProcess. It
        /// checks that all three parts exist, aborts any earlier worker, then picks the worker: USB
        /// when a port is known, otherwise ACPI if the connection item reports a link. An early
        /// return shows a message and starts no worker.
        /// </summary>
        private void StartUpdateProcess()
        {
            try
            {
                string message;
                string file_path;
                string path;
                byte file_index;
                uint status = 0;
                // An empty name means no file was chosen; the thrown message reaches the error
                // label through the catch.
                if (this.m_strFilename.Length == 0)
                {
                    throw new Exception(CMessages.Get(3));
                }
                path = this.m_strFilename;
                // Nothing starts unless .H00, .H01 and .H02 all exist, although the USB worker
                // would otherwise skip a missing part.
                for (file_index = 0; file_index < 3; file_index = (byte)(file_index + 1))
                {
                    file_path = path + ".H" + string.Format("{0:D02}", file_index);
                    if (!File.Exists(file_path))
                    {
                        message = string.Format("Error : {0} is not exist", file_path);
                        this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { message, Color.Red });
                        return;
                    }
                }

                BTN_Update_Start.Image = PRIVINEX.Properties.Resources.button_d;
                BTN_Update_Start.TabStop = false;

                if (this.m_thread != null)
                {
                    this.m_thread.Abort();
                    this.m_thread = null;
                }
                // With no USB port, probe the ACPI connection item; status 0 or value 0 means no
                // device on either path.
                if (!this.m_bUsbConnected)
                {
                    uint value = 0;
                    status = this.AcpiGet(this.m_idConnectSts, ref value);
                    if ((status == 0) || (value == 0))
                    {
                        message = "Front Base - Could Not Find FrontBase !";
                        this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { message, Color.Red });
                        this.Update();
                        return;
                    }
                    this.Invoke(new UpBlockMsgDelegate(this.UpBlock_ErrorMsg), new object[] { "IIC Detected", Color.Red });
                    message = "Front Base - Do Not Remove Connector !";
                    this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { message, Color.Red });
                    this.Update();
                    // Update forces a repaint and the pause keeps the message visible, since the
                    // UI thread is busy here and the message loop does not run.
                    Thread.Sleep(500);
                    this.m_thread = new Thread(new ThreadStart(this.Acpi_Update_Process));
                }
                else
                {
                    message = "Front Base - Do Not Remove USB !";
                    this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { message, Color.Gray });
                    this.Update();
                    Thread.Sleep(200);
                    this.m_thread = new Thread(new ThreadStart(this.Usb_Update_Process));
                }
                // f_updaing is set before Start so that device-change messages arriving during a
                // mode jump do not overwrite the labels.
                if (this.m_thread != null)
                {
                    this.f_updaing = true;
                    BTN_Update_Start.UseWaitCursor = true;
                    this.m_thread.IsBackground = true;
                    this.m_thread.Start();
                }
            }
            catch (Exception exception)
            {
                this.HandleException(exception.Message, 1);
            }
        }

        private void BTN_Update_Start_Click(object sender, EventArgs e)
        {
            this.StartUpdateProcess();
        }

        #region Mouse Control

        /// <summary>
        /// Dragging moves the borderless form to the cursor's screen position plus mouseOffset.
        /// Clicking at (30,10) inside the form, with the cursor then at screen (500,300), places
        /// the form at (470,290), so the grab point stays under the cursor.
        /// </summary>
        private void Form1_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.isMouseDown)
            {
                Point location = Control.MousePosition;
                location.Offset(this.mouseOffset.X, this.mouseOffset.Y);
                base.Location = location;
            }
        }

        private void Form1_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                this.isMouseDown = false;
            }
        }

        private void Form1_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // The point is stored negated so that MouseMove can simply add it.
                int x = -e.X;
                int y = -e.Y;
                this.mouseOffset = new Point(x, y);
                this.isMouseDown = true;
            }
        }


        #endregion

        /// <summary>
        /// Reads BRIVERIA_OSD_File_Name plus .H00 and shows the byte at image address 0x2000 as the
        /// last version number in the group box title, so version 7 gives V1.0.0.7. Nothing changes
        /// if the file is absent. The buffer is not prefilled, so any address the file does not set
        /// reads as 0.
        /// </summary>
        public void Load_Hex_Ver()
        {
            int version = 0;
            byte[] name_buf = new byte[15];
            int index = 0;
            byte[] hex_buf = new byte[0x10000];
            ushort[] start_addr = new ushort[1];
            ushort[] end_addr = new ushort[1];
            string filename = this.BRIVERIA_OSD_File_Name + ".H00";
            if (File.Exists(filename))
            {
                IFilePaser paser = new HexFile();
                paser.read(filename, hex_buf, ref start_addr[0], ref end_addr[0]);
                version = hex_buf[0x2000];
                // Copies up to 15 bytes from 0x2050, stopping at the first zero byte, so index
                // ends as the name length.
                for (index = 0; index < 15; index++)
                {
                    if (hex_buf[0x2050 + index] == 0)
                    {
                        break;
                    }
                    name_buf[index] = hex_buf[0x2050 + index];
                }
                Encoding.Default.GetString(name_buf, 0, index);
                this.groupBox1.Text = string.Format("Front Base Firmware update: V1.0.0.{0:D}", version);       
               this.Update();
            }
        }




        /// <summary>
        /// Refresh and Update repaint at once rather than waiting for the message loop, so the text
        /// appears even while StartUpdateProcess sleeps on the UI thread.
        /// </summary>
        public void UpBlock_ErrorMsg(string message, Color txt_color)
        {
            this.m_labelMsg.Text = message;
            this.m_labelMsg.Refresh();
            this.Update();
        }
        public void UpBlock_ErrorMsg_visable(bool b_Visible)
        {
            this.m_labelMsg.Visible = b_Visible;           
            this.Update();
        }

        /// <summary>
        /// A red or green color ends the wait cursor on the Start button, and the workers use red
        /// for failures and end states. Gray leaves the cursor as it is.
        /// </summary>
        public void UpBlockMsg(string message, Color txt_color)
        {
			this.label_Update_msg.Text = message;
            this.label_Update_msg.Refresh();
            if (txt_color == Color.Red)
            {
                BTN_Update_Start.UseWaitCursor = false;
            }
            if (txt_color == Color.Green)
            {
                BTN_Update_Start.UseWaitCursor = false;
            }
            this.Update();
        }

        /// <summary>
        /// The value must lie within the bar's current minimum and maximum or ProgressBar throws;
        /// the USB worker raises the maximum to last_block + 30 before it reports block numbers.
        /// </summary>
        public void UpBlockProgress(int present)
        {
            this.progressBar1.Value = present;
            this.progressBar1.Refresh();
            this.Update();
        }

        /// <summary>
        /// Resets the value to 0 first, then sets the new maximum.
        /// </summary>
        public void UpBlockProgressMax(int present)
        {
            this.progressBar1.Value = 0;
            this.progressBar1.Maximum = present;
            this.progressBar1.Refresh();
            this.Update();
        }

        /// <summary>
        /// Fills the first size bytes; a size above buf.Length makes the indexing throw.
        /// </summary>
        public static void memset(byte[] buf, byte val, int size)
        {
            for (int i = 0; i < size; i++)
            {
                buf[i] = val;
            }
        }

        /// <summary>
        /// Stores the chosen file's full path minus its last four characters, the .h00 extension,
        /// so fw\img.h00 becomes fw\img. The working directory is restored after the dialog
        /// returns, which keeps relative paths such as BRIVERIA_OSD_File_Name working. Errors are
        /// swallowed and leave the earlier name in place.
        /// </summary>
        private void BTN_OpenFile_Click(object sender, EventArgs e)
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Title = "Select File";
                openFileDialog.Filter = "Hex File(*.h00)|*.h00";
                openFileDialog.FileName = "*.h00";
                openFileDialog.DefaultExt = "*.h00";
                string currentDirectory = Directory.GetCurrentDirectory();
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    Directory.SetCurrentDirectory(currentDirectory);
                    FileInfo info = new FileInfo(openFileDialog.FileName);
                    this.m_strFilename = info.Directory + @"\" + info.Name.Substring(0, info.Name.Length - 4);
                    this.label_Update_msg.Text = this.m_strFilename;
                }
            }
            catch (Exception)
            {
            }
        }



        /// <summary>
        /// Any exception, such as from an Invoke once the form is gone, is written to the console
        /// and ends the thread.
        /// </summary>
        private void AutoExecProcess()
        {
            try
            {
                // Runs on a background thread once the form loads. It starts an update only if a
                // file name was set by then, on the form's own thread as the Start button does.
                if (this.m_strFilename.Length != 0)
                {
                    this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { this.m_strFilename, Color.Gray });
                    this.Invoke(new MethodInvoker(this.StartUpdateProcess));
                }
                if (this.m_bExecutedByConsole)
                {
                    // Polls every second until the update worker, if Start began one, signals
                    // completion, then closes the form.
                    while ((this.m_thread != null) && !this.m_bUpdateProcessDone)
                    {
                        Thread.Sleep(0x3e8);
                    }
                    Thread.Sleep(500);
                    // Close is marshaled to the UI thread, which owns the form.
                    this.Invoke(new MethodInvoker(this.Close));
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }
        }

        /// <summary>
        /// Compares the version byte at image address 0x2000 of the selected .H00 with the one the
        /// device reports, over USB when connected and over ACPI otherwise. It returns 1 when they
        /// are equal, -5 when the device is newer and -6 when the image is newer. It returns -3
        /// when ACPI reports no connection, -4 when the ACPI version read fails, and -1 on any
        /// exception, such as a missing file.
        /// </summary>
        public int IsFBNeedsToBeUpgraded()
        {
            string path;
            byte[] buffer = new byte[0x10000];
            ushort start_addr = 0;
            ushort end_addr = 0;
            uint status = 0;
            uint value = 0;
            uint pData = 0;
            byte fw_version = 0;
            byte[] buffer2 = new byte[MAX_CMD_FRAME];
            try
            {
                path = this.m_strFilename + ".H00";
                if (!File.Exists(path))
                {
                    throw new Exception(string.Format("Front Base - {0} is not exist", path));
                }
                memset(buffer, 0xff, buffer.Length);
                IFilePaser paser = new HexFile();
                paser.read(path, buffer, ref start_addr, ref end_addr);
                if (this.m_bUsbConnected)
                {
                    this.m_usb = new CUSB();
                    this.m_usb.Open(this.m_strUSBSymbolicLinks[0]);
                    // Command code 12 in byte 0; the reply's byte 2 holds the version the device
                    // reports.
                    buffer2[0] = 12;
                    buffer2[1] = 0;
                    buffer2[2] = 0;
                    buffer2[3] = 0;
                    buffer2[4] = 0;
                    buffer2[5] = 0;
                    this.m_usb.CmdRead(ref buffer2);
                    this.m_usb.Close();
                    if (buffer2[2] == buffer[0x2000])
                    {
                        return 1;
                    }
                    if (buffer2[2] > buffer[0x2000])
                    {
                        return -5;
                    }
                    return -6;
                }
                status = this.AcpiGet(this.m_idConnectSts, ref value);
                if ((status == 0) || (value == 0))
                {
                    Console.Write(string.Format("AcpiGet(0x{0:X8} = {1:D} ConnectSts:{2:D}\r\n", this.m_idConnectSts, status, value));
                    return -3;
                }
                status = this.AcpiGet(this.m_idVersion, ref pData);
                if (status == 0)
                {
                    Console.Write(string.Format("AcpiGet(0x{0:X8} = {1:D} ConnectSts:{2:D}\r\n", this.m_idVersion, status, pData));
                    return -4;
                }
                // The version is bits 8 to 15 of the item, so 0x00001503 gives 0x15.
                fw_version = (byte)(pData >> 8);
                Console.Write(string.Format("0x{0:X2}  >< 0x{1:X2}\r\n", fw_version, buffer[0x2000]));
                if (fw_version == buffer[0x2000])
                {
                    return 1;
                }
                if (fw_version > buffer[0x2000])
                {
                    return -5;
                }
                return -6;
            }
            catch (Exception)
            {
                return -1;
            }
        }



        /// <summary>
        /// Worker for the USB path. For part .H00 it first brings the device into ICP mode and
        /// waits for it to re-enumerate. Then, for each part, it selects the bank, and for each
        /// 512-byte block it sets the address, writes, reads back and compares. If every step kept
        /// is_fty set, it sends the jump to EC mode, waits again for re-enumeration and confirms
        /// the mode with a status read.
        /// </summary>
        public void Usb_Update_Process()
        {
            try
            {
                ushort skip_block_last = 0x3f;
                ushort skip_block_first = 0x38;
                byte bank;
                ushort addr = 0;
                string msg;
                string path;
                byte[] buf = new byte[0x10000];
                ushort[] start_addr = new ushort[3];
                ushort[] end_addr = new ushort[3];
                byte b_Bank;
                // 513 bytes, because the read-back reply carries one leading byte before the 512
                // data bytes.
                byte[] rBuf = new byte[513];
                byte[] wBuf = new byte[0x200];
                byte[] pData = new byte[MAX_CMD_FRAME];
                byte reg_read_result = 0;
                bool b_ok;
                bool bIsAnyICP = false;
                bool is_fty = true;
                int i = 0;
                int timeout = 0;
                int total_size = 0;
                // Progress uses a 0 to 300 scale during the mode jump; the bank writes later
                // change the maximum.
                this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgressMax), new object[] { 300 });
                for (bank = 0; bank <= 2; bank = (byte)(bank + 1))
                {
                    path = this.m_strFilename + ".H" + string.Format("{0:D02}", bank);
                    // A missing part is reported in red and skipped, and the loop goes on to the
                    // next part.
                    if (File.Exists(path))
                    {
                        memset(buf, 0xff, buf.Length);
                        IFilePaser paser = new HexFile();
                        paser.read(path, buf, ref start_addr[bank], ref end_addr[bank]);
                        if (bank != 0)
                        {
                            start_addr[bank] = (start_addr[bank] < 0x8000) ? ((ushort)0x8000) : start_addr[bank];
                        }
                        if (bank == 0)
                        {
                            if ((start_addr[0] == 0) || (start_addr[bank] > end_addr[bank]))
                            {
                                msg = string.Format("File({0}) is not correct [0x{1:X4} - 0x{2:X4}]", path, start_addr[bank], end_addr[bank]);
                                this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                                is_fty = false;
                                break;
                            }
                            total_size = 5;
                            this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgress), new object[] { total_size });
                            // Repeats until the device answers as ICP mode. Each pass opens a new
                            // CUSB on the first enumerated port, which after re-enumeration is the
                            // device's new interface.
                            do
                            {
                                this.m_usb = new CUSB();
                                this.m_usb.Open(this.m_strUSBSymbolicLinks[0]);
                                // Status read frame 0xBB: reply byte 1 is 0xBB in ICP mode and
                                // 0xEC under normal firmware, the same codes the ACPI path reads.
                                pData[0] = 0xbb;
                                pData[1] = 0;
                                pData[2] = 0;
                                pData[3] = 0;
                                pData[4] = 0;
                                pData[5] = 0;
                                this.m_usb.CmdRead(ref pData);
                                if (pData[1] == 0xbb)
                                {
                                    bIsAnyICP = true;
                                    msg = "Front Base - (((( ICP_Mode ))))";
                                    this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                                }
                                else
                                {
                                    if (pData[1] != 0xec)
                                    {
                                        msg = "Front Base - Image Has Damaged";
                                        this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                                        is_fty = false;
                                        break;
                                    }
                                    msg = "Front Base - Jumping To ICP_Mode";
                                    this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Gray });
                                    // Frame 0xBB 0xBB asks the running firmware to jump to ICP.
                                    pData[0] = 0xbb;
                                    pData[1] = 0xbb;
                                    pData[2] = 0;
                                    pData[3] = 0;
                                    pData[4] = 0;
                                    pData[5] = 0;
                                    b_ok = this.m_usb.CmdWriteEx(pData);
                                    if (!b_ok)
                                    {
                                        msg = "Front Base - Jumped to ICP Failed";
                                        this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                                        is_fty = false;
                                        break;
                                    }
                                    // The device leaves the bus on the jump, so the handle is
                                    // closed and the flag cleared. Only a new arrival, handled by
                                    // OnDeviceChanged on the UI thread, sets the flag again.
                                    this.m_usb.Close();
                                    this.m_bUsbConnected = false;
                                    Thread.Sleep(0x3e8);
                                    msg = "Front Base - Wait For USB Enumeration ";
                                    // Up to 15 polls, one second apart. Each poll adds twice the
                                    // poll count to the progress value, capped at 99, so starting
                                    // from 5 it shows 5, 7, 11, 17, 25.
                                    for (timeout = 0; timeout < m_nEnumTimeOut; timeout++)
                                    {
                                        msg = msg + ".";
                                        this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Gray });
                                        total_size += timeout * 2;
                                        if (total_size > 0x63)
                                        {
                                            total_size = 0x63;
                                        }
                                        this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgress), new object[] { total_size });
                                        if (this.m_bUsbConnected)
                                        {
                                            msg = "Front Base - Ready For Programming";
                                            this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Gray });
                                            // A 1.5 s pause after the device reappears, before it
                                            // is opened for commands.
                                            Thread.Sleep(0x5dc);
                                            break;
                                        }
                                        Thread.Sleep(0x3e8);
                                    }
                                    // timeout reaches 15 only when the loop ran out without a
                                    // break.
                                    if (!this.m_bUsbConnected && (timeout >= m_nEnumTimeOut))
                                    {
                                        msg = "Front Base - ICP_Mode Init Failed";
                                        this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                                        is_fty = false;
                                        break;
                                    }
                                }
                            }
                            while (!bIsAnyICP);
                            // The loop's failures above leave it with is_fty cleared: no bank is
                            // programmed then.
                            if (!is_fty)
                            {
                                break;
                            }
                        }
                        else if (start_addr[bank] > end_addr[bank])
                        {
                            break;
                        }
                        byte first_block = (byte)(start_addr[bank] / 0x200);
                        byte last_block = (byte)(end_addr[bank] / 0x200);
                        if (((end_addr[bank] % 0x200) != 0) && (last_block < 0x7f))
                        {
                            last_block = (byte)(last_block + 1);
                        }
                        // Each part gets a fresh handle, and the earlier one is closed first.
                        if (this.m_usb != null)
                        {
                            this.m_usb.Close();
                        }
                        this.m_usb = new CUSB();
                        this.m_usb.Open(this.m_strUSBSymbolicLinks[0]);
                        // Frame 0xAB selects the part, with bank 0, 1 or 2 in byte 1.
                        pData[0] = 0xab;
                        pData[1] = bank;
                        pData[2] = 0;
                        pData[3] = 0;
                        pData[4] = 0;
                        pData[5] = 0;
                        b_ok = this.m_usb.CmdWrite(pData, ref reg_read_result);
                        if (!b_ok)
                        {
                            msg = "Front Base - Set Bank Failed";
                            this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                            is_fty = false;
                            break;
                        }
                        // The progress maximum becomes last_block + 30 and the value is the block
                        // number itself, so the value stays in range.
                        this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgressMax), new object[] { last_block + 30 });
                        for (b_Bank = first_block; b_Bank <= last_block; b_Bank = (byte)(b_Bank + 1))
                        {
                            if ((b_Bank < skip_block_first) || (b_Bank > skip_block_last))
                            {
                                // A ushort product; last_block stops at 0x7F, so the highest block
                                // address is 0xFE00.
                                addr = (ushort)(b_Bank * 0x200);
                                Array.Copy(buf, addr, wBuf, 0, 0x200);
                                this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgress), new object[] { (int)b_Bank });
                                // Frame 170 carries the block's start address high byte first:
                                // 0x8200 is sent as 0x82 then 0x00.
                                pData[0] = 170;
                                pData[1] = (byte)(addr >> 8);
                                pData[2] = (byte)addr;
                                pData[3] = 0;
                                pData[4] = 0;
                                pData[5] = 0;
                                b_ok = this.m_usb.CmdWrite(pData, ref reg_read_result);
                                if (!b_ok)
                                {
                                    msg = string.Format("Front Base - Set Addr Failed ({0:D})", (bank + 1));
                                    this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                                    is_fty = false;
                                    break;
                                }
                                // The block number is shown in decimal with three digits: 0x8200 /
                                // 0x200 is 65 and shows as 065.
                                msg = string.Format("Front Base - Programming Bk:{0:D} Adr:{1:D03}", (bank + 1), (addr / 0x200));
                                this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Gray });
                                // The block is written and then read back; a failure in either
                                // step clears is_fty.
                                b_ok = this.m_usb.WriteBlock(wBuf, ref pData, ref reg_read_result);
                                if (!b_ok)
                                {
                                    msg = string.Format("Front Base - wx Failed - Bk:{0:D} Adr:{1:X4}", (bank + 1), addr);
                                    this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                                    is_fty = false;
                                    break;
                                }
                                b_ok = this.m_usb.ReadBlock(ref rBuf, ref pData, ref reg_read_result);
                                if (!b_ok)
                                {
                                    msg = string.Format("Front Base - [{0:D}] RBlock FAIL - B{1:D} Addr 0x{2:X4}", (bank + 1), bank, addr);
                                    this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                                    is_fty = false;
                                    break;
                                }
                                // Read-back verification. The reply has one leading byte, so data
                                // byte i is compared with rBuf[i + 1].
                                for (i = 0; i < 0x200; i++)
                                {
                                    if (wBuf[i] != rBuf[i + 1])
                                    {
                                        msg = string.Format("Front Base - [{0:D}] VF FAIL - B{1:D} Addr0x{2:X4},W=0x{3:X2} R=0x{4:X2}", new object[] { (bank + 1), bank, addr + i, wBuf[i], rBuf[i + 1] });
                                        this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                                        is_fty = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        msg = string.Format("Front Base - {0} is not exist", path);
                        this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                    }
                }
                // Closes the handle from the last part written.
                this.m_usb.Close();
                // Only a run in which no step cleared is_fty sends the jump to EC mode; otherwise
                // no jump is sent.
                if (is_fty)
                {
                    msg = "Front Base - Programming Done";
                    Thread.Sleep(500);
                    this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Gray });
                    
                    this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgressMax), new object[] { 300 });

                    // The post-programming wait starts from 60 on the 300 scale.
                    total_size = 60;
                    this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgress), new object[] { total_size });

                    this.m_usb = new CUSB();
                    this.m_usb.Open(this.m_strUSBSymbolicLinks[0]);
                    msg = "Front Base - Jumping To EC_Mode";
                    this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                    Thread.Sleep(500);
                    // Frame 0xBB 0xEC asks the device to jump to the normal firmware.
                    pData[0] = 0xbb;
                    pData[1] = 0xec;
                    pData[2] = 0;
                    pData[3] = 0;
                    pData[4] = 0;
                    pData[5] = 0;
                    b_ok = this.m_usb.CmdWriteEx(pData);
                    if (!b_ok)
                    {
                        msg = "Front Base - Jumped To EC_Mode Failed";
                        this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                    }
                    else
                    {
                        this.m_usb.Close();
                        this.m_bUsbConnected = false;
                        Thread.Sleep(0x3e8);
                        msg = "Front Base - Wait For USB Enumeration ";
                        // The same re-enumeration wait as after the ICP jump, with progress again
                        // capped at 99.
                        for (timeout = 0; timeout < m_nEnumTimeOut; timeout++)
                        {
                            msg = msg + ".";
                            this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Gray });
                            total_size += timeout * 2;
                            if (total_size > 0x63)
                            {
                                total_size = 0x63;
                            }
                            this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgress), new object[] { total_size });
                            if (this.m_bUsbConnected)
                            {
                                break;
                            }
                            Thread.Sleep(0x3e8);
                        }
                        if (!this.m_bUsbConnected && (timeout >= m_nEnumTimeOut))
                        {
                            msg = "Front Base - EC_Mode Init Failed";
                            this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                        }
                        else
                        {
                            // Once the device reappears, the status read confirms the mode: reply
                            // byte 1 must be 0xEC.
                            this.m_usb = new CUSB();
                            this.m_usb.Open(this.m_strUSBSymbolicLinks[0]);
                            pData[0] = 0xbb;
                            pData[1] = 0;
                            pData[2] = 0;
                            pData[3] = 0;
                            pData[4] = 0;
                            pData[5] = 0;
                            this.m_usb.CmdRead(ref pData);
                            if (pData[1] == 0xec)
                            {
                                this.Invoke(new UpBlockProgressDelegate(this.UpBlockProgressMax), new object[] { 300 });
                                msg = "Front Base - EC_Mode Pass !";
                                this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Gray });
                            }
                            else
                            {
                                msg = "Front Base - Not In EC_Mode";
                                this.Invoke(new UpBlockMsgDelegate(this.UpBlockMsg), new object[] { msg, Color.Red });
                            }
                            this.m_usb.Close();
                        }
                    }
                }
                BTN_Update_Start.UseWaitCursor= false;
                this.f_updaing = false;
            }
            catch (Exception exception)
            {
                this.f_updaing = false;
                this.HandleException(exception.Message, 1);
            }
            this.m_bUpdateProcessDone = true;
        }






        /// <summary>
        /// Disposes the designer component container when called with disposing true, then the base
        /// form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the labels, progress bar, picture-box buttons and group box, applies their
        /// resources, and wires the click, hover and drag handlers. The form has no border, so
        /// picture boxes serve as the close and minimize buttons and the mouse handlers let the
        /// user drag it. The progress bar's initial maximum of 10000 is replaced by the workers'
        /// UpBlockProgressMax calls.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            this.m_labelMsg = new Label();
            this.progressBar1 = new ProgressBar();
            this.openFileDialog1 = new OpenFileDialog();
            this.label_Update_msg = new Label();
            this.pictureBox_Close = new PictureBox();
            this.pictureBox_mini = new PictureBox();
            this.groupBox1 = new GroupBox();
            this.BTN_OpenFile = new PictureBox();
            this.BTN_Update_Start = new PictureBox();
            ((ISupportInitialize)this.pictureBox_Close).BeginInit();
            ((ISupportInitialize)this.pictureBox_mini).BeginInit();
            this.groupBox1.SuspendLayout();

            ((ISupportInitialize)this.BTN_OpenFile).BeginInit();
            ((ISupportInitialize)this.BTN_Update_Start).BeginInit();

            base.SuspendLayout();
            resources.ApplyResources(this.m_labelMsg, "m_labelMsg");
            this.m_labelMsg.BackColor = Color.Transparent;
            this.m_labelMsg.ForeColor = Color.FromArgb(0xE4, 1, 1);
            this.m_labelMsg.Name = "m_labelMsg";
            this.progressBar1.BackColor = Color.White;
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.Maximum = 0x2710;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Style = ProgressBarStyle.Continuous;
            resources.ApplyResources(this.openFileDialog1, "openFileDialog1");
            resources.ApplyResources(this.label_Update_msg, "label_Update_msg");
            this.label_Update_msg.BackColor = Color.Transparent;
            this.label_Update_msg.ForeColor = Color.FromArgb(210, 210, 210);
            this.label_Update_msg.Name = "label_Update_msg";
            this.pictureBox_Close.Image = global::PRIVINEX.Properties.Resources.x_n;

            resources.ApplyResources(this.pictureBox_Close, "pictureBox_Close");
            this.pictureBox_Close.Name = "pictureBox_Close";
            this.pictureBox_Close.TabStop = false;
            this.pictureBox_Close.Click += new EventHandler(this.pictureBox_Close_Click);
            this.pictureBox_Close.MouseEnter += new EventHandler(this.pictureBox_Close_MouseEnter);
            this.pictureBox_Close.MouseLeave += new EventHandler(this.pictureBox_Close_MouseLeave);

            this.pictureBox_mini.Image = global::PRIVINEX.Properties.Resources.small_n;

            resources.ApplyResources(this.pictureBox_mini, "pictureBox_mini");
            this.pictureBox_mini.Name = "pictureBox_mini";
            this.pictureBox_mini.TabStop = false;
            this.pictureBox_mini.Click += new EventHandler(this.pictureBox_mini_Click);
            this.pictureBox_mini.MouseEnter += new EventHandler(this.pictureBox_mini_MouseEnter);
            this.pictureBox_mini.MouseLeave += new EventHandler(this.pictureBox_mini_MouseLeave);

            this.groupBox1.BackColor = Color.Transparent;
            this.groupBox1.Controls.Add(this.BTN_OpenFile);
            this.groupBox1.Controls.Add(this.BTN_Update_Start);
            this.groupBox1.Controls.Add(this.progressBar1);
            this.groupBox1.Controls.Add(this.label_Update_msg);
            this.groupBox1.FlatStyle = FlatStyle.Flat;
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.ForeColor = Color.Silver;
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;

            this.BTN_OpenFile.Image = global::PRIVINEX.Properties.Resources.OpenFile_Btn;

            resources.ApplyResources(this.BTN_OpenFile, "BTN_OpenFile");
            this.BTN_OpenFile.Name = "BTN_OpenFile";
            this.BTN_OpenFile.TabStop = false;
            this.BTN_OpenFile.Click += new EventHandler(this.BTN_OpenFile_Click);

            this.BTN_Update_Start.Image = global::PRIVINEX.Properties.Resources.button_n;

            resources.ApplyResources(this.BTN_Update_Start, "BTN_Update_Start");
            this.BTN_Update_Start.Name = "BTN_Update_Start";
            this.BTN_Update_Start.TabStop = false;
            this.BTN_Update_Start.Click += new EventHandler(this.BTN_Update_Start_Click);
            this.BTN_Update_Start.MouseEnter += new EventHandler(this.BTN_Update_Start_MouseEnter);
            this.BTN_Update_Start.MouseLeave += new EventHandler(this.BTN_Update_Start_MouseLeave);

            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.Black;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.pictureBox_mini);
            this.Controls.Add(this.pictureBox_Close);
            this.Controls.Add(this.m_labelMsg);
            this.ForeColor = Color.Transparent;
            base.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            base.Name = "MainForm";
            this.ShowIcon = false;
            this.TransparencyKey = SystemColors.Control;            
            base.MouseDown += new MouseEventHandler(this.Form1_MouseDown);
            base.MouseMove += new MouseEventHandler(this.Form1_MouseMove);
            base.MouseUp += new MouseEventHandler(this.Form1_MouseUp);

            ((ISupportInitialize)this.pictureBox_Close).EndInit();
            ((ISupportInitialize)this.pictureBox_mini).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();

            ((ISupportInitialize)this.BTN_OpenFile).EndInit();
            ((ISupportInitialize)this.BTN_Update_Start).EndInit();

            base.ResumeLayout(false);
            base.PerformLayout();
        }

        /// <summary>
        /// Controls created in InitializeComponent; m_labelMsg carries status and error text, and
        /// label_Update_msg carries the update messages and the chosen path.
        /// </summary>
        private PictureBox pictureBox_Close;
        private GroupBox groupBox1;
        private OpenFileDialog openFileDialog1;
        private PictureBox pictureBox_mini;
        private ProgressBar progressBar1;
        private PictureBox BTN_Update_Start;
        private PictureBox BTN_OpenFile;
        private Label m_labelMsg;
        private Label label_Update_msg;


    }
}
