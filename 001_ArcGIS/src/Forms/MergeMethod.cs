/*
 * Lists the four ways a merge can combine with the current selection: start a new one, add to it,
 * remove from it, or select within it.
 */
using ArcGIS.Common;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.GraphicsInterface;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Windows;
using System.Windows;
using System.Xml.Serialization;

namespace ArcGIS.Forms
{
    /// <summary>
    /// 合并时选择方式
    /// </summary>
    enum MergeMethod
    {
        CreateNewSelection = 0,
        AddToCurrentSelection = 1,
        RemoveFromcurrentSelection = 2,
        SelectFromCurrentSelection = 3,
    }
}
