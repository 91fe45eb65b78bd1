namespace PRIVINEX.Properties
{
    using System.Drawing;
    using System.Resources;

    /// <summary>
    /// The bitmaps of Properties/Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("PRIVINEX.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static Bitmap x_n
        {
            get { return (Bitmap)ResourceManager.GetObject("x_n"); }
        }

        internal static Bitmap x_o
        {
            get { return (Bitmap)ResourceManager.GetObject("x_o"); }
        }

        internal static Bitmap small_n
        {
            get { return (Bitmap)ResourceManager.GetObject("small_n"); }
        }

        internal static Bitmap small_o
        {
            get { return (Bitmap)ResourceManager.GetObject("small_o"); }
        }

        internal static Bitmap OpenFile_Btn
        {
            get { return (Bitmap)ResourceManager.GetObject("OpenFile_Btn"); }
        }

        internal static Bitmap button_n
        {
            get { return (Bitmap)ResourceManager.GetObject("button_n"); }
        }

        internal static Bitmap button_o
        {
            get { return (Bitmap)ResourceManager.GetObject("button_o"); }
        }

        internal static Bitmap button_d
        {
            get { return (Bitmap)ResourceManager.GetObject("button_d"); }
        }
    }
}
