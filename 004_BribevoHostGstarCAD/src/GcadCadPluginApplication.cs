/*
 * Builds, in Initialize, one instance of each plug-in service and keeps it in a static property
 * that the command class reads, so every command works on the same objects for the whole session.
 * The order matters where one service takes another: TitleBlock comes before SmartPrint,
 * DrawingLock before Security, and Relief and SmartLegend before SmartIndustry. SmartPrint gets a
 * callback that reopens the toolbox, not the toolbox service itself. Only after every service
 * exists does the drawing-lock monitor start and the toolbox appear, and Terminate only hides the
 * toolbox.
 */
using GrxCAD.Runtime;
using Bribevo.Core.AiChat;
using Bribevo.Core.PersonalCenter;
using Bribevo.Core.Security;
using Bribevo.Core.SmartRender;
using Bribevo.Core.Standards;

namespace Bribevo.Host.GstarCAD
{
    /// <summary>
    /// The plug-in's start: GstarCAD creates this class when it loads the assembly. It builds the
    /// host environment and the services that keep state, once, starts the drawing-lock check
    /// and shows the toolbox.
    /// </summary>
    public sealed class GcadCadPluginApplication : IExtensionApplication
    {
        /// <summary>
        /// Each of these properties holds null until Initialize runs, and the private setters mean
        /// only this class assigns them.
        /// </summary>
        internal static GcadCadHostEnvironment Environment { get; private set; }

        internal static GcadCadToolboxPaletteService Toolbox { get; private set; }

        internal static GcadCadSmartLayerService SmartLayer { get; private set; }

        internal static GcadCadTitleBlockService TitleBlock { get; private set; }

        internal static GcadCadSmartPrintService SmartPrint { get; private set; }

        internal static PersonalCenterHostService PersonalCenter { get; private set; }

        internal static AiChatHostService AiChat { get; private set; }

        internal static SmartRenderHostService SmartRender { get; private set; }

        internal static GcadCadDrawingLockBridge DrawingLock { get; private set; }

        internal static SmartSecurityHostService Security { get; private set; }

        internal static SmartStandardHostService Standards { get; private set; }

        internal static GcadCadSmartGeneralPlanService GeneralPlan { get; private set; }

        internal static GcadCadInsertFrameService InsertFrame { get; private set; }

        internal static GcadCadSmartLegendService SmartLegend { get; private set; }

        internal static GcadCadIndustrialExplosionReliefService Relief { get; private set; }

        internal static GcadCadSmartIndustryService SmartIndustry { get; private set; }

        internal static GcadCadSmartCloudService SmartCloud { get; private set; }

        internal static GcadCadSmartStairService SmartStair { get; private set; }

        internal static GcadCadSmartWindowService SmartWindow { get; private set; }

        internal static GcadCadSmartSingleBuildingService SingleBuilding { get; private set; }

        public void Initialize()
        {
            Environment = new GcadCadHostEnvironment();
            Toolbox = new GcadCadToolboxPaletteService(Environment);
            SmartLayer = new GcadCadSmartLayerService(Environment);
            TitleBlock = new GcadCadTitleBlockService(Environment);
            // The lambda reads the Toolbox property each time it runs, not when SmartPrint is
            // built, so it always reaches the toolbox the property holds at that moment.
            SmartPrint = new GcadCadSmartPrintService(Environment, TitleBlock, () => Toolbox.ShowToolbox());
            PersonalCenter = new PersonalCenterHostService(Environment);
            AiChat = new AiChatHostService(Environment);
            SmartRender = new SmartRenderHostService(Environment);
            DrawingLock = new GcadCadDrawingLockBridge();
            // Security is given the same DrawingLock instance whose monitor is started below, not
            // a copy of its own.
            Security = new SmartSecurityHostService(Environment, DrawingLock);
            Standards = new SmartStandardHostService(Environment);
            GeneralPlan = new GcadCadSmartGeneralPlanService(Environment);
            InsertFrame = new GcadCadInsertFrameService(Environment);
            SmartLegend = new GcadCadSmartLegendService(Environment);
            Relief = new GcadCadIndustrialExplosionReliefService(Environment);
            // SmartIndustry reuses the Relief and SmartLegend instances built just above, so the
            // industry panel and the standalone legend and relief commands share those objects.
            SmartIndustry = new GcadCadSmartIndustryService(Environment, Relief, SmartLegend);
            // SmartCloud is the only service here built without the host environment.
            SmartCloud = new GcadCadSmartCloudService();
            SmartStair = new GcadCadSmartStairService(Environment);
            SmartWindow = new GcadCadSmartWindowService(Environment);
            SingleBuilding = new GcadCadSmartSingleBuildingService(Environment);
            // The monitor starts only once every service, Security included, has been built.
            DrawingLock.EnsureRuntimeMonitor();
            Toolbox.ShowToolbox();
        }

        public void Terminate()
        {
            // The null-conditional call keeps Terminate from throwing if Initialize never assigned
            // Toolbox. The other services are left as they are.
            Toolbox?.HideToolbox();
        }
    }
}
