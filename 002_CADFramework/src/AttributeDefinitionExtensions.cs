using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;

namespace CADFramework
{
    /// <summary>
    /// 属性定义扩展
    /// </summary>
    public static class AttributeDefinitionExtensions
    {
        /// <summary>
        /// 包容盒
        /// </summary>
        /// <param name="attri"></param>
        /// <returns></returns>
        public static Extents3d GetGeExtents(this AttributeDefinition attri)
        {
            // GeometricExtents can throw for objects that have no extents.
            return attri.GeometricExtents;
        }
    }
}
