/*
 * Holds a form's location, size and window state as plain integers and applies them back to a
 * form. SaveFromForm records the window state first, then switches a maximized or minimized form
 * to Normal so the bounds it reads are the normal ones. LoadToForm checks the stored values,
 * places the form, raises the size to the form's MinimumSize and applies the window state last.
 */
using System.Drawing;
using System.Windows.Forms;
using Daldevel.Utils;

namespace Daldevel.Private.Business.Options
{
    public class FormInfo
    {

        /// <summary>
        /// Zero or negative size, or negative location, leaves the form's own start position
        /// untouched. On a single-monitor system, a location past the primary working area's width
        /// or height centres the form instead and skips size and state.
        /// </summary>
        public void LoadToForm(Form aForm)
        {
            if (aForm == null)
            {
                return;
            }

            FormWindowState _State = (FormWindowState)WindowState;

            if (Height <= 0 || Width <= 0 || LocationX < 0 || LocationY < 0)
            {
                return;
            }

            aForm.StartPosition = FormStartPosition.Manual;
            if (Screen.AllScreens.Length == 1)
            {
                if (LocationX > Screen.PrimaryScreen.WorkingArea.Width || LocationY > Screen.PrimaryScreen.WorkingArea.Height)
                {
                    WinFormsUtils.CenterScreen(aForm);
                    return;
                }
            }

            aForm.Location = new Point(LocationX, LocationY);

            // The clamp writes back into this object's Width and Height, not just the form's.
            if (Width < aForm.MinimumSize.Width)
            {
                Width = aForm.MinimumSize.Width;
            }

            if (Height < aForm.MinimumSize.Height)
            {
                Height = aForm.MinimumSize.Height;
            }

            aForm.Size = new Size(Width, Height);
            // The state is set after the bounds, so the size and location above are the normal
            // bounds behind a maximized window.
            aForm.WindowState = _State;
        }

        /// <summary>
        /// Changes the form itself: a maximized or minimized form is made visible and returned to
        /// Normal.
        /// </summary>
        public void SaveFromForm(Form aForm)
        {
            if (aForm == null)
            {
                return;
            }

            WindowState = (int)aForm.WindowState;
            if (aForm.WindowState == FormWindowState.Maximized || aForm.WindowState == FormWindowState.Minimized)
            {
                aForm.Visible = true;
                aForm.WindowState = FormWindowState.Normal;
            }

            // Negative coordinates are stored as 0, so values saved here always pass LoadToForm's
            // negative-location check.
            LocationX = aForm.Location.X;
            if (LocationX < 0)
            {
                LocationX = 0;
            }

            LocationY = aForm.Location.Y;
            if (LocationY < 0)
            {
                LocationY = 0;
            }

            Height = aForm.Height;
            Width = aForm.Width;
        }

        #region Private Members

        private int fLocationX;
        private int fLocationY;
        private int fWidth;
        private int fHeight;
        private int fWindowState;

        #endregion

        #region Public Properties

        public int LocationX
        {
            get { return fLocationX; }
            set { fLocationX = value; }
        }

        public int LocationY
        {
            get { return fLocationY; }
            set { fLocationY = value; }
        }

        public int Width
        {
            get { return fWidth; }
            set { fWidth = value; }
        }

        public int Height
        {
            get { return fHeight; }
            set { fHeight = value; }
        }

        public int WindowState
        {
            get { return fWindowState; }
            set { fWindowState = value; }
        }

        #endregion
    }
}
