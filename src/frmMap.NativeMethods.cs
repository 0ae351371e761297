using System.Runtime.InteropServices;

namespace MapView___MeldaZa
{
    public partial class frmMap
    {
        /// <summary>
        /// Moves the mouse pointer to a screen position, in pixels.
        /// </summary>
        internal static class NativeMethods
        {
            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool SetCursorPos(int X, int Y);
        }
    }
}
