/*
 * Declares the Win32 call that brings the window with the given handle to the foreground.
 */
using System;
using System.Runtime.InteropServices;

namespace ObneTix.Navisworks
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
