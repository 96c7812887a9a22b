/*
 * Declares a callback type for document events that takes one string.
 */
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Runtime;

namespace ArcGIS.Common
{
    public delegate void DocumentEvent(string szParameter);
}
