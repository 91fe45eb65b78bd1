// Stand-in for the Windows HID API (hid.dll): only HidD_GetHidGuid, which the form uses to ask for
// arrival and removal notices of HID interfaces.
namespace EP_USB_TEST
{
    using System;

    public class HID
    {
        public static void HidD_GetHidGuid(ref Guid HidGuid)
        {
            HidGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");
        }
    }
}
