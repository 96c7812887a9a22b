/*
 * Supplies a base class that fits the host's DisposableWrapper pattern without owning any native
 * object. Subclasses put their cleanup in OnDestruct, which Dispose(bool) runs once, and only when
 * disposing is true.
 */
using System.Windows.Forms;

namespace CADFramework
{
    #region Base class

    public abstract class BaseDisposableWrapper : Gssoft.Gscad.Runtime.DisposableWrapper
    {
        protected abstract void OnDestruct();

        protected override void DeleteUnmanagedObject()
        {
        }

        public BaseDisposableWrapper()
        {
        }

        ~BaseDisposableWrapper()
        {
            Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            // The disposed flag makes later calls return at once, so OnDestruct never runs twice.
            if (disposed) return;
            if (disposing)
            {
                OnDestruct();
            }
            disposed = true;
            base.Dispose(disposing);
        }

        private bool disposed = false; // To detect redundant calls        
    }

    #endregion
}
