/*
 * Exposes the AutoCAD host through the shared CAD abstraction: a fixed platform tag, the host
 * version, the active drawing's path and name, and a set of service objects. The services are
 * created once in the constructor and kept for the life of the instance. The drawing path and name
 * are read again on every access, so they follow whichever document is active and are empty
 * strings when there is none.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.AutoCAD
{
    public sealed class AutoCadHostEnvironment : ICadHostEnvironment
    {
        /// <summary>
        /// All six services are created eagerly, and their setters are private so they cannot be
        /// replaced from outside.
        /// </summary>
        public AutoCadHostEnvironment()
        {
            CommandExecutor = new AutoCadCommandExecutor();
            MessageService = new AutoCadMessageService();
            LayerService = new AutoCadLayerService();
            SelectionService = new AutoCadSelectionService();
            DraftingService = new AutoCadDraftingService();
            InputService = new AutoCadInputService();
        }

        public HostCadPlatform Platform
        {
            get { return HostCadPlatform.AutoCAD; }
        }

        public string HostVersion
        {
            // Gives "Unknown" when AutoCAD reports no version.
            get { return Application.Version == null ? "Unknown" : Application.Version.ToString(); }
        }

        public string CurrentDrawingPath
        {
            get { return Application.DocumentManager.MdiActiveDocument?.Database?.Filename ?? string.Empty; }
        }

        public string CurrentDrawingName
        {
            get { return Application.DocumentManager.MdiActiveDocument?.Name ?? string.Empty; }
        }

        public ICadCommandExecutor CommandExecutor { get; private set; }

        public ICadMessageService MessageService { get; private set; }

        public ICadLayerService LayerService { get; private set; }

        public ICadSelectionService SelectionService { get; private set; }

        public ICadDraftingService DraftingService { get; private set; }

        public ICadInputService InputService { get; private set; }
    }
}
