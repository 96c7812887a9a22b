/*
 * Adds a Copy extension for lists that returns a new list holding the same item references as the
 * source. Adding to or removing from the copy leaves the source list unchanged, but the items
 * themselves are shared.
 */
using Gssoft.Gscad.BoundaryRepresentation;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.GraphicsInterface;
using Gssoft.Gscad.Runtime;
using System;
using System.Collections.Generic;
using static System.String;
using Exception = System.Exception;

namespace ExpressTools
{
    public static class Ext
    {
        public static List<T> Copy<T>(this List<T> lst) where T : class,new()
        {
            List<T> lstCopied = new List<T>();
            try
            {
                lst.ForEach(item => lstCopied.Add(item));
            }
            catch (Exception e)
            {
            }

            return lstCopied;
        }
    }
}
