/*
 * Shared constants: the default text box back color, white.
 */
using System.Drawing;

namespace Daldevel.TcpSpy.Business
{
    public static class Consts
    {
        public static readonly Color DEFAULT_TEXT_BOX_BACKCOLOR = Color.White;
    }
}
