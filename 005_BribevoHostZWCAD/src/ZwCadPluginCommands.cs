/*
 * Maps ZWCAD command names onto the static services that ZwCadPluginApplication publishes. Almost
 * every handler has a BRIBEVO_ZW_ name and a BRIBEVO_ name, and a few also take
 * compatibility-sample names. Every handler is one call. Some open a panel or dialog owned by a
 * service. Others call a method that returns text, which the handler writes to the command line
 * through the environment's message service. Handlers read the static properties without null
 * checks, so they depend on Initialize having run first.
 */
using ZwSoft.ZwCAD.Runtime;
using Bribevo.Core;
using Bribevo.Core.PersonalCenter;
using Bribevo.Core.Standards;

namespace Bribevo.Host.ZWCAD
{
    /// <summary>
    /// One ZWCAD command for each name the toolbox sends (BRIBEVO_ZW_*), with the shared name
    /// as a second name; each calls the service that carries the job. BRIBEVO, which the panels
    /// send to return to the main modules, shows the toolbox.
    /// </summary>
    public sealed class ZwCadPluginCommands
    {
        /// <summary>
        /// One handler carries three names. BRIBEVO is the plain name the panels send to go back to
        /// the main modules. ShowToolboxSample further down makes the same call.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_TOOLBOX")]
        [CommandMethod("BRIBEVO_TOOLBOX")]
        [CommandMethod("BRIBEVO")]
        public void ShowToolbox() => ZwCadPluginApplication.PersonalCenter.ShowToolbox();

        /// <summary>
        /// Does the same thing Terminate does on unload, but the command works while the plug-in
        /// stays loaded.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_TOOLBOX_HIDE")]
        [CommandMethod("BRIBEVO_TOOLBOX_HIDE")]
        public void HideToolbox() => ZwCadPluginApplication.PersonalCenter.HideToolbox();

        /// <summary>
        /// Opens the layer panel. The handlers that follow skip the panel and call the layer
        /// service's Commands object directly, so each action can be run straight from the command
        /// line.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_LAYER")]
        [CommandMethod("BRIBEVO_LAYER")]
        public void ShowLayerPanel() => ZwCadPluginApplication.SmartLayer.ShowPanel();

        /// <summary>
        /// Uses the Commands object rather than the panel, so it reaches ZWCAD's own layer manager
        /// without showing the plug-in's layer panel first.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_LAYER_NATIVE")]
        [CommandMethod("BRIBEVO_LAYER_NATIVE")]
        public void OpenNativeLayerManager() => ZwCadPluginApplication.SmartLayer.Commands.OpenNativeManager();

        /// <summary>
        /// Calls the same Commands object as the general-plan layer setup, which lets a drawing be
        /// prepared before any review command runs.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_ENSURE_LAYERS")]
        [CommandMethod("BRIBEVO_ENSURE_LAYERS")]
        public void EnsureGeneralPlanLayers() => ZwCadPluginApplication.SmartLayer.Commands.EnsureGeneralPlanLayers();

        [CommandMethod("BRIBEVO_ZW_LAYER_BUILDING")]
        [CommandMethod("BRIBEVO_LAYER_BUILDING")]
        public void EnsureSingleBuildingLayers() => ZwCadPluginApplication.SmartLayer.Commands.EnsureSingleBuildingLayers();

        /// <summary>
        /// The layer handlers from here to the cleanup command all forward to SmartLayer.Commands
        /// with no arguments. Any prompting or selection happens inside that object.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_LAYER_DRAW")]
        [CommandMethod("BRIBEVO_LAYER_DRAW")]
        public void LayerDrawing() => ZwCadPluginApplication.SmartLayer.Commands.LayerDrawing();

        [CommandMethod("BRIBEVO_ZW_LAYER_OFF")]
        [CommandMethod("BRIBEVO_LAYER_OFF")]
        public void TurnOffSelectedLayer() => ZwCadPluginApplication.SmartLayer.Commands.TurnOffSelectedLayer();

        [CommandMethod("BRIBEVO_ZW_LAYER_ISOLATE")]
        [CommandMethod("BRIBEVO_LAYER_ISOLATE")]
        public void IsolateSelectedLayer() => ZwCadPluginApplication.SmartLayer.Commands.IsolateSelectedLayer();

        [CommandMethod("BRIBEVO_ZW_LAYER_ONALL")]
        [CommandMethod("BRIBEVO_LAYER_ONALL")]
        public void TurnOnAllLayers() => ZwCadPluginApplication.SmartLayer.Commands.TurnOnAllLayers();

        [CommandMethod("BRIBEVO_ZW_LAYER_LOCK")]
        [CommandMethod("BRIBEVO_LAYER_LOCK")]
        public void LockSelectedLayer() => ZwCadPluginApplication.SmartLayer.Commands.LockSelectedLayer();

        [CommandMethod("BRIBEVO_ZW_LAYER_UNLOCK")]
        [CommandMethod("BRIBEVO_LAYER_UNLOCK")]
        public void UnlockSelectedLayer() => ZwCadPluginApplication.SmartLayer.Commands.UnlockSelectedLayer();

        [CommandMethod("BRIBEVO_ZW_LAYER_UNLOCKALL")]
        [CommandMethod("BRIBEVO_LAYER_UNLOCKALL")]
        public void UnlockAllLayers() => ZwCadPluginApplication.SmartLayer.Commands.UnlockAllLayers();

        /// <summary>
        /// The report method returns nothing here, so any output is produced inside the Commands
        /// object and not through the message service.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_LAYER_OUTPUT")]
        [CommandMethod("BRIBEVO_LAYER_OUTPUT")]
        public void OutputLayerReport() => ZwCadPluginApplication.SmartLayer.Commands.OutputLayerReport();

        [CommandMethod("BRIBEVO_ZW_LAYER_CLEAN")]
        [CommandMethod("BRIBEVO_LAYER_CLEAN")]
        public void CleanUnusedLayers() => ZwCadPluginApplication.SmartLayer.Commands.CleanUnusedLayers();

        /// <summary>
        /// Four names lead to the legend panel, so the two compatibility-sample names open the same
        /// panel as the industry legend command.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_INDUSTRY_LEGEND")]
        [CommandMethod("BRIBEVO_INDUSTRY_LEGEND")]
        [CommandMethod("BRIBEVO_ZW_COMPAT_LEGEND_SAMPLE")]
        [CommandMethod("BRIBEVO_COMPAT_LEGEND_SAMPLE")]
        public void ShowLegendPanel() => ZwCadPluginApplication.SmartLegend.ShowPanel();

        /// <summary>
        /// One call both shows the dialog and does the insert; the insert step happens inside the
        /// frame service.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_INSERTFRAME")]
        [CommandMethod("BRIBEVO_INSERTFRAME")]
        public void InsertFrame() => ZwCadPluginApplication.InsertFrame.ShowDialogAndInsert();

        /// <summary>
        /// Shows the older entry view through the personal-center host. The COMPAT_MODULES command
        /// builds that text separately.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_DIALOG")]
        [CommandMethod("BRIBEVO_DIALOG")]
        public void ShowLegacyEntry() => ZwCadPluginApplication.PersonalCenter.ShowLegacyEntry();

        /// <summary>
        /// The login, license and manual commands all go through the shared personal-center host,
        /// the same object that owns the toolbox.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_LOGIN")]
        [CommandMethod("BRIBEVO_LOGIN")]
        public void ShowLoginDialog() => ZwCadPluginApplication.PersonalCenter.ShowLoginDialog();

        [CommandMethod("BRIBEVO_ZW_LICENSE")]
        [CommandMethod("BRIBEVO_LICENSE")]
        public void ShowLicenseDialog() => ZwCadPluginApplication.PersonalCenter.ShowLicenseDialog();

        [CommandMethod("BRIBEVO_ZW_MANUAL")]
        [CommandMethod("BRIBEVO_MANUAL")]
        public void ShowManualDialog() => ZwCadPluginApplication.PersonalCenter.ShowManualDialog();

        /// <summary>
        /// The title-block handlers up to the catalog command call void methods, so each one does
        /// its own output or drawing changes.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_TITLEBLOCK")]
        [CommandMethod("BRIBEVO_TITLEBLOCK")]
        public void ShowTitleBlockPanel() => ZwCadPluginApplication.TitleBlock.ShowPanel();

        [CommandMethod("BRIBEVO_ZW_TITLEBLOCK_RECOGNIZE")]
        [CommandMethod("BRIBEVO_TITLEBLOCK_RECOGNIZE")]
        public void RecognizeFrames() => ZwCadPluginApplication.TitleBlock.RecognizeFrames();

        [CommandMethod("BRIBEVO_ZW_TITLEBLOCK_EXTRACT")]
        [CommandMethod("BRIBEVO_TITLEBLOCK_EXTRACT")]
        public void ExtractTitleBlockData() => ZwCadPluginApplication.TitleBlock.ExtractTitleBlockData();

        [CommandMethod("BRIBEVO_ZW_TITLEBLOCK_FILL")]
        [CommandMethod("BRIBEVO_TITLEBLOCK_FILL")]
        public void FillDrawingNumbers() => ZwCadPluginApplication.TitleBlock.FillDrawingNumbers();

        [CommandMethod("BRIBEVO_ZW_TITLEBLOCK_CATALOG")]
        [CommandMethod("BRIBEVO_TITLEBLOCK_CATALOG")]
        public void OutputDirectoryCatalog() => ZwCadPluginApplication.TitleBlock.OutputDirectoryCatalog();

        /// <summary>
        /// Writes the entry summary string to the command line, a pattern many handlers below
        /// follow: the service builds the text and this class only prints it.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_TITLEBLOCK_STORE_INFO")]
        [CommandMethod("BRIBEVO_TITLEBLOCK_STORE_INFO")]
        public void ShowTitleBlockStoreInfo() => ZwCadPluginApplication.Environment.MessageService.WriteMessage(ZwCadPluginApplication.TitleBlock.BuildEntrySummary());

        /// <summary>
        /// The two compatibility-sample names open the same smart-print panel as the main command.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_SMARTPRINT")]
        [CommandMethod("BRIBEVO_SMARTPRINT")]
        [CommandMethod("BRIBEVO_ZW_COMPAT_SMARTPRINT_SAMPLE")]
        [CommandMethod("BRIBEVO_COMPAT_SMARTPRINT_SAMPLE")]
        public void ShowSmartPrintPanel() => ZwCadPluginApplication.SmartPrint.ShowPanel();

        /// <summary>
        /// The argument is always true from this command. The returned summary text is printed
        /// through the message service.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_SMARTPRINT_SETTINGS")]
        [CommandMethod("BRIBEVO_SMARTPRINT_SETTINGS")]
        public void ShowSmartPrintSettings() => ZwCadPluginApplication.Environment.MessageService.WriteMessage(ZwCadPluginApplication.SmartPrint.BuildSettingsSummary(true));

        /// <summary>
        /// Loads the stored settings and saves them straight back with no edits in between, and
        /// nothing is printed, so the command gives no feedback in the command line.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_SMARTPRINT_SAVE")]
        [CommandMethod("BRIBEVO_SMARTPRINT_SAVE")]
        public void SaveSmartPrintSettings() => ZwCadPluginApplication.SmartPrint.SaveSettings(ZwCadPluginApplication.SmartPrint.LoadSettings());

        /// <summary>
        /// Prints the string the print service returns. The export, plan, execute, single, batch
        /// and naming handlers below follow the same pattern.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_SMARTPRINT_OPENFOLDER")]
        [CommandMethod("BRIBEVO_SMARTPRINT_OPENFOLDER")]
        public void OpenSmartPrintFolder() => ZwCadPluginApplication.Environment.MessageService.WriteMessage(ZwCadPluginApplication.SmartPrint.OpenOutputFolder());

        [CommandMethod("BRIBEVO_ZW_SMARTPRINT_EXPORT")]
        [CommandMethod("BRIBEVO_SMARTPRINT_EXPORT")]
        public void ExportSmartPrintPackage() => ZwCadPluginApplication.Environment.MessageService.WriteMessage(ZwCadPluginApplication.SmartPrint.ExportPackage());

        [CommandMethod("BRIBEVO_ZW_SMARTPRINT_PLAN")]
        [CommandMethod("BRIBEVO_SMARTPRINT_PLAN")]
        public void ExportSmartPrintPlan() => ZwCadPluginApplication.Environment.MessageService.WriteMessage(ZwCadPluginApplication.SmartPrint.ExportPlan());

        [CommandMethod("BRIBEVO_ZW_SMARTPRINT_EXECUTE")]
        [CommandMethod("BRIBEVO_SMARTPRINT_EXECUTE")]
        public void ExecuteSmartPrint() => ZwCadPluginApplication.Environment.MessageService.WriteMessage(ZwCadPluginApplication.SmartPrint.ExecutePrint());

        [CommandMethod("BRIBEVO_ZW_SMARTPRINT_SINGLE")]
        [CommandMethod("BRIBEVO_SMARTPRINT_SINGLE")]
        public void ExportSingleSample() => ZwCadPluginApplication.Environment.MessageService.WriteMessage(ZwCadPluginApplication.SmartPrint.ExportSingleSample());

        [CommandMethod("BRIBEVO_ZW_SMARTPRINT_BATCH")]
        [CommandMethod("BRIBEVO_SMARTPRINT_BATCH")]
        public void ExportBatchSample() => ZwCadPluginApplication.Environment.MessageService.WriteMessage(ZwCadPluginApplication.SmartPrint.ExportBatchSample());

        /// <summary>
        /// Each run calls CycleNamingMode once and prints the string it returns, so repeated runs
        /// step the print service through its naming modes.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_SMARTPRINT_NAMING")]
        [CommandMethod("BRIBEVO_SMARTPRINT_NAMING")]
        public void CycleNamingMode() => ZwCadPluginApplication.Environment.MessageService.WriteMessage(ZwCadPluginApplication.SmartPrint.CycleNamingMode());

        /// <summary>
        /// A title-block command name that routes to the print service, not the title-block
        /// service. The print service was built with the shared title-block service in Initialize.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_TITLEBLOCK_SYNC")]
        [CommandMethod("BRIBEVO_TITLEBLOCK_SYNC")]
        public void SyncTitleBlockStore() => ZwCadPluginApplication.Environment.MessageService.WriteMessage(ZwCadPluginApplication.SmartPrint.SyncTitleBlockStore());

        /// <summary>
        /// The cloud service was built with no environment, so these three handlers depend only on
        /// its own start methods.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_CLOUD")]
        [CommandMethod("BRIBEVO_CLOUD")]
        public void StartCloud() => ZwCadPluginApplication.SmartCloud.StartInteractive();

        [CommandMethod("BRIBEVO_ZW_CLOUD_RECTANGLE")]
        [CommandMethod("BRIBEVO_CLOUD_RECTANGLE")]
        public void StartRectangleCloud() => ZwCadPluginApplication.SmartCloud.StartRectangleCloud();

        [CommandMethod("BRIBEVO_ZW_CLOUD_CIRCLE")]
        [CommandMethod("BRIBEVO_CLOUD_CIRCLE")]
        public void StartCircleCloud() => ZwCadPluginApplication.SmartCloud.StartCircleCloud();

        /// <summary>
        /// Builds a new roadmap service on each run and passes in the shared environment, so no
        /// report state carries over between runs.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_COMPAT_INFO")]
        [CommandMethod("BRIBEVO_COMPAT_INFO")]
        public void ShowCompatibilityRoadmap() => ZwCadPluginApplication.Environment.MessageService.WriteMessage(new CompatibilityRoadmapService().BuildRoadmap(ZwCadPluginApplication.Environment));

        /// <summary>
        /// A new report service on each call. This handler prints its text report, and the export
        /// handler below prints whatever ExportToDesktop returns.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_COMPAT_MATRIX")]
        [CommandMethod("BRIBEVO_COMPAT_MATRIX")]
        public void ShowCompatibilityMatrix() => ZwCadPluginApplication.Environment.MessageService.WriteMessage(new CompatibilityHostSupportReportService().BuildTextReport());

        [CommandMethod("BRIBEVO_ZW_COMPAT_EXPORT")]
        [CommandMethod("BRIBEVO_COMPAT_EXPORT")]
        public void ExportCompatibilityReport() => ZwCadPluginApplication.Environment.MessageService.WriteMessage(new CompatibilityHostSupportReportService().ExportToDesktop());

        /// <summary>
        /// Builds a separate PersonalCenterRuntimeService on the shared environment rather than
        /// using the PersonalCenter host, and prints the legacy-entry text it builds.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_COMPAT_MODULES")]
        [CommandMethod("BRIBEVO_COMPAT_MODULES")]
        public void ShowCompatibilityModules() => ZwCadPluginApplication.Environment.MessageService.WriteMessage(new PersonalCenterRuntimeService(ZwCadPluginApplication.Environment).BuildLegacyEntryText());

        /// <summary>
        /// Makes the same call as ShowToolbox; only the command names differ.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_COMPAT_TOOLBOX_SAMPLE")]
        [CommandMethod("BRIBEVO_COMPAT_TOOLBOX_SAMPLE")]
        public void ShowToolboxSample() => ZwCadPluginApplication.PersonalCenter.ShowToolbox();

        /// <summary>
        /// The industry handlers go through SmartIndustry, which was built holding the relief and
        /// legend services, rather than calling those services directly.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_INDUSTRY")]
        [CommandMethod("BRIBEVO_INDUSTRY")]
        public void ShowIndustryPanel() => ZwCadPluginApplication.SmartIndustry.ShowPanel();

        /// <summary>
        /// Four names, including the two explosion-sample names, lead to the relief entry on the
        /// industry service.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_INDUSTRY_RELIEF")]
        [CommandMethod("BRIBEVO_INDUSTRY_RELIEF")]
        [CommandMethod("BRIBEVO_ZW_COMPAT_EXPLOSION_SAMPLE")]
        [CommandMethod("BRIBEVO_COMPAT_EXPLOSION_SAMPLE")]
        public void ShowExplosionRelief() => ZwCadPluginApplication.SmartIndustry.OpenIndustrialRelief();

        /// <summary>
        /// The hazard-zone, equipment-tag, pipe-number and nozzle commands each open one entry
        /// point on the industry service.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_INDUSTRY_EXPLOSION_ZONE")]
        [CommandMethod("BRIBEVO_INDUSTRY_EXPLOSION_ZONE")]
        public void InsertExplosionHazardZone() => ZwCadPluginApplication.SmartIndustry.OpenExplosionHazardZone();

        [CommandMethod("BRIBEVO_ZW_INDUSTRY_EQUIPMENT_TAG")]
        [CommandMethod("BRIBEVO_INDUSTRY_EQUIPMENT_TAG")]
        public void InsertEquipmentTag() => ZwCadPluginApplication.SmartIndustry.OpenEquipmentTagging();

        [CommandMethod("BRIBEVO_ZW_INDUSTRY_PIPE_TAG")]
        [CommandMethod("BRIBEVO_INDUSTRY_PIPE_TAG")]
        public void InsertPipelineNumber() => ZwCadPluginApplication.SmartIndustry.OpenPipelineNumbering();

        [CommandMethod("BRIBEVO_ZW_INDUSTRY_NOZZLE")]
        [CommandMethod("BRIBEVO_INDUSTRY_NOZZLE")]
        public void InsertNozzleOrientation() => ZwCadPluginApplication.SmartIndustry.OpenNozzleOrientation();

        /// <summary>
        /// The AI-chat panel and the render portal each come from their own core host service, both
        /// built on the shared environment.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_AICHAT")]
        [CommandMethod("BRIBEVO_AICHAT")]
        public void ShowAiChat() => ZwCadPluginApplication.AiChat.ShowPanel();

        [CommandMethod("BRIBEVO_ZW_RENDER")]
        [CommandMethod("BRIBEVO_RENDER")]
        public void OpenRenderPortal() => ZwCadPluginApplication.SmartRender.OpenPortal();

        /// <summary>
        /// The security handlers all use the one Security service, which holds the drawing-lock
        /// bridge started in Initialize.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_SECURITY")]
        [CommandMethod("BRIBEVO_SECURITY")]
        public void ShowSecurityPanel() => ZwCadPluginApplication.Security.ShowMainPanel();

        [CommandMethod("BRIBEVO_ZW_SECURITY_DRAWING_ENCRYPT")]
        [CommandMethod("BRIBEVO_SECURITY_DRAWING_ENCRYPT")]
        public void ShowDrawingEncrypt() => ZwCadPluginApplication.Security.ShowDrawingEncryptDialog();

        [CommandMethod("BRIBEVO_ZW_SECURITY_COMMERCIAL")]
        [CommandMethod("BRIBEVO_SECURITY_COMMERCIAL")]
        public void ShowCommercialSummary() => ZwCadPluginApplication.Security.ShowCommercialSummary();

        [CommandMethod("BRIBEVO_ZW_SECURITY_PROTECT")]
        [CommandMethod("BRIBEVO_SECURITY_PROTECT")]
        public void ShowProtectionSummary() => ZwCadPluginApplication.Security.ShowProtectionSummary();

        /// <summary>
        /// Shows the overview of every standard. The handlers that follow pass one
        /// SmartStandardCategory value each to the same ShowCategory method.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_STANDARD")]
        [CommandMethod("BRIBEVO_STANDARD")]
        public void ShowStandardsOverview() => ZwCadPluginApplication.Standards.ShowOverview();

        /// <summary>
        /// Adding a category means adding a handler like this one that passes the new enum value.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_STANDARD_COMMON")]
        [CommandMethod("BRIBEVO_STANDARD_COMMON")]
        public void ShowStandardsCommon() => ZwCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.Common);

        [CommandMethod("BRIBEVO_ZW_STANDARD_FINE_CHEM")]
        [CommandMethod("BRIBEVO_STANDARD_FINE_CHEM")]
        public void ShowStandardsFineChem() => ZwCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.FineChem);

        [CommandMethod("BRIBEVO_ZW_STANDARD_INDUSTRY_TRADE")]
        [CommandMethod("BRIBEVO_STANDARD_INDUSTRY_TRADE")]
        public void ShowStandardsIndustryTrade() => ZwCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.IndustryTrade);

        [CommandMethod("BRIBEVO_ZW_STANDARD_PETROCHEM")]
        [CommandMethod("BRIBEVO_STANDARD_PETROCHEM")]
        public void ShowStandardsPetrochem() => ZwCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.Petrochem);

        [CommandMethod("BRIBEVO_ZW_STANDARD_PHARMA")]
        [CommandMethod("BRIBEVO_STANDARD_PHARMA")]
        public void ShowStandardsPharma() => ZwCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.Pharma);

        [CommandMethod("BRIBEVO_ZW_STANDARD_COAL_CHEM")]
        [CommandMethod("BRIBEVO_STANDARD_COAL_CHEM")]
        public void ShowStandardsCoalChem() => ZwCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.CoalChem);

        /// <summary>
        /// The rule-library and project-standard status commands also go through the shared
        /// Standards service.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_RULELIB_INIT")]
        [CommandMethod("BRIBEVO_RULELIB_INIT")]
        public void InitializeRuleLibrary() => ZwCadPluginApplication.Standards.InitializeRuleLibrary();

        [CommandMethod("BRIBEVO_ZW_RULELIB_STATUS")]
        [CommandMethod("BRIBEVO_RULELIB_STATUS")]
        public void ShowRuleLibraryStatus() => ZwCadPluginApplication.Standards.ShowRuleLibraryStatus();

        [CommandMethod("BRIBEVO_ZW_PROJECT_STANDARD_STATUS")]
        [CommandMethod("BRIBEVO_PROJECT_STANDARD_STATUS")]
        public void ShowProjectStandardStatus() => ZwCadPluginApplication.Standards.ShowProjectStandardStatus();

        /// <summary>
        /// The stair panel comes from the stair service built on the shared environment.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_STAIR")]
        [CommandMethod("BRIBEVO_STAIR")]
        public void ShowStairPanel() => ZwCadPluginApplication.SmartStair.ShowPanel();

        /// <summary>
        /// Despite the REVIEW name, this opens the general-plan panel. The Run methods below on the
        /// same service start each general-plan step on its own.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_REVIEW")]
        [CommandMethod("BRIBEVO_REVIEW")]
        public void ShowGeneralPlanPanel() => ZwCadPluginApplication.GeneralPlan.ShowPanel();

        /// <summary>
        /// The pre-recognition and layer-check steps call the general-plan service's Run methods,
        /// not SmartLayer.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_DATA_PRE_RECOGNIZE")]
        [CommandMethod("BRIBEVO_DATA_PRE_RECOGNIZE")]
        public void PreRecognizeLayers() => ZwCadPluginApplication.GeneralPlan.RunPreRecognize();

        [CommandMethod("BRIBEVO_ZW_LAYER_CHECK")]
        [CommandMethod("BRIBEVO_LAYER_CHECK")]
        public void ShowLayerDiagnostics() => ZwCadPluginApplication.GeneralPlan.RunLayerCheck();

        [CommandMethod("BRIBEVO_ZW_INDEX")]
        [CommandMethod("BRIBEVO_INDEX")]
        public void ShowEconomicIndicators() => ZwCadPluginApplication.GeneralPlan.RunIndex();

        /// <summary>
        /// Three building-mark commands: marking a building, marking an existing one, and
        /// converting existing ones. Each is a separate Run method on the general-plan service.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_ZT_BUILD_MARK")]
        [CommandMethod("BRIBEVO_ZT_BUILD_MARK")]
        public void MarkBuilding() => ZwCadPluginApplication.GeneralPlan.RunBuildMark();

        [CommandMethod("BRIBEVO_ZW_ZT_BUILD_MARK_EXISTING")]
        [CommandMethod("BRIBEVO_ZT_BUILD_MARK_EXISTING")]
        public void MarkExistingBuilding() => ZwCadPluginApplication.GeneralPlan.RunExistingBuildMark();

        [CommandMethod("BRIBEVO_ZW_ZT_BUILD_MARK_CONVERT")]
        [CommandMethod("BRIBEVO_ZT_BUILD_MARK_CONVERT")]
        public void ConvertExistingBuildings() => ZwCadPluginApplication.GeneralPlan.RunBuildConvert();

        [CommandMethod("BRIBEVO_ZW_ZT_BUILD_MARK_SUMMARY")]
        [CommandMethod("BRIBEVO_ZT_BUILD_MARK_SUMMARY")]
        public void ShowMarkSummary() => ZwCadPluginApplication.GeneralPlan.RunMarkSummary();

        /// <summary>
        /// The text-layer pick and the summaries stay on the general-plan service itself.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_ZT_TEXT_LAYER_PICK")]
        [CommandMethod("BRIBEVO_ZT_TEXT_LAYER_PICK")]
        public void PickTextLayer() => ZwCadPluginApplication.GeneralPlan.RunPickTextLayer();

        [CommandMethod("BRIBEVO_ZW_ZT_BUILD_SUMMARY")]
        [CommandMethod("BRIBEVO_ZT_BUILD_SUMMARY")]
        public void ShowBuildSummary() => ZwCadPluginApplication.GeneralPlan.RunBuildSummary();

        /// <summary>
        /// The export, insert and workflow commands use the general-plan service's Commands object
        /// rather than a Run method.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_ZT_EXPORT_SUMMARY")]
        [CommandMethod("BRIBEVO_ZT_EXPORT_SUMMARY")]
        public void ExportSummaryReport() => ZwCadPluginApplication.GeneralPlan.Commands.ExportSummaryReport();

        [CommandMethod("BRIBEVO_ZW_ZT_INSERT_SUMMARY")]
        [CommandMethod("BRIBEVO_ZT_INSERT_SUMMARY")]
        public void InsertSummaryIntoDrawing() => ZwCadPluginApplication.GeneralPlan.Commands.InsertSummaryIntoDrawing();

        [CommandMethod("BRIBEVO_ZW_ZT_WORKFLOW")]
        [CommandMethod("BRIBEVO_ZT_WORKFLOW")]
        public void RunSummaryWorkflow() => ZwCadPluginApplication.GeneralPlan.Commands.RunSummaryWorkflow();

        /// <summary>
        /// Each review check has its own command: fire distance, setback, spacing.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_FIRE")]
        [CommandMethod("BRIBEVO_FIRE")]
        public void ShowDistanceReview() => ZwCadPluginApplication.GeneralPlan.RunFire();

        [CommandMethod("BRIBEVO_ZW_RETREAT")]
        [CommandMethod("BRIBEVO_RETREAT")]
        public void RunRetreatReview() => ZwCadPluginApplication.GeneralPlan.RunRetreat();

        [CommandMethod("BRIBEVO_ZW_SPACING_CHECK")]
        [CommandMethod("BRIBEVO_SPACING_CHECK")]
        public void RunSpacingCheck() => ZwCadPluginApplication.GeneralPlan.RunSpacingCheck();

        /// <summary>
        /// Calls RunAll on the general-plan service instead of running the individual review
        /// commands above.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_ALL")]
        [CommandMethod("BRIBEVO_ALL")]
        public void RunAllReviews() => ZwCadPluginApplication.GeneralPlan.RunAll();

        /// <summary>
        /// The custom-layer, project-standard and settings commands are the last general-plan entry
        /// points. Project-standard status is read through the Standards service instead.
        /// </summary>
        [CommandMethod("BRIBEVO_ZW_CUSTOM_LAYER")]
        [CommandMethod("BRIBEVO_CUSTOM_LAYER")]
        public void CreateOrSwitchCustomLayer() => ZwCadPluginApplication.GeneralPlan.RunCustomLayer();

        [CommandMethod("BRIBEVO_ZW_PROJECT_STANDARD")]
        [CommandMethod("BRIBEVO_PROJECT_STANDARD")]
        public void ConfigureProjectStandard() => ZwCadPluginApplication.GeneralPlan.RunProjectStandard();

        [CommandMethod("BRIBEVO_ZW_SETTING")]
        [CommandMethod("BRIBEVO_SETTING")]
        public void ShowGeneralPlanSettings() => ZwCadPluginApplication.GeneralPlan.RunSettings();
    }
}
