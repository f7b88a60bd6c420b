/*
 * AutoCAD calls Initialize when it loads the assembly and Terminate when it shuts down. In
 * between, the static properties give the rest of the assembly one shared instance of each host
 * service. Each property is set only in Initialize and is null before it runs. The creation order
 * follows constructor arguments: the environment comes first, and any service that takes another
 * service is built after that service.
 */
using Autodesk.AutoCAD.Runtime;
using Bribevo.Core.AiChat;
using Bribevo.Core.PersonalCenter;
using Bribevo.Core.Security;
using Bribevo.Core.SmartRender;
using Bribevo.Core.Standards;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// The plug-in's start: AutoCAD creates this class when it loads the assembly. It builds the
    /// host environment and the services that keep state, once, starts the drawing-lock check
    /// and shows the toolbox.
    /// </summary>
    public sealed class AutoCadPluginApplication : IExtensionApplication
    {
        internal static AutoCadHostEnvironment Environment { get; private set; }

        internal static AutoCadToolboxPaletteService Toolbox { get; private set; }

        internal static AutoCadSmartLayerService SmartLayer { get; private set; }

        internal static AutoCadTitleBlockService TitleBlock { get; private set; }

        internal static AutoCadSmartPrintService SmartPrint { get; private set; }

        internal static PersonalCenterHostService PersonalCenter { get; private set; }

        internal static AiChatHostService AiChat { get; private set; }

        internal static SmartRenderHostService SmartRender { get; private set; }

        internal static AutoCadDrawingLockBridge DrawingLock { get; private set; }

        internal static SmartSecurityHostService Security { get; private set; }

        internal static SmartStandardHostService Standards { get; private set; }

        internal static AutoCadSmartGeneralPlanService GeneralPlan { get; private set; }

        internal static AutoCadInsertFrameService InsertFrame { get; private set; }

        internal static AutoCadSmartLegendService SmartLegend { get; private set; }

        internal static AutoCadIndustrialExplosionReliefService Relief { get; private set; }

        internal static AutoCadSmartIndustryService SmartIndustry { get; private set; }

        internal static AutoCadSmartCloudService SmartCloud { get; private set; }

        internal static AutoCadSmartStairService SmartStair { get; private set; }

        internal static AutoCadSmartWindowService SmartWindow { get; private set; }

        internal static AutoCadSmartSingleBuildingService SingleBuilding { get; private set; }

        internal static AutoCadSmartColorPlanModelService ColorPlan { get; private set; }

        public void Initialize()
        {
            Environment = new AutoCadHostEnvironment();
            Toolbox = new AutoCadToolboxPaletteService(Environment);
            SmartLayer = new AutoCadSmartLayerService(Environment);
            TitleBlock = new AutoCadTitleBlockService(Environment);
            // The callback reads Toolbox when it runs rather than capturing an instance here, so
            // it sees whatever Toolbox holds at that time.
            SmartPrint = new AutoCadSmartPrintService(Environment, TitleBlock, () => Toolbox.ShowToolbox());
            PersonalCenter = new PersonalCenterHostService(Environment);
            AiChat = new AiChatHostService(Environment);
            SmartRender = new SmartRenderHostService(Environment);
            DrawingLock = new AutoCadDrawingLockBridge();
            // DrawingLock must already exist at this point, because the security service takes it
            // as an argument.
            Security = new SmartSecurityHostService(Environment, DrawingLock);
            Standards = new SmartStandardHostService(Environment);
            GeneralPlan = new AutoCadSmartGeneralPlanService(Environment);
            InsertFrame = new AutoCadInsertFrameService(Environment);
            SmartLegend = new AutoCadSmartLegendService(Environment);
            Relief = new AutoCadIndustrialExplosionReliefService(Environment);
            // Relief and SmartLegend are built before this line because the industry service takes
            // both.
            SmartIndustry = new AutoCadSmartIndustryService(Environment, Relief, SmartLegend);
            // Unlike the other services, the cloud service is built without the environment.
            SmartCloud = new AutoCadSmartCloudService();
            SmartStair = new AutoCadSmartStairService(Environment);
            SmartWindow = new AutoCadSmartWindowService(Environment);
            SingleBuilding = new AutoCadSmartSingleBuildingService(Environment);
            ColorPlan = new AutoCadSmartColorPlanModelService(Environment);
            // The monitor starts only after every service has been built.
            DrawingLock.EnsureRuntimeMonitor();
            Toolbox.ShowToolbox();
        }

        public void Terminate()
        {
            // The null-conditional call lets Terminate run even if Initialize never reached the
            // toolbox. Only the toolbox is hidden here; the other services are left as they are.
            Toolbox?.HideToolbox();
        }
    }
}
