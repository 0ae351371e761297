// Stand-in for the Bing Maps WPF control (not served here): a plain background, with no tiles,
// network or key, over which the children are laid on the whole area. Points and locations
// convert through the Web Mercator formulas from Center and ZoomLevel, with 256 x 2^ZoomLevel
// pixels for the whole world, so a change of either moves all that is drawn.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Microsoft.Maps.MapControl.WPF
{
    public class Map : Panel
    {
        private Location _center = new Location();
        private double _zoomLevel = 1;
        // The size given to the last ArrangeOverride: the children are arranged inside it,
        // before ActualWidth and ActualHeight take the new size.
        private Size _tamano;

        public Map()
        {
            Background = Brushes.LightSteelBlue;
            ClipToBounds = true;
            Focusable = true;
        }

        public Location Center
        {
            get { return _center; }
            set { _center = value; Redibujar(); }
        }

        public double ZoomLevel
        {
            get { return _zoomLevel; }
            set { _zoomLevel = value; Redibujar(); }
        }

        public double Heading { get; set; }

        public MapMode Mode { get; set; } = new RoadMode();

        public Location ViewportPointToLocation(Point viewportPoint)
        {
            double mundo = TamanoMundo();
            Point centro = PixelDelMundo(_center, mundo);
            double x = centro.X + viewportPoint.X - _tamano.Width / 2;
            double y = centro.Y + viewportPoint.Y - _tamano.Height / 2;
            double latitud = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / mundo))) * 180 / Math.PI;
            return new Location(latitud, x / mundo * 360 - 180);
        }

        internal Point LocationToViewportPoint(Location location)
        {
            double mundo = TamanoMundo();
            Point centro = PixelDelMundo(_center, mundo);
            Point punto = PixelDelMundo(location, mundo);
            return new Point(punto.X - centro.X + _tamano.Width / 2, punto.Y - centro.Y + _tamano.Height / 2);
        }

        private double TamanoMundo()
        {
            return 256 * Math.Pow(2, _zoomLevel);
        }

        private static Point PixelDelMundo(Location location, double mundo)
        {
            double seno = Math.Sin(location.Latitude * Math.PI / 180);
            double y = 0.5 - Math.Log((1 + seno) / (1 - seno)) / (4 * Math.PI);
            return new Point((location.Longitude + 180) / 360 * mundo, y * mundo);
        }

        private void Redibujar()
        {
            foreach (UIElement hijo in Children)
            {
                hijo.InvalidateArrange();
                hijo.InvalidateVisual();
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement hijo in Children)
            {
                hijo.Measure(availableSize);
            }
            return new Size(0, 0);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _tamano = finalSize;
            foreach (UIElement hijo in Children)
            {
                hijo.Arrange(new Rect(finalSize));
            }
            return finalSize;
        }

        // A click on the map gives it the keyboard focus, so the window's keys reach the window
        // while the user works on the map.
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            Focus();
        }
    }
}
