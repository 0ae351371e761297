// Stand-in for the Bing Maps WPF control (not served here): a layer that places each child,
// centred, at the point of its map where the child's location falls.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Maps.MapControl.WPF
{
    public class MapLayer : Panel
    {
        private readonly Dictionary<UIElement, Location> _ubicaciones = new Dictionary<UIElement, Location>();

        /// <summary>
        /// The origin argument is ignored here and every child is centred on its location, which in
        /// the real control happens only for PositionOrigin.Center.
        /// </summary>
        public void AddChild(UIElement element, Location location, PositionOrigin origin)
        {
            _ubicaciones[element] = location;
            Children.Add(element);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement hijo in Children)
            {
                hijo.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }
            return new Size(0, 0);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Map map = Parent as Map;
            foreach (UIElement hijo in Children)
            {
                Location location;
                if (map == null || !_ubicaciones.TryGetValue(hijo, out location))
                {
                    hijo.Arrange(new Rect(hijo.DesiredSize));
                    continue;
                }
                Point punto = map.LocationToViewportPoint(location);
                Size tamano = hijo.DesiredSize;
                hijo.Arrange(new Rect(new Point(punto.X - tamano.Width / 2, punto.Y - tamano.Height / 2), tamano));
            }
            return finalSize;
        }
    }
}
