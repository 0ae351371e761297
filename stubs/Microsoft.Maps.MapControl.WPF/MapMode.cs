// Stand-in for the Bing Maps WPF control (not served here): the map modes are kept as values
// only, since the stand-in draws no tiles.
namespace Microsoft.Maps.MapControl.WPF
{
    public abstract class MapMode
    {
    }

    public class RoadMode : MapMode
    {
    }

    public class AerialMode : MapMode
    {
        public AerialMode(bool labels)
        {
            Labels = labels;
        }

        public bool Labels { get; }
    }
}
