// Stand-in for the Windows device-management API (user32 RegisterDeviceNotification and the
// DEV_BROADCAST structures). A registered window is sent WM_DEVICECHANGE (0x219) through its own
// WndProc, on its own thread, when a device of the registered interface class arrives or leaves;
// the device stand-ins call DeviceChanged for that.
namespace EP_USB_TEST
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    public class DM
    {
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int WM_DEVICECHANGE = 0x219;
        private static readonly List<KeyValuePair<IntPtr, Guid>> m_registrations = new List<KeyValuePair<IntPtr, Guid>>();

        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_HDR
        {
            public int dbch_size;
            public int dbch_devicetype;
            public int dbch_reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public short dbcc_name;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEV_BROADCAST_DEVICEINTERFACE_1
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            public char[] dbcc_name;
        }

        /// <summary>
        /// Flags is ignored and the filter's class GUID is always matched, unlike Windows, where
        /// DEVICE_NOTIFY_ALL_INTERFACE_CLASSES in Flags makes the GUID ignored; the handle returned
        /// is the registration count, not a system handle.
        /// </summary>
        public static IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, uint Flags)
        {
            DEV_BROADCAST_DEVICEINTERFACE filter = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(NotificationFilter, typeof(DEV_BROADCAST_DEVICEINTERFACE));
            lock (m_registrations)
            {
                m_registrations.Add(new KeyValuePair<IntPtr, Guid>(hRecipient, filter.dbcc_classguid));
                return new IntPtr(m_registrations.Count);
            }
        }

        /// <summary>
        /// Tells every window registered for the interface class that a device interface arrived
        /// (0x8000) or was removed (0x8004).
        /// </summary>
        public static void DeviceChanged(int eventType, Guid classGuid, string name)
        {
            lock (m_registrations)
            {
                foreach (KeyValuePair<IntPtr, Guid> registration in m_registrations)
                {
                    Control control = Control.FromHandle(registration.Key);
                    if ((registration.Value == classGuid) && (control != null) && !control.IsDisposed)
                    {
                        control.BeginInvoke(new MethodInvoker(delegate { Send(control, eventType, classGuid, name); }));
                    }
                }
            }
        }

        private static void Send(Control control, int eventType, Guid classGuid, string name)
        {
            DEV_BROADCAST_DEVICEINTERFACE_1 broadcast = new DEV_BROADCAST_DEVICEINTERFACE_1();
            broadcast.dbcc_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE_1));
            broadcast.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            broadcast.dbcc_classguid = classGuid;
            broadcast.dbcc_name = new char[255];
            name.CopyTo(0, broadcast.dbcc_name, 0, Math.Min(name.Length, 254));
            IntPtr ptr = Marshal.AllocHGlobal(broadcast.dbcc_size);
            try
            {
                Marshal.StructureToPtr((object)broadcast, ptr, false);
                object[] args = new object[] { Message.Create(control.Handle, WM_DEVICECHANGE, new IntPtr(eventType), ptr) };
                typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, args);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
