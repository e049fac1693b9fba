// Stand-in for AutoCAD's DocumentCollection: the open drawings, with the active one.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _docs = new List<Document>();
        public Document MdiActiveDocument { get; set; }
        public Document CurrentDocument => MdiActiveDocument;
        public int Count => _docs.Count;
        /// <summary>
        /// Always false in this stub, whereas AutoCAD reports true while code runs in the
        /// application context.
        /// </summary>
        public bool IsApplicationContext => false;
        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        /// <summary>Opens a new drawing, makes it active and raises DocumentCreated (the host calls this).</summary>
        public Document Add(string templateFileName)
        {
            // The template file is never read here; only its file name becomes the drawing's name,
            // unlike AutoCAD, which builds the new drawing from the template.
            var doc = new Document(System.IO.Path.GetFileName(string.IsNullOrEmpty(templateFileName) ? "Drawing" + (_docs.Count + 1) + ".dwg" : templateFileName));
            _docs.Add(doc);
            MdiActiveDocument = doc;
            DatabaseServices.HostApplicationServices.WorkingDatabase = doc.Database;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }

        internal void Close(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            _docs.Remove(doc);
            if (MdiActiveDocument == doc) MdiActiveDocument = _docs.Count > 0 ? _docs[_docs.Count - 1] : null;
            DatabaseServices.HostApplicationServices.WorkingDatabase = MdiActiveDocument?.Database;
        }

        /// <summary>Runs the callback in the command context, here and now, as AutoCAD does between commands.</summary>
        public System.Threading.Tasks.Task ExecuteInCommandContextAsync(Func<object, System.Threading.Tasks.Task> callback, object data)
        {
            var task = callback(data);
            while (task != null && !task.IsCompleted) System.Windows.Forms.Application.DoEvents();
            return task ?? System.Threading.Tasks.Task.CompletedTask;
        }

        public Document GetDocument(DatabaseServices.Database db) => _docs.Find(d => d.Database == db);
        public IEnumerator GetEnumerator() => _docs.ToArray().GetEnumerator();
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}
