/*
 * Declares Windows shell and WinINet functions for platform invoke, together with the flags and
 * structure that the shell's file-info call fills in; callers invoke the declarations directly.
 */
using System;
using System.Runtime.InteropServices;

namespace Daldevel.Utils
{
    /// <summary>
    /// Windows API declarations used by the helpers. Off Windows, stubs/ gives each library a
    /// stand-in of the same name.
    /// </summary>
    public static class WinAPI
    {
        [Flags]
        public enum SHGFI : uint
        {
            /// <summary>
            /// The flags combine with bitwise OR; large is zero, so it applies whenever the small
            /// bit is not set.
            /// </summary>
            SHGFI_LARGEICON = 0x000,
            SHGFI_SMALLICON = 0x001,
            SHGFI_OPENICON = 0x002,
            SHGFI_ICON = 0x100
        }

        /// <summary>
        /// Sequential layout keeps the native field order, and the fixed sizes of 260 and 80 set
        /// how many characters marshal back into each string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern uint ExtractIconEx(string lpszFile, int nIconIndex, IntPtr[] phiconLarge, IntPtr[] phiconSmall, uint nIcons);

        [DllImport("wininet.dll")]
        public static extern bool InternetGetConnectedState(out int lpdwFlags, int dwReserved);

        /// <summary>
        /// cbFileInfo takes the size of the structure, e.g. Marshal.SizeOf(typeof(SHFILEINFO)).
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, out SHFILEINFO psfi, uint cbFileInfo, SHGFI uFlags);
    }
}
