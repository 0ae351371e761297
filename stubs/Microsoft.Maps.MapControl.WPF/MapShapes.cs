// Stand-in for the Bing Maps WPF control (not served here): a line and a filled shape drawn
// through the locations they hold, at the points of their map where those fall.
using System.Windows;
using System.Windows.Media;

namespace Microsoft.Maps.MapControl.WPF
{
    public abstract class MapShapeBase : FrameworkElement
    {
        private LocationCollection _locations;

        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; } = 1;

        public LocationCollection Locations
        {
            get { return _locations; }
            // Only a new collection redraws here; adding locations does not, unlike the real
            // control.
            set { _locations = value; InvalidateVisual(); }
        }

        protected abstract bool Cerrada { get; }
        protected abstract Brush Relleno { get; }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Draws only as a direct Map child; inside a MapLayer nothing shows, unlike the real
            // control.
            Map map = Parent as Map;
            if (map == null || _locations == null || _locations.Count < 2)
            {
                return;
            }
            StreamGeometry figura = new StreamGeometry();
            using (StreamGeometryContext contexto = figura.Open())
            {
                contexto.BeginFigure(map.LocationToViewportPoint(_locations[0]), Relleno != null, Cerrada);
                for (int i = 1; i < _locations.Count; i++)
                {
                    contexto.LineTo(map.LocationToViewportPoint(_locations[i]), true, false);
                }
            }
            drawingContext.DrawGeometry(Relleno, Stroke == null ? null : new Pen(Stroke, StrokeThickness), figura);
        }
    }

    public class MapPolyline : MapShapeBase
    {
        protected override bool Cerrada { get { return false; } }
        protected override Brush Relleno { get { return null; } }
    }

    public class MapPolygon : MapShapeBase
    {
        public Brush Fill { get; set; }

        protected override bool Cerrada { get { return true; } }
        protected override Brush Relleno { get { return Fill; } }
    }
}
