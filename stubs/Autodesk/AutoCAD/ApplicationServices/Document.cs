// Stand-in for AutoCAD's Document: a drawing with its database and editor. SendStringToExecute queues the string
// for the stand-in host, which runs it as typed input once the current command ends.
using System;
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal Document(string name)
        {
            Name = name;
            Database = new Database(true, false) { Filename = name };
            Editor = new Editor(this);
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public Windows.Window Window { get; } = new Windows.Window();
        public Hashtable UserData { get; } = new Hashtable();
        public DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;
        public bool IsActive => Core.Application.DocumentManager.MdiActiveDocument == this;
        /// <summary>
        /// Fixed false in this stub; AutoCAD reports true for a drawing opened read-only.
        /// </summary>
        public bool IsReadOnly => false;
        public string CommandInProgress { get; internal set; } = "";

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;
        public event EventHandler BeginDocumentClose;

        internal void RaiseCommandWillStart(string name) => CommandWillStart?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));

        /// <summary>
        /// The returned lock does nothing in this stub because its Dispose is empty, unlike
        /// AutoCAD, where it locks the drawing until it is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();
        public DocumentLock LockDocument(DocumentLockMode mode, string globalCommandName, string localCommandName, bool promptIfFails) => new DocumentLock();

        /// <summary>
        /// The activate, wrapUpInactiveDoc and echoCommand flags are ignored in this stub.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
            => StandIn.Host.Queue(command);
    }

    public sealed class DocumentLock : IDisposable { public void Dispose() { } }
    public enum DocumentLockMode { NotLocked = 0, Write = 4, ProtectedAutoWrite = 20, Read = 32, ExclusiveWrite = 64, AutoWrite = 2 }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }
}
