// Stand-in for the host's native drawing bridge (RxManaged.RxUtils): redraw of one entity, the
// transient raster images drawn over the drawing, the project-area rectangle and the location
// markers. Nothing is shown; the bridge keeps what it is given so that a run can see it.
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;

namespace RxManaged
{
    /// <summary>A transient raster image as last drawn.</summary>
    public sealed record TransientImage(string ImagePath, Point3d InsertLowerLeft, double Width, double Height, int Alpha, int ViewportNumber);

    /// <summary>A transient location marker: the address it is labelled with and the point it marks.</summary>
    public sealed record TransientMarker(string Address, Point3d Location);

    public static class RxUtils
    {
        // A map layer's images are drawn when their downloads end, on whichever thread that is.
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, TransientImage> s_dicImages = new System.Collections.Concurrent.ConcurrentDictionary<string, TransientImage>();

        /// <summary>The transient images drawn and not erased, by their GUID.</summary>
        public static IReadOnlyDictionary<string, TransientImage> TransientImages => s_dicImages;

        /// <summary>The corners of the project-area rectangle last drawn, or null.</summary>
        public static (Point3d LowerLeft, Point3d UpperRight)? ProjectArea { get; private set; }

        /// <summary>Mode 3 highlights the entity, mode 4 takes the highlight off.</summary>
        public static void RedrawEntity(ObjectId id, int mode)
        {
            Entity entity = (Entity)id.Database.Lookup(id.Handle.Value);
            if (mode == 3)
            {
                entity.Highlight();
            }
            else if (mode == 4)
            {
                entity.Unhighlight();
            }
        }

        /// <summary>Draws the image with this GUID (firstDraw) or replaces it.</summary>
        public static void GsDrawTransientImage(string guid, string imagePath, Point3d insertLowerLeft, double width, double height, int alpha, int viewportNumber, bool firstDraw)
        {
            s_dicImages[guid] = new TransientImage(imagePath, insertLowerLeft, width, height, alpha, viewportNumber);
        }

        public static void GsEraseTransientImage(string guid) => s_dicImages.TryRemove(guid, out _);

        static readonly Dictionary<string, TransientMarker> s_dicMarkers = new Dictionary<string, TransientMarker>();

        /// <summary>The location markers drawn and not erased, by their GUID.</summary>
        public static IReadOnlyDictionary<string, TransientMarker> LocationMarkers => s_dicMarkers;

        public static void GsDrawLocationMarker(string guid, string address, Point3d location) => s_dicMarkers[guid] = new TransientMarker(address, location);

        public static void GsEraseLocationMarker(string guid) => s_dicMarkers.Remove(guid);

        public static void GsDrawProjectArea(Point3d lowerLeft, Point3d upperRight) => ProjectArea = (lowerLeft, upperRight);
    }
}
