/*
 * Registers the plugin's AutoCAD commands. Each one is a one-line method that forwards to a
 * service held on AutoCadPluginApplication, so the command name typed by the user or sent by a
 * panel decides which service method runs. When the service call returns text, the method passes
 * it to Environment.MessageService.WriteMessage for display; otherwise output is left to the
 * service. A method with two CommandMethod attributes answers to both names, and some separate
 * names make the same call. The class keeps no fields, so every command reads the shared services
 * afresh and needs AutoCadPluginApplication to have created them before it runs.
 */
using Autodesk.AutoCAD.Runtime;
using Bribevo.Core;
using Bribevo.Core.PersonalCenter;
using Bribevo.Core.Standards;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// One AutoCAD command for each name the toolbox sends; each calls the service that carries
    /// the job. BRIBEVO, which the panels send to return to the main modules, shows the toolbox.
    /// </summary>
    public sealed class AutoCadPluginCommands
    {
        /// <summary>
        /// BRIBEVO_TOOLBOX and BRIBEVO both run this body; AutoCAD registers each attribute as a
        /// separate command name pointing at the same method.
        /// </summary>
        [CommandMethod("BRIBEVO_TOOLBOX")]
        [CommandMethod("BRIBEVO")]
        public void ShowToolbox() => AutoCadPluginApplication.Toolbox.ShowToolbox();

        /// <summary>
        /// Counterpart of ShowToolbox; both go through the same Toolbox property on
        /// AutoCadPluginApplication.
        /// </summary>
        [CommandMethod("BRIBEVO_TOOLBOX_HIDE")]
        public void HideToolbox() => AutoCadPluginApplication.Toolbox.HideToolbox();

        /// <summary>
        /// Only the panel is opened directly on SmartLayer. Every other layer command below goes
        /// through SmartLayer.Commands, so a new layer action belongs there and also needs its own
        /// CommandMethod here to be reachable by name.
        /// </summary>
        [CommandMethod("BRIBEVO_LAYER")]
        public void ShowLayerPanel() => AutoCadPluginApplication.SmartLayer.ShowPanel();

        [CommandMethod("BRIBEVO_LAYER_NATIVE")]
        public void OpenNativeLayerManager() => AutoCadPluginApplication.SmartLayer.Commands.OpenNativeManager();

        /// <summary>
        /// ENSURE_LAYERS and LAYER_BUILDING call two different Commands methods: one for the
        /// general-plan layer set and one for the single-building set.
        /// </summary>
        [CommandMethod("BRIBEVO_ENSURE_LAYERS")]
        public void EnsureGeneralPlanLayers() => AutoCadPluginApplication.SmartLayer.Commands.EnsureGeneralPlanLayers();

        [CommandMethod("BRIBEVO_LAYER_BUILDING")]
        public void EnsureSingleBuildingLayers() => AutoCadPluginApplication.SmartLayer.Commands.EnsureSingleBuildingLayers();

        [CommandMethod("BRIBEVO_LAYER_DRAW")]
        public void LayerDrawing() => AutoCadPluginApplication.SmartLayer.Commands.LayerDrawing();

        /// <summary>
        /// OFF, ISOLATE, LOCK and UNLOCK act on a selected layer; how that layer is picked is up to
        /// SmartLayer.Commands.
        /// </summary>
        [CommandMethod("BRIBEVO_LAYER_OFF")]
        public void TurnOffSelectedLayer() => AutoCadPluginApplication.SmartLayer.Commands.TurnOffSelectedLayer();

        [CommandMethod("BRIBEVO_LAYER_ISOLATE")]
        public void IsolateSelectedLayer() => AutoCadPluginApplication.SmartLayer.Commands.IsolateSelectedLayer();

        /// <summary>
        /// ONALL and UNLOCKALL are the all-layer counterparts of OFF and LOCK.
        /// </summary>
        [CommandMethod("BRIBEVO_LAYER_ONALL")]
        public void TurnOnAllLayers() => AutoCadPluginApplication.SmartLayer.Commands.TurnOnAllLayers();

        [CommandMethod("BRIBEVO_LAYER_LOCK")]
        public void LockSelectedLayer() => AutoCadPluginApplication.SmartLayer.Commands.LockSelectedLayer();

        [CommandMethod("BRIBEVO_LAYER_UNLOCK")]
        public void UnlockSelectedLayer() => AutoCadPluginApplication.SmartLayer.Commands.UnlockSelectedLayer();

        [CommandMethod("BRIBEVO_LAYER_UNLOCKALL")]
        public void UnlockAllLayers() => AutoCadPluginApplication.SmartLayer.Commands.UnlockAllLayers();

        /// <summary>
        /// Produces the layer report through SmartLayer.Commands; nothing is returned to this class
        /// for printing.
        /// </summary>
        [CommandMethod("BRIBEVO_LAYER_OUTPUT")]
        public void OutputLayerReport() => AutoCadPluginApplication.SmartLayer.Commands.OutputLayerReport();

        [CommandMethod("BRIBEVO_LAYER_CLEAN")]
        public void CleanUnusedLayers() => AutoCadPluginApplication.SmartLayer.Commands.CleanUnusedLayers();

        /// <summary>
        /// Two names open the same legend panel.
        /// </summary>
        [CommandMethod("BRIBEVO_INDUSTRY_LEGEND")]
        [CommandMethod("BRIBEVO_COMPAT_LEGEND_SAMPLE")]
        public void ShowLegendPanel() => AutoCadPluginApplication.SmartLegend.ShowPanel();

        /// <summary>
        /// Showing the dialog and inserting the frame are a single service call.
        /// </summary>
        [CommandMethod("BRIBEVO_INSERTFRAME")]
        public void InsertFrame() => AutoCadPluginApplication.InsertFrame.ShowDialogAndInsert();

        /// <summary>
        /// DIALOG, LOGIN, LICENSE and MANUAL all go to the shared PersonalCenter service, each to a
        /// different dialog method.
        /// </summary>
        [CommandMethod("BRIBEVO_DIALOG")]
        public void ShowLegacyEntry() => AutoCadPluginApplication.PersonalCenter.ShowLegacyEntry();

        [CommandMethod("BRIBEVO_LOGIN")]
        public void ShowLoginDialog() => AutoCadPluginApplication.PersonalCenter.ShowLoginDialog();

        [CommandMethod("BRIBEVO_LICENSE")]
        public void ShowLicenseDialog() => AutoCadPluginApplication.PersonalCenter.ShowLicenseDialog();

        [CommandMethod("BRIBEVO_MANUAL")]
        public void ShowManualDialog() => AutoCadPluginApplication.PersonalCenter.ShowManualDialog();

        /// <summary>
        /// Opens the title block panel. RECOGNIZE, EXTRACT, FILL and CATALOG below call the same
        /// TitleBlock service directly rather than through the panel.
        /// </summary>
        [CommandMethod("BRIBEVO_TITLEBLOCK")]
        public void ShowTitleBlockPanel() => AutoCadPluginApplication.TitleBlock.ShowPanel();

        [CommandMethod("BRIBEVO_TITLEBLOCK_RECOGNIZE")]
        public void RecognizeFrames() => AutoCadPluginApplication.TitleBlock.RecognizeFrames();

        [CommandMethod("BRIBEVO_TITLEBLOCK_EXTRACT")]
        public void ExtractTitleBlockData() => AutoCadPluginApplication.TitleBlock.ExtractTitleBlockData();

        [CommandMethod("BRIBEVO_TITLEBLOCK_FILL")]
        public void FillDrawingNumbers() => AutoCadPluginApplication.TitleBlock.FillDrawingNumbers();

        [CommandMethod("BRIBEVO_TITLEBLOCK_CATALOG")]
        public void OutputDirectoryCatalog() => AutoCadPluginApplication.TitleBlock.OutputDirectoryCatalog();

        /// <summary>
        /// Two names open the same smart print panel.
        /// </summary>
        [CommandMethod("BRIBEVO_SMARTPRINT")]
        [CommandMethod("BRIBEVO_COMPAT_SMARTPRINT_SAMPLE")]
        public void ShowSmartPrintPanel() => AutoCadPluginApplication.SmartPrint.ShowPanel();

        /// <summary>
        /// SmartPrint builds the summary string and it is printed through the message service; the
        /// true argument is passed as is to BuildSettingsSummary.
        /// </summary>
        [CommandMethod("BRIBEVO_SMARTPRINT_SETTINGS")]
        public void ShowSmartPrintSettings() => AutoCadPluginApplication.Environment.MessageService.WriteMessage(AutoCadPluginApplication.SmartPrint.BuildSettingsSummary(true));

        /// <summary>
        /// Saves whatever LoadSettings returns, so the stored settings are read and written back in
        /// one step with no panel input between them; no text is printed.
        /// </summary>
        [CommandMethod("BRIBEVO_SMARTPRINT_SAVE")]
        public void SaveSmartPrintSettings() => AutoCadPluginApplication.SmartPrint.SaveSettings(AutoCadPluginApplication.SmartPrint.LoadSettings());

        /// <summary>
        /// From here through BRIBEVO_TITLEBLOCK_SYNC, every SmartPrint call returns a string that
        /// is echoed to the message service. These lines depend on those methods keeping a string
        /// return.
        /// </summary>
        [CommandMethod("BRIBEVO_SMARTPRINT_OPENFOLDER")]
        public void OpenSmartPrintFolder() => AutoCadPluginApplication.Environment.MessageService.WriteMessage(AutoCadPluginApplication.SmartPrint.OpenOutputFolder());

        [CommandMethod("BRIBEVO_SMARTPRINT_EXPORT")]
        public void ExportSmartPrintPackage() => AutoCadPluginApplication.Environment.MessageService.WriteMessage(AutoCadPluginApplication.SmartPrint.ExportPackage());

        [CommandMethod("BRIBEVO_SMARTPRINT_PLAN")]
        public void ExportSmartPrintPlan() => AutoCadPluginApplication.Environment.MessageService.WriteMessage(AutoCadPluginApplication.SmartPrint.ExportPlan());

        /// <summary>
        /// Runs the print job inside SmartPrint and prints the text it returns.
        /// </summary>
        [CommandMethod("BRIBEVO_SMARTPRINT_EXECUTE")]
        public void ExecuteSmartPrint() => AutoCadPluginApplication.Environment.MessageService.WriteMessage(AutoCadPluginApplication.SmartPrint.ExecutePrint());

        [CommandMethod("BRIBEVO_SMARTPRINT_SINGLE")]
        public void ExportSingleSample() => AutoCadPluginApplication.Environment.MessageService.WriteMessage(AutoCadPluginApplication.SmartPrint.ExportSingleSample());

        [CommandMethod("BRIBEVO_SMARTPRINT_BATCH")]
        public void ExportBatchSample() => AutoCadPluginApplication.Environment.MessageService.WriteMessage(AutoCadPluginApplication.SmartPrint.ExportBatchSample());

        /// <summary>
        /// Each run changes the naming mode inside SmartPrint, and the returned text is printed.
        /// </summary>
        [CommandMethod("BRIBEVO_SMARTPRINT_NAMING")]
        public void CycleNamingMode() => AutoCadPluginApplication.Environment.MessageService.WriteMessage(AutoCadPluginApplication.SmartPrint.CycleNamingMode());

        /// <summary>
        /// Although the name carries the TITLEBLOCK prefix, this command is carried by SmartPrint,
        /// not by TitleBlock.
        /// </summary>
        [CommandMethod("BRIBEVO_TITLEBLOCK_SYNC")]
        public void SyncTitleBlockStore() => AutoCadPluginApplication.Environment.MessageService.WriteMessage(AutoCadPluginApplication.SmartPrint.SyncTitleBlockStore());

        /// <summary>
        /// Three cloud commands: an interactive one and two that start a specific shape.
        /// </summary>
        [CommandMethod("BRIBEVO_CLOUD")]
        public void StartCloud() => AutoCadPluginApplication.SmartCloud.StartInteractive();

        [CommandMethod("BRIBEVO_CLOUD_RECTANGLE")]
        public void StartRectangleCloud() => AutoCadPluginApplication.SmartCloud.StartRectangleCloud();

        [CommandMethod("BRIBEVO_CLOUD_CIRCLE")]
        public void StartCircleCloud() => AutoCadPluginApplication.SmartCloud.StartCircleCloud();

        /// <summary>
        /// The compatibility commands create a new service object on each run and print its text.
        /// BuildRoadmap gets the environment as an argument.
        /// </summary>
        [CommandMethod("BRIBEVO_COMPAT_INFO")]
        public void ShowCompatibilityRoadmap() => AutoCadPluginApplication.Environment.MessageService.WriteMessage(new CompatibilityRoadmapService().BuildRoadmap(AutoCadPluginApplication.Environment));

        [CommandMethod("BRIBEVO_COMPAT_MATRIX")]
        public void ShowCompatibilityMatrix() => AutoCadPluginApplication.Environment.MessageService.WriteMessage(new CompatibilityHostSupportReportService().BuildTextReport());

        /// <summary>
        /// ExportToDesktop returns text, which is printed; where the file is written is decided by
        /// that service.
        /// </summary>
        [CommandMethod("BRIBEVO_COMPAT_EXPORT")]
        public void ExportCompatibilityReport() => AutoCadPluginApplication.Environment.MessageService.WriteMessage(new CompatibilityHostSupportReportService().ExportToDesktop());

        /// <summary>
        /// Builds a new PersonalCenterRuntimeService with the environment rather than using the
        /// shared PersonalCenter service that BRIBEVO_DIALOG uses, and prints the text it builds.
        /// </summary>
        [CommandMethod("BRIBEVO_COMPAT_MODULES")]
        public void ShowCompatibilityModules() => AutoCadPluginApplication.Environment.MessageService.WriteMessage(new PersonalCenterRuntimeService(AutoCadPluginApplication.Environment).BuildLegacyEntryText());

        /// <summary>
        /// Makes the same call as BRIBEVO_TOOLBOX.
        /// </summary>
        [CommandMethod("BRIBEVO_COMPAT_TOOLBOX_SAMPLE")]
        public void ShowToolboxSample() => AutoCadPluginApplication.Toolbox.ShowToolbox();

        [CommandMethod("BRIBEVO_INDUSTRY")]
        public void ShowIndustryPanel() => AutoCadPluginApplication.SmartIndustry.ShowPanel();

        /// <summary>
        /// Two names open the same relief tool.
        /// </summary>
        [CommandMethod("BRIBEVO_INDUSTRY_RELIEF")]
        [CommandMethod("BRIBEVO_COMPAT_EXPLOSION_SAMPLE")]
        public void ShowExplosionRelief() => AutoCadPluginApplication.SmartIndustry.OpenIndustrialRelief();

        /// <summary>
        /// The four commands from here to the nozzle one each open one SmartIndustry tool.
        /// </summary>
        [CommandMethod("BRIBEVO_INDUSTRY_EXPLOSION_ZONE")]
        public void InsertExplosionHazardZone() => AutoCadPluginApplication.SmartIndustry.OpenExplosionHazardZone();

        [CommandMethod("BRIBEVO_INDUSTRY_EQUIPMENT_TAG")]
        public void InsertEquipmentTag() => AutoCadPluginApplication.SmartIndustry.OpenEquipmentTagging();

        [CommandMethod("BRIBEVO_INDUSTRY_PIPE_TAG")]
        public void InsertPipelineNumber() => AutoCadPluginApplication.SmartIndustry.OpenPipelineNumbering();

        [CommandMethod("BRIBEVO_INDUSTRY_NOZZLE")]
        public void InsertNozzleOrientation() => AutoCadPluginApplication.SmartIndustry.OpenNozzleOrientation();

        [CommandMethod("BRIBEVO_AICHAT")]
        public void ShowAiChat() => AutoCadPluginApplication.AiChat.ShowPanel();

        [CommandMethod("BRIBEVO_RENDER")]
        public void OpenRenderPortal() => AutoCadPluginApplication.SmartRender.OpenPortal();

        /// <summary>
        /// Security commands: the main panel, the drawing encryption dialog and two summaries.
        /// </summary>
        [CommandMethod("BRIBEVO_SECURITY")]
        public void ShowSecurityPanel() => AutoCadPluginApplication.Security.ShowMainPanel();

        [CommandMethod("BRIBEVO_SECURITY_DRAWING_ENCRYPT")]
        public void ShowDrawingEncrypt() => AutoCadPluginApplication.Security.ShowDrawingEncryptDialog();

        [CommandMethod("BRIBEVO_SECURITY_COMMERCIAL")]
        public void ShowCommercialSummary() => AutoCadPluginApplication.Security.ShowCommercialSummary();

        [CommandMethod("BRIBEVO_SECURITY_PROTECT")]
        public void ShowProtectionSummary() => AutoCadPluginApplication.Security.ShowProtectionSummary();

        [CommandMethod("BRIBEVO_STANDARD")]
        public void ShowStandardsOverview() => AutoCadPluginApplication.Standards.ShowOverview();

        /// <summary>
        /// Each STANDARD_ command passes one SmartStandardCategory value to the same ShowCategory
        /// method, so a new category needs both an enum value and a new command here.
        /// </summary>
        [CommandMethod("BRIBEVO_STANDARD_COMMON")]
        public void ShowStandardsCommon() => AutoCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.Common);

        [CommandMethod("BRIBEVO_STANDARD_FINE_CHEM")]
        public void ShowStandardsFineChem() => AutoCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.FineChem);

        [CommandMethod("BRIBEVO_STANDARD_INDUSTRY_TRADE")]
        public void ShowStandardsIndustryTrade() => AutoCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.IndustryTrade);

        [CommandMethod("BRIBEVO_STANDARD_PETROCHEM")]
        public void ShowStandardsPetrochem() => AutoCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.Petrochem);

        [CommandMethod("BRIBEVO_STANDARD_PHARMA")]
        public void ShowStandardsPharma() => AutoCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.Pharma);

        [CommandMethod("BRIBEVO_STANDARD_COAL_CHEM")]
        public void ShowStandardsCoalChem() => AutoCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.CoalChem);

        /// <summary>
        /// Rule library initialization and status, plus the project standard status, all go to the
        /// Standards service.
        /// </summary>
        [CommandMethod("BRIBEVO_RULELIB_INIT")]
        public void InitializeRuleLibrary() => AutoCadPluginApplication.Standards.InitializeRuleLibrary();

        [CommandMethod("BRIBEVO_RULELIB_STATUS")]
        public void ShowRuleLibraryStatus() => AutoCadPluginApplication.Standards.ShowRuleLibraryStatus();

        [CommandMethod("BRIBEVO_PROJECT_STANDARD_STATUS")]
        public void ShowProjectStandardStatus() => AutoCadPluginApplication.Standards.ShowProjectStandardStatus();

        /// <summary>
        /// BRIBEVO_REVIEW opens the general plan panel; the review commands that follow call the
        /// GeneralPlan runner methods directly.
        /// </summary>
        [CommandMethod("BRIBEVO_REVIEW")]
        public void ShowGeneralPlanPanel() => AutoCadPluginApplication.GeneralPlan.ShowPanel();

        [CommandMethod("BRIBEVO_DATA_PRE_RECOGNIZE")]
        public void PreRecognizeLayers() => AutoCadPluginApplication.GeneralPlan.RunPreRecognize();

        [CommandMethod("BRIBEVO_LAYER_CHECK")]
        public void ShowLayerDiagnostics() => AutoCadPluginApplication.GeneralPlan.RunLayerCheck();

        [CommandMethod("BRIBEVO_INDEX")]
        public void ShowEconomicIndicators() => AutoCadPluginApplication.GeneralPlan.RunIndex();

        /// <summary>
        /// Three mark commands: mark a building, mark an existing building, and convert existing
        /// buildings.
        /// </summary>
        [CommandMethod("BRIBEVO_ZT_BUILD_MARK")]
        public void MarkBuilding() => AutoCadPluginApplication.GeneralPlan.RunBuildMark();

        [CommandMethod("BRIBEVO_ZT_BUILD_MARK_EXISTING")]
        public void MarkExistingBuilding() => AutoCadPluginApplication.GeneralPlan.RunExistingBuildMark();

        [CommandMethod("BRIBEVO_ZT_BUILD_MARK_CONVERT")]
        public void ConvertExistingBuildings() => AutoCadPluginApplication.GeneralPlan.RunBuildConvert();

        [CommandMethod("BRIBEVO_ZT_BUILD_MARK_SUMMARY")]
        public void ShowMarkSummary() => AutoCadPluginApplication.GeneralPlan.RunMarkSummary();

        [CommandMethod("BRIBEVO_ZT_TEXT_LAYER_PICK")]
        public void PickTextLayer() => AutoCadPluginApplication.GeneralPlan.RunPickTextLayer();

        [CommandMethod("BRIBEVO_ZT_BUILD_SUMMARY")]
        public void ShowBuildSummary() => AutoCadPluginApplication.GeneralPlan.RunBuildSummary();

        /// <summary>
        /// EXPORT_SUMMARY, INSERT_SUMMARY and WORKFLOW go through GeneralPlan.Commands, unlike the
        /// Run methods around them.
        /// </summary>
        [CommandMethod("BRIBEVO_ZT_EXPORT_SUMMARY")]
        public void ExportSummaryReport() => AutoCadPluginApplication.GeneralPlan.Commands.ExportSummaryReport();

        [CommandMethod("BRIBEVO_ZT_INSERT_SUMMARY")]
        public void InsertSummaryIntoDrawing() => AutoCadPluginApplication.GeneralPlan.Commands.InsertSummaryIntoDrawing();

        [CommandMethod("BRIBEVO_ZT_WORKFLOW")]
        public void RunSummaryWorkflow() => AutoCadPluginApplication.GeneralPlan.Commands.RunSummaryWorkflow();

        /// <summary>
        /// FIRE, RETREAT and SPACING_CHECK each run one review; BRIBEVO_ALL calls RunAll.
        /// </summary>
        [CommandMethod("BRIBEVO_FIRE")]
        public void ShowDistanceReview() => AutoCadPluginApplication.GeneralPlan.RunFire();

        [CommandMethod("BRIBEVO_RETREAT")]
        public void RunRetreatReview() => AutoCadPluginApplication.GeneralPlan.RunRetreat();

        [CommandMethod("BRIBEVO_SPACING_CHECK")]
        public void RunSpacingCheck() => AutoCadPluginApplication.GeneralPlan.RunSpacingCheck();

        [CommandMethod("BRIBEVO_ALL")]
        public void RunAllReviews() => AutoCadPluginApplication.GeneralPlan.RunAll();

        /// <summary>
        /// Custom layer, project standard and settings commands each call one GeneralPlan runner.
        /// </summary>
        [CommandMethod("BRIBEVO_CUSTOM_LAYER")]
        public void CreateOrSwitchCustomLayer() => AutoCadPluginApplication.GeneralPlan.RunCustomLayer();

        [CommandMethod("BRIBEVO_PROJECT_STANDARD")]
        public void ConfigureProjectStandard() => AutoCadPluginApplication.GeneralPlan.RunProjectStandard();

        [CommandMethod("BRIBEVO_SETTING")]
        public void ShowGeneralPlanSettings() => AutoCadPluginApplication.GeneralPlan.RunSettings();

        /// <summary>
        /// The last four commands each open one module panel.
        /// </summary>
        [CommandMethod("BRIBEVO_STAIR")]
        public void ShowStairPanel() => AutoCadPluginApplication.SmartStair.ShowPanel();

        [CommandMethod("BRIBEVO_MCCZ")]
        public void ShowWindowPanel() => AutoCadPluginApplication.SmartWindow.ShowPanel();

        [CommandMethod("BRIBEVO_SINGLEBUILDING")]
        public void ShowSingleBuildingPanel() => AutoCadPluginApplication.SingleBuilding.ShowPanel();

        [CommandMethod("BRIBEVO_COLORPLAN")]
        public void ShowColorPlanPanel() => AutoCadPluginApplication.ColorPlan.ShowPanel();
    }
}
