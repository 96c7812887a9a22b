using Gssoft.Gscad.ApplicationServices;

namespace ArcGIS.Common
{
    /// <summary>
    /// Hands the host's document, view, command and database events on to the plug-in. The string
    /// is the document's full path (the key of ArcGISInfoDic), or for a command end the global
    /// command name; a begin-save gives the path the drawing is saved to.
    /// </summary>
    public class DocReactor
    {
        public event DocumentEvent OnDocumentCreated;
        public event DocumentEvent OnDocumentActivated;
        public event DocumentEvent OnDocumentBeginSave;
        public event DocumentEvent OnDocumentDestroyed;
        public event DocumentEvent OnViewChanged;
        public event DocumentEvent OnCommandEnded;
        public event DataBaseEvent OnDBObjectModified;

        public DocReactor()
        {
            DocumentCollection docManager = Application.DocumentManager;
            docManager.DocumentCreated += (sender, e) =>
            {
                AttachDocument(e.Document);
                OnDocumentCreated?.Invoke(e.Document.Name);
            };
            docManager.DocumentActivated += (sender, e) =>
            {
                if (e.Document != null)
                    OnDocumentActivated?.Invoke(e.Document.Name);
            };
            docManager.DocumentDestroyed += (sender, e) => OnDocumentDestroyed?.Invoke(e.FileName);
            // Documents open before the plug-in loads raise no created event.
            foreach (Document doc in docManager)
                AttachDocument(doc);
        }

        private void AttachDocument(Document doc)
        {
            doc.CommandEnded += (sender, e) => OnCommandEnded?.Invoke(e.GlobalCommandName);
            doc.ViewChanged += (sender, e) => OnViewChanged?.Invoke(doc.Name);
            doc.Database.BeginSave += (sender, e) => OnDocumentBeginSave?.Invoke(e.FileName);
            doc.Database.ObjectModified += (sender, e) => OnDBObjectModified?.Invoke(sender, e);
        }
    }
}
