using System;
using System.Runtime.InteropServices;

namespace QualeTec
{
    /// <summary>
    /// The window messages a second start of QualeTec posts to the running one.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Asks the running instance to show its window.
        /// </summary>
        public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOWME");

        /// <summary>
        /// Asks the running instance to quit.
        /// </summary>
        public static readonly int WM_PLSKILLMENOW = RegisterWindowMessage("WM_PLSKILLMENOW");

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        /// <summary>
        /// Every process that registers the same name gets the same message number.
        /// </summary>
        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);
    }
}
