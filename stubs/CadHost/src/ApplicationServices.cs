// Stand-in for the CAD host's application services: the application, its one open document and
// the document lock.
using System;
using System.IO;

#if AUTOCAD
namespace Autodesk.AutoCAD.ApplicationServices
#elif GSTARCAD
namespace GrxCAD.ApplicationServices
#elif ZWCAD
namespace ZwSoft.ZwCAD.ApplicationServices
#endif
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static Version Version => typeof(Application).Assembly.GetName().Version;

        private static readonly System.Collections.Generic.Dictionary<string, object> SettableVariables =
            new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["BACKGROUNDPLOT"] = (short)2 };

        /// <summary>
        /// The few system variables the stand-in keeps; any other name is refused.
        /// </summary>
        public static object GetSystemVariable(string name)
        {
            if (SettableVariables.TryGetValue(name ?? string.Empty, out var value))
            {
                return value;
            }

            var document = DocumentManager.MdiActiveDocument;
            var session = CadHost.CadHostSession.Current;
            var path = document?.Database.Filename ?? string.Empty;
            switch ((name ?? string.Empty).ToUpperInvariant())
            {
                case "CMDNAMES":
                    return session?.ActiveCommand ?? string.Empty;
                case "CMDACTIVE":
                    return string.IsNullOrEmpty(session?.ActiveCommand) ? (short)0 : (short)1;
                case "FILEDIA":
                case "CMDDIA":
                    return (short)1;
                case "DWGNAME":
                    return path.Length == 0 ? document?.Name ?? string.Empty : Path.GetFileName(path);
                case "DWGPREFIX":
                    return path.Length == 0 ? string.Empty : Path.GetDirectoryName(path) + Path.DirectorySeparatorChar;
                default:
                    throw new HostException(ErrorStatus.InvalidInput, name);
            }
        }

        public static void SetSystemVariable(string name, object value)
        {
            if (!SettableVariables.ContainsKey(name ?? string.Empty))
            {
                throw new HostException(ErrorStatus.InvalidInput, name);
            }

            SettableVariables[name] = Convert.ToInt16(value);
        }
    }

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName)
        {
            GlobalCommandName = globalCommandName;
        }

        public string GlobalCommandName { get; }
    }

    public class UnknownCommandEventArgs : EventArgs
    {
        public UnknownCommandEventArgs(string globalCommandName)
        {
            GlobalCommandName = globalCommandName;
        }

        public string GlobalCommandName { get; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public delegate void UnknownCommandEventHandler(object sender, UnknownCommandEventArgs e);

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    /// <summary>
    /// The stand-in keeps one open document at a time.
    /// </summary>
    public sealed class DocumentCollection
    {
        public event DocumentCollectionEventHandler DocumentCreated;

        public Document MdiActiveDocument { get; internal set; }

        public int Count => MdiActiveDocument == null ? 0 : 1;

        internal void Open(Document document)
        {
            MdiActiveDocument = document;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
        }

        /// <summary>
        /// A new run of the program starts with no document and no handlers.
        /// </summary>
        internal void Reset()
        {
            DocumentCreated = null;
            MdiActiveDocument = null;
        }
    }

    /// <summary>
    /// Locking is a no-op: the stand-in runs everything on one thread.
    /// </summary>
    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class Document
    {
        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
        }

        public event CommandEventHandler CommandWillStart;

        public event CommandEventHandler CommandEnded;

        public event CommandEventHandler CommandCancelled;

        public event CommandEventHandler CommandFailed;

        public event UnknownCommandEventHandler UnknownCommand;

        public Database Database { get; }

        public Editor Editor { get; }

        /// <summary>
        /// The drawing's full path once it has one, else its title.
        /// </summary>
        public string Name { get; internal set; }

        public DocumentLock LockDocument()
        {
            return new DocumentLock();
        }

        /// <summary>
        /// Queues the text as command-line input, run once the current command ends.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            CadHost.CadHostSession.Current?.Send(command);
        }

        internal void RaiseCommandWillStart(string name) => CommandWillStart?.Invoke(this, new CommandEventArgs(name));

        internal void RaiseCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));

        internal void RaiseCommandCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));

        internal void RaiseCommandFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));

        internal void RaiseUnknownCommand(string name) => UnknownCommand?.Invoke(this, new UnknownCommandEventArgs(name));

        internal void Renamed()
        {
            Name = string.IsNullOrEmpty(Database.Filename) ? Name : Path.GetFullPath(Database.Filename);
        }
    }
}

#if AUTOCAD
namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>
    /// The same application, reached through the Core namespace.
    /// </summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;

        public static Version Version => Autodesk.AutoCAD.ApplicationServices.Application.Version;
    }
}
#endif
