namespace PRIVINEX
{
    using System;
    using System.Windows.Forms;
    using EP_USB_TEST;

    internal static class Program
    {
        /// <summary>
        /// No argument opens the window. FILE (the firmware's base path without .H00) updates
        /// unattended and closes the window when done. -check FILE returns IsFBNeedsToBeUpgraded()
        /// as the exit code without running the window.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm();
            form.Load_Hex_Ver();
            if ((args.Length == 2) && (args[0] == "-check"))
            {
                form.m_strFilename = args[1];
                return form.IsFBNeedsToBeUpgraded();
            }
            if (args.Length != 0)
            {
                form.m_strFilename = args[0];
                form.m_bExecutedByConsole = true;
            }
            Application.Run(form);
            return 0;
        }
    }
}
