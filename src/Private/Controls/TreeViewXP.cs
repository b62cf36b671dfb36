/*
 * A TreeView that paints through an off-screen bitmap to avoid flicker. It ignores background
 * erases. On WM_PAINT it has the native control draw itself into the bitmap through WM_PRINT, then
 * runs OnPaint on the same bitmap so Paint handlers draw over the native output. Finally it copies
 * the bitmap to the window in a single DrawImage. OnResize creates the bitmap and its Graphics,
 * recreates them when the size changes, and Dispose releases them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Daldevel.Private.Controls
{
    public class TreeViewXP : TreeView
    {
        #region Internal Types

        /// <summary>
        /// user32 declarations used by the WM_PAINT handling in WndProc.
        /// </summary>
        internal class Win32
        {
            #region Structures

            /// <summary>
            /// A C# struct's default sequential layout matches the native RECT's four ints.
            /// </summary>
            public struct RECT
            {
                public int left;
                public int top;
                public int right;
                public int bottom;

            }


            /// <summary>
            /// The field order mirrors the native structure, with the eight ints covering its
            /// reserved bytes, so BeginPaint can fill it.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct PAINTSTRUCT
            {
                public IntPtr hdc;
                public int fErase;
                public RECT rcPaint;
                public int fRestore;
                public int fIncUpdate;
                public int Reserved1;
                public int Reserved2;
                public int Reserved3;
                public int Reserved4;
                public int Reserved5;
                public int Reserved6;
                public int Reserved7;
                public int Reserved8;
            }

            #endregion

            #region Methods

            [DllImport("user32.dll")]
            public static extern int GetUpdateRect(IntPtr hwnd, ref RECT rect, bool erase);

            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
            public static extern bool GetWindowRect(IntPtr handle, ref RECT rect);

            [DllImport("user32.dll")]
            public static extern IntPtr BeginPaint(IntPtr hWnd, ref PAINTSTRUCT paintStruct);

            [DllImport("user32.dll")]
            public static extern bool EndPaint(IntPtr hWnd, ref PAINTSTRUCT paintStruct);

            #endregion
        }
        
        #endregion

        #region Methods

        /// <summary>
        /// The fields are not set to null here. OnResize assigns new objects straight after calling
        /// this.
        /// </summary>
        private void DisposeInternal()
        {
            if (internalGraphics != null)
                internalGraphics.Dispose();
            if (internalBitmap != null)
                internalBitmap.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeInternal();
            }

            base.Dispose(disposing);
        }

        protected override void OnResize(EventArgs e)
        {
            // The buffer is rebuilt only when the size changed and both dimensions are nonzero,
            // because a Bitmap cannot be zero-sized. A zero-sized control keeps its old buffer.
            if (internalBitmap == null || (internalBitmap.Width != Width || internalBitmap.Height != Height))
            {
                if (Width != 0 && Height != 0)
                {
                    DisposeInternal();
                    internalBitmap = new Bitmap(Width, Height);
                    internalGraphics = Graphics.FromImage(internalBitmap);
                }
            }

            base.OnResize(e);
        }

        protected override void WndProc(ref Message message)
        {
            switch (message.Msg)
            {
                // WM_ERASEBKGND        
                case 0x0014:
                    // Skipping the erase avoids a flash of background colour. Each paint copies
                    // the whole buffer over the client area anyway.
                    break;

                // WM_PAINT    
                case 0x000F:
                    {
                        // WM_PAINT can arrive before any resize has created the buffer.
                        if (internalGraphics == null)
                            OnResize(EventArgs.Empty);

                        Win32.RECT rc = new Win32.RECT();
                        // GetUpdateRect returns zero when there is no update region. In that case
                        // the message goes to the default handling.
                        if (Win32.GetUpdateRect(message.HWnd, ref rc, false) != 0)
                        {
                            Win32.PAINTSTRUCT paintStruct = new Win32.PAINTSTRUCT();
                            IntPtr hdc = Win32.BeginPaint(message.HWnd, ref paintStruct);

                            using (Graphics graphics = Graphics.FromHdc(hdc))
                            {
                                // GetHdc locks internalGraphics, so it must be released before
                                // OnPaint draws with that same Graphics.
                                IntPtr memHdc = internalGraphics.GetHdc();
                                Message printMessage = Message.Create(Handle,
                                    0x318, // WM_PRINT
                                    memHdc, // wParam = buffer DC
                                    IntPtr.Zero); // lParam = 0  = draw all layers

                                // The native tree view handles WM_PRINT by drawing all layers into
                                // the buffer's DC.
                                DefWndProc(ref printMessage);

                                internalGraphics.ReleaseHdc(memHdc);
                                // Paint handlers get the update rectangle as the clip rectangle,
                                // but the whole buffer is copied below.
                                OnPaint(new PaintEventArgs(internalGraphics,
                                    Rectangle.FromLTRB(rc.left, rc.top, rc.right, rc.bottom)));
                                graphics.DrawImage(internalBitmap, 0, 0);
                            }

                            // EndPaint must pair with BeginPaint so the update region is
                            // validated. Otherwise Windows keeps sending WM_PAINT.
                            Win32.EndPaint(message.HWnd, ref paintStruct);
                        }
                        else
                        {
                            base.WndProc(ref message);
                        }

                        break;
                    }
                default:
                    base.WndProc(ref message);
                    break;
            }
        }

        #endregion

        #region Private Members

        private Bitmap internalBitmap;
        Graphics internalGraphics;
        #endregion
        #region Events

        
        

        /// <summary>
        /// Redeclared with Browsable and EditorBrowsable so the designer and editor list the event.
        /// It forwards to the base event, which the OnPaint call in WndProc raises.
        /// </summary>
        [Browsable(true), EditorBrowsable(EditorBrowsableState.Always)]
        public new event PaintEventHandler Paint
        {
            add { base.Paint += value; }
            remove { base.Paint -= value; }
        }

        #endregion      

    }
}
