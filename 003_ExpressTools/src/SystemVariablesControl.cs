using Gssoft.Gscad.ApplicationServices;
using Core = Gssoft.Gscad.ApplicationServices.Core;

namespace ExpressTools
{
    /// <summary>
    /// Creating an instance sets HIGHLIGHT and PICKSTYLE; the old values come back on Dispose, or,
    /// if it is never disposed, when the garbage collector finalizes it.
    /// </summary>
    public class SystemVariablesControl : IDisposable
    {
        private object HighLight { get; set; }

        private object PickStyle { get; set; }

        public SystemVariablesControl()
        {
            HighLight = Core.Application.GetSystemVariable("HIGHLIGHT");
            PickStyle = Core.Application.GetSystemVariable("PICKSTYLE");

            Core.Application.SetSystemVariable("HIGHLIGHT", 1);
            Core.Application.SetSystemVariable("PICKSTYLE", 0);
        }

        ~SystemVariablesControl()
        {
            Core.Application.SetSystemVariable("HIGHLIGHT", HighLight);
            Core.Application.SetSystemVariable("PICKSTYLE", PickStyle);
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Core.Application.SetSystemVariable("HIGHLIGHT", HighLight);
            Core.Application.SetSystemVariable("PICKSTYLE", PickStyle);
        }
    }
}
