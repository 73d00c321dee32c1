using System;
using System.Runtime.InteropServices;

namespace QuariZo.src.Utils
{
    /// <summary>
    /// The console window of the process, hidden by the command-line modes.
    /// </summary>
    internal static class NativeConsole
    {
        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    }
}
