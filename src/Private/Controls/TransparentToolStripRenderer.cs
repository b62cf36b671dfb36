/*
 * Renders a tool strip with no border and with a background filled by a fully transparent brush,
 * built on the system renderer. A renderer instance creates the brush once and reuses it for every
 * paint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;

namespace Daldevel.Private.Controls
{
    [ComVisible(false)]
    public class TransparentToolStripRenderer : ToolStripSystemRenderer
    {
        #region Constants

        private readonly Brush backgroundBrush = new SolidBrush(Color.Transparent);

        #endregion

        #region Protected Methods

        /// <summary>
        /// Leaving this empty suppresses the system renderer's border.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            //do nothing
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            e.Graphics.FillRectangle(backgroundBrush, e.AffectedBounds);
        }

        #endregion
    }
}
