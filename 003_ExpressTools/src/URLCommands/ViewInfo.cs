using Gssoft.Gscad.Geometry;

namespace ExpressTools.URLCommands
{
    /// <summary>
    /// Holds one view state. A null Height means no center or height has been saved yet.
    /// </summary>
    public class ViewInfo
    {
        public string? TabName;
        public ViewType ViewType;
        public int CVport;
        public Point2d PtCenter;
        public double? Height;
    }

    /// <summary>
    /// Where a saved view lies: model space, a model-space viewport of a layout, or paper space.
    /// </summary>
    public enum ViewType
    {
        Modelspace,
        ModelVPort,
        Paperspace
    }
}
