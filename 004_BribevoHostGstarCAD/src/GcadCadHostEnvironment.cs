/*
 * Collects the GstarCAD implementations of the host service interfaces and reports the platform,
 * the host version and the active drawing. Each service is created once in the constructor and
 * kept for the life of the environment. The drawing path and name are read from the active
 * document on every access.
 */
using GrxCAD.ApplicationServices;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.GstarCAD
{
    public sealed class GcadCadHostEnvironment : ICadHostEnvironment
    {
        public GcadCadHostEnvironment()
        {
            CommandExecutor = new GcadCadCommandExecutor();
            MessageService = new GcadCadMessageService();
            LayerService = new GcadCadLayerService();
            SelectionService = new GcadCadSelectionService();
            DraftingService = new GcadCadDraftingService();
            InputService = new GcadCadInputService();
        }

        public HostCadPlatform Platform => HostCadPlatform.GstarCad;

        /// <summary>
        /// A null version is reported as "Unknown".
        /// </summary>
        public string HostVersion => Application.Version == null ? "Unknown" : Application.Version.ToString();

        public string CurrentDrawingPath
        {
            get
            {
                var document = Application.DocumentManager.MdiActiveDocument;
                // No document, no database or a null filename all give an empty string rather than
                // null.
                return document?.Database?.Filename ?? string.Empty;
            }
        }

        public string CurrentDrawingName
        {
            get
            {
                var document = Application.DocumentManager.MdiActiveDocument;
                return document?.Name ?? string.Empty;
            }
        }

        public ICadCommandExecutor CommandExecutor { get; }

        public ICadMessageService MessageService { get; }

        public ICadLayerService LayerService { get; }

        public ICadSelectionService SelectionService { get; }

        public ICadDraftingService DraftingService { get; }

        public ICadInputService InputService { get; }
    }
}
