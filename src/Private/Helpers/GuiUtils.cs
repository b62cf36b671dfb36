/*
 * Static WinForms helpers for password masking, a standard read-only grid setup, recentring a form
 * that lies outside its screen's working area, and making fuchsia pixels transparent. Each one
 * changes the object passed in. Every helper except InitializeDataGridView returns early on null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Daldevel.Utils;

namespace Daldevel.Private.Helpers
{
    public static class GuiUtils
    {

        #region  Public Functions 

        /// <summary>
        /// Sets the box's font to Wingdings with character set 2 (symbol) and uses 'l' as the mask
        /// character. The masked text therefore shows that font's glyph for 'l'. Each call creates
        /// a new Font.
        /// </summary>
        public static void ApplyPasswordChar(TextBox aTextBox)
        {
            if (aTextBox == null)
            {
                return;
            }
            aTextBox.Font = new Font("Wingdings", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 2);
            aTextBox.PasswordChar = 'l';
        }

        /// <summary>
        /// No null check is made. The grid becomes read-only with single full-row selection, hidden
        /// row headers, fixed 20-pixel headers and 18-pixel rows, and no user adding, deleting or
        /// resizing of rows. AutoGenerateColumns is false, so binding a data source adds no columns
        /// and the caller must supply them.
        /// </summary>
        public static void InitializeDataGridView(DataGridView aDataGridView)
        {
            aDataGridView.AutoGenerateColumns = false;
            aDataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            aDataGridView.AllowUserToAddRows = false;
            aDataGridView.AllowUserToDeleteRows = false;
            aDataGridView.AllowUserToResizeRows = false;
            aDataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            aDataGridView.ColumnHeadersHeight = 20;
            aDataGridView.RowHeadersVisible = false;
            aDataGridView.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            aDataGridView.BackgroundColor = SystemColors.Window;
            aDataGridView.ShowCellErrors = false;
            aDataGridView.ShowRowErrors = false;
            aDataGridView.ShowCellToolTips = true;
            aDataGridView.StandardTab = true;
            aDataGridView.ReadOnly = true;
            aDataGridView.MultiSelect = false;
            aDataGridView.RowTemplate.Height = 18;
            aDataGridView.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            aDataGridView.GridColor = SystemColors.Control;
            aDataGridView.BorderStyle = BorderStyle.Fixed3D;
            aDataGridView.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        }

        /// <summary>
        /// Only the top-left corner is tested, so a form whose right or bottom part hangs off the
        /// screen is left where it is. Example: with a working area from 0 to 1920, a Left of 2000
        /// recentres the form. If both tests fail, CenterScreen runs twice.
        /// </summary>
        public static void FixUpOutOfScreen(Form aForm)
        {
            if (aForm == null)
            {
                return;
            }

            // A left or top edge at or beyond the working area's own edge counts as off-screen, so
            // a form sitting exactly on that edge is recentred. Centring keeps the form on the same
            // screen, so its working area is read once.
            Rectangle workingArea = Screen.FromControl(aForm).WorkingArea;

            if (aForm.Left <= workingArea.Left || aForm.Left >= workingArea.Right)
            {
                WinFormsUtils.CenterScreen(aForm);
            }

            if (aForm.Top <= workingArea.Top || aForm.Top >= workingArea.Bottom)
            {
                WinFormsUtils.CenterScreen(aForm);
            }
        }

        /// <summary>
        /// MakeTransparent changes the given bitmap in place, and the same instance is returned,
        /// not a copy.
        /// </summary>
        public static Bitmap GetTransparentImage(Bitmap aBitmap)
        {
            if (aBitmap == null)
            {
                return null;
            }

            aBitmap.MakeTransparent(Color.Fuchsia);
            return aBitmap;
        }

        #endregion
    }
}
