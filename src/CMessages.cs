/*
 * Maps message numbers to display texts, and turns the calling thread's last Win32 error code into
 * the system's text for that code.
 */
namespace EP_USB_TEST
{
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The program's message texts, by number.
    /// </summary>
    public class CMessages
    {
        public static string Get(int id)
        {
            switch (id)
            {
                case 1:
                    return "USB Connected";
                case 3:
                    return "No Firmware File Selected !";
            }
            // Any number without a case, 2 included, falls through to an empty string rather than
            // null.
            return "";
        }

        public static string GetLastWin32ErrorToString()
        {
            // The code is only meaningful right after a P/Invoke call declared with SetLastError;
            // Win32Exception looks up the system text for it.
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }
    }
}
