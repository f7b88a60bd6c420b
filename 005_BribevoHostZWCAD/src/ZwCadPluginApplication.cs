/*
 * Wires the ZWCAD plug-in together: when ZWCAD loads the assembly, Initialize builds one host
 * environment and hands it to every service that needs it except the cloud and drawing-lock
 * objects, then publishes each service through a static property. Command handlers read those
 * properties, so they all share one instance of each service for the session. Some services
 * receive other services, which fixes the order in which they must be built. Initialize then
 * starts the lock monitor and shows the toolbox, and Terminate hides the toolbox.
 */
using Bribevo.Core.AiChat;
using Bribevo.Core.PersonalCenter;
using Bribevo.Core.Security;
using Bribevo.Core.SmartRender;
using Bribevo.Core.Standards;
using ZwSoft.ZwCAD.Runtime;

namespace Bribevo.Host.ZWCAD
{
    /// <summary>
    /// The plug-in's start: ZWCAD creates this class when it loads the assembly. It builds the
    /// host environment and the services that keep state, once, starts the drawing-lock check
    /// and shows the toolbox (Core's
    /// toolbox window; ZWCAD has no palette of its own here).
    /// </summary>
    public sealed class ZwCadPluginApplication : IExtensionApplication
    {
        /// <summary>
        /// Shared by all the services built in Initialize that take an environment; the command
        /// class also writes its text results through this object's message service.
        /// </summary>
        internal static ZwCadHostEnvironment Environment { get; private set; }

        internal static PersonalCenterHostService PersonalCenter { get; private set; }

        internal static AiChatHostService AiChat { get; private set; }

        internal static SmartRenderHostService SmartRender { get; private set; }

        /// <summary>
        /// Made before Security because Security takes it in its constructor; its runtime monitor
        /// is started at the end of Initialize.
        /// </summary>
        internal static ZwCadDrawingLockBridge DrawingLock { get; private set; }

        internal static SmartSecurityHostService Security { get; private set; }

        internal static SmartStandardHostService Standards { get; private set; }

        internal static ZwCadSmartGeneralPlanService GeneralPlan { get; private set; }

        internal static ZwCadSmartStairService SmartStair { get; private set; }

        internal static ZwCadSmartLayerService SmartLayer { get; private set; }

        internal static ZwCadTitleBlockService TitleBlock { get; private set; }

        internal static ZwCadSmartPrintService SmartPrint { get; private set; }

        internal static ZwCadInsertFrameService InsertFrame { get; private set; }

        internal static ZwCadSmartLegendService SmartLegend { get; private set; }

        internal static ZwCadIndustrialExplosionReliefService Relief { get; private set; }

        internal static ZwCadSmartIndustryService SmartIndustry { get; private set; }

        internal static ZwCadSmartCloudService SmartCloud { get; private set; }

        /// <summary>
        /// Every property stays null until this runs, so any command issued before it would fail
        /// when it reads a property.
        /// </summary>
        public void Initialize()
        {
            Environment = new ZwCadHostEnvironment();
            PersonalCenter = new PersonalCenterHostService(Environment);
            AiChat = new AiChatHostService(Environment);
            SmartRender = new SmartRenderHostService(Environment);
            DrawingLock = new ZwCadDrawingLockBridge();
            Security = new SmartSecurityHostService(Environment, DrawingLock);
            Standards = new SmartStandardHostService(Environment);
            GeneralPlan = new ZwCadSmartGeneralPlanService(Environment);
            SmartStair = new ZwCadSmartStairService(Environment);
            SmartLayer = new ZwCadSmartLayerService(Environment);
            TitleBlock = new ZwCadTitleBlockService(Environment);
            // The lambda reads the PersonalCenter property each time it runs rather than capturing
            // an instance, so it works as long as PersonalCenter is set when the print service
            // calls it. TitleBlock must already exist here.
            SmartPrint = new ZwCadSmartPrintService(Environment, TitleBlock, () => PersonalCenter.ShowToolbox());
            InsertFrame = new ZwCadInsertFrameService(Environment);
            SmartLegend = new ZwCadSmartLegendService(Environment);
            Relief = new ZwCadIndustrialExplosionReliefService(Environment);
            // Relief and SmartLegend are built just above because this constructor takes both;
            // reordering them would pass nulls.
            SmartIndustry = new ZwCadSmartIndustryService(Environment, Relief, SmartLegend);
            SmartCloud = new ZwCadSmartCloudService();
            // Runs only after Security holds the bridge, so the monitor starts with every service
            // already in place.
            DrawingLock.EnsureRuntimeMonitor();
            PersonalCenter.ShowToolbox();
        }

        /// <summary>
        /// The null-conditional call covers an Initialize that never ran or threw before
        /// PersonalCenter was set.
        /// </summary>
        public void Terminate()
        {
            PersonalCenter?.HideToolbox();
        }
    }
}
