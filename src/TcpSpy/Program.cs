using System;
using System.Windows.Forms;
using Daldevel.TcpSpy.Forms;

namespace Daldevel.TcpSpy
{
    static class Program
    {
        /// <summary>
        /// Loads the settings (defaults when the file is missing), runs the main window, then
        /// saves the settings that the window stored on closing.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Core.LoadOptions(Core.OptionsFileName);
            Core.FrmMain = new FrmMain();
            Application.Run(Core.FrmMain);
            Core.SaveOptions(Core.OptionsFileName);
        }
    }
}
