using System.Runtime.InteropServices;

namespace MapView___MeldaZa
{
    public partial class frmMap
    {
        /// <summary>
        /// Moves the mouse pointer to the map's centre, 10 units to the left, converted to screen
        /// pixels so it lands there wherever the window stands.
        /// </summary>
        private void MoverCursorAlCentroDelMapa()
        {
            System.Windows.Point centro = myMap.PointToScreen(new System.Windows.Point(myMap.ActualWidth / 2 - 10, myMap.ActualHeight / 2));
            NativeMethods.SetCursorPos(System.Convert.ToInt32(centro.X), System.Convert.ToInt32(centro.Y));
        }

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
