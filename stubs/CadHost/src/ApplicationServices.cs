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
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }

        public int Count => MdiActiveDocument == null ? 0 : 1;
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
