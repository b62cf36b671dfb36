using System.Drawing;
using System.Windows.Forms;

namespace Daldevel.Utils
{
    public static class WinFormsUtils
    {
        /// <summary>
        /// The icon of the running executable.
        /// </summary>
        public static Icon ApplicationIcon
        {
            get
            {
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
        }

        /// <summary>
        /// Centres the form on the working area of the screen it stands on.
        /// </summary>
        public static void CenterScreen(Form form)
        {
            Rectangle workingArea = Screen.FromControl(form).WorkingArea;

            form.Location = new Point(workingArea.Left + (workingArea.Width - form.Width) / 2, workingArea.Top + (workingArea.Height - form.Height) / 2);
        }
    }
}
