/*
 * Paints a tool strip's background as a stack of equal horizontal gradient bands from StartColor
 * to EndColor. A one-pixel gap separates the bands, and an optional grey line runs along the
 * bottom edge. Everything else, including the rounded edges switched on in the constructor, comes
 * from the professional renderer.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;


namespace Daldevel.Private.Controls
{
    public class LinedToolStripRenderer : ToolStripProfessionalRenderer
    {
        #region Constructors

        public LinedToolStripRenderer()
        {
            RoundedEdges = true;
        }

        #endregion

        #region Protected Methods

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            Color start = _startColor;
            Color end = _endColor;

            Graphics g = e.Graphics;
            int height = e.AffectedBounds.Height;
            // Band height is the strip height divided by _lines, rounded up. Example: height 25
            // with 6 lines gives (25+5)/6 = 5. Bands then start at y = 1, 6, 11, 16, 21, 26, and
            // the last one falls outside the bounds.
            int nWidthLine = (height + _lines - 1) / _lines;
            int width = e.AffectedBounds.Width;
            // The gradient rectangle spans the full width. Since the gradient is horizontal, one
            // brush serves every band whatever its vertical offset.
            Brush b = new LinearGradientBrush(new Rectangle(0, 0, width, nWidthLine - 1), start, end, LinearGradientMode.Horizontal);
            for (int j = 0; j < _lines; j++)
            {
                // Each band starts one pixel into its slot and is one pixel shorter than it. That
                // leaves an unpainted one-pixel line above each band.
                Rectangle area = new Rectangle(0, nWidthLine * j + 1, width, nWidthLine - 1);
                g.FillRectangle(b, area);
            }
            b.Dispose();
            if (DrawEndLine)
            {
                Brush blackBrush = new SolidBrush(Color.FromArgb(177, 177, 177));
                // Draws a one-pixel line across the bottom row of the affected area.
                g.FillRectangle(blackBrush, new Rectangle(0, height - 1, width, 1));
                blackBrush.Dispose();
            }
        }

        #endregion        

        #region PublicProperties

        public Color EndColor
        {
            get
            {
                return this._endColor;
            }
            set
            {
                this._endColor = value;
            }
        }

        public Color StartColor
        {
            get
            {
                return this._startColor;
            }
            set
            {
                this._startColor = value;
            }
        }

        public int Lines
        {
            get
            {
                return this._lines;
            }
            set
            {
                this._lines = value;
            }
        }

        public bool DrawEndLine
        {
            get
            {
                return this._drawEndLine;
            }
            set
            {
                this._drawEndLine = value;
            }
        }

        #endregion

        #region Private Members

        private Color _startColor = Color.FromArgb(221, 236, 254);
        private Color _endColor = Color.DodgerBlue;
        private int _lines = 6;
        private bool _drawEndLine = true;

        #endregion
    }
}
