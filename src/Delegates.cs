/*
 * Callback signatures for a message with a text color, and for an integer progress value.
 */
namespace EP_USB_TEST
{
    using System.Drawing;

    public delegate void UpBlockMsgDelegate(string message, Color txt_color);

    public delegate void UpBlockProgressDelegate(int present);
}
