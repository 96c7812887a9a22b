/*
 * Drags out an axis-aligned rectangle as a closed polyline. Each Sampler call captures the cursor
 * point, and Update rewrites the four vertices from the first corner and that point. Between two
 * drags, a caller calls SetCount to move from the first-corner phase to the opposite-corner phase.
 */
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;

namespace ArcGIS.Common
{
    public class JigHelper
    {
        /// <summary>
        /// A rectangle (a closed four-vertex polyline) dragged between two corners: count 0 asks
        /// for the first corner, SetCount(1) then asks for the opposite one.
        /// </summary>
        public class RectangleJig : EntityJig
        {
            private int m_iCount;
            private Point3d m_ptFirst;
            private Point3d m_ptCurrent;

            /// <summary>
            /// The four vertices exist from the start, so Update only has to move them by index 0
            /// to 3; Closed supplies the edge from vertex 3 back to vertex 0.
            /// </summary>
            public RectangleJig() : base(new Polyline())
            {
                Polyline polyline = (Polyline)base.Entity;
                for (int i = 0; i < 4; i++)
                    polyline.AddVertexAt(i, new Point2d(0, 0), 0, 0, 0);
                polyline.Closed = true;
            }

            public new Entity Entity => base.Entity;

            public void SetCount(int iCount)
            {
                m_iCount = iCount;
            }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                JigPromptPointOptions options = new JigPromptPointOptions(m_iCount == 0 ? "\n" + ArcGISCommand.L("Specify first corner") : "\n" + ArcGISCommand.L("Specify opposite corner"));
                if (m_iCount == 1)
                {
                    options.BasePoint = m_ptFirst;
                    options.UseBasePoint = true;
                }
                PromptPointResult result = prompts.AcquirePoint(options);
                // Any result other than OK, a cancel included, ends the drag.
                if (result.Status != PromptStatus.OK)
                    return SamplerStatus.Cancel;
                m_ptCurrent = result.Value;
                return SamplerStatus.OK;
            }

            protected override bool Update()
            {
                // While the first corner is sought, both corners follow the cursor; once the count
                // is 1, m_ptFirst stays fixed. Example: first corner (0,0) and cursor (3,2) give
                // vertices (0,0), (3,0), (3,2), (0,2), with Z dropped.
                if (m_iCount == 0)
                    m_ptFirst = m_ptCurrent;
                Polyline polyline = (Polyline)base.Entity;
                polyline.SetPointAt(0, new Point2d(m_ptFirst.X, m_ptFirst.Y));
                polyline.SetPointAt(1, new Point2d(m_ptCurrent.X, m_ptFirst.Y));
                polyline.SetPointAt(2, new Point2d(m_ptCurrent.X, m_ptCurrent.Y));
                polyline.SetPointAt(3, new Point2d(m_ptFirst.X, m_ptCurrent.Y));
                return true;
            }
        }
    }
}
