/*
 * Maps each CAD command name to one call on a service held by GcadCadPluginApplication. Every
 * method carries a BRIBEVO_GCAD_ name and a BRIBEVO_ name, and some carry extra COMPAT_ sample
 * names. The methods only delegate: panel commands open a service's panel or dialog, while text
 * commands take the string a service method returns and write it to the command line through
 * Environment.MessageService. The compatibility info, matrix, export and modules commands build a
 * new service on each run instead of using a stored one. No command checks that Initialize has
 * run, so the static services must exist before any command fires.
 */
using GrxCAD.Runtime;
using Bribevo.Core;
using Bribevo.Core.PersonalCenter;
using Bribevo.Core.Standards;

namespace Bribevo.Host.GstarCAD
{
    /// <summary>
    /// One GstarCAD command for each name the toolbox sends (BRIBEVO_GCAD_*), with the shared name
    /// as a second name; each calls the service that carries the job. BRIBEVO, which the panels
    /// send to return to the main modules, shows the toolbox.
    /// </summary>
    public sealed class GcadCadPluginCommands
    {
        /// <summary>
        /// Three names reach this toolbox call, and BRIBEVO_GCAD_COMPAT_TOOLBOX_SAMPLE further down
        /// makes the same call.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_TOOLBOX")]
        [CommandMethod("BRIBEVO_TOOLBOX")]
        [CommandMethod("BRIBEVO")]
        public void ShowToolbox() => GcadCadPluginApplication.Toolbox.ShowToolbox();

        /// <summary>
        /// This is the same HideToolbox call that Terminate makes when the plug-in unloads.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_TOOLBOX_HIDE")]
        [CommandMethod("BRIBEVO_TOOLBOX_HIDE")]
        public void HideToolbox() => GcadCadPluginApplication.Toolbox.HideToolbox();

        /// <summary>
        /// The layer panel's dialog sends every action through SmartLayer.Commands. The layer
        /// commands below call that same Commands object directly, without opening the panel.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_LAYER")]
        [CommandMethod("BRIBEVO_LAYER")]
        public void ShowLayerPanel() => GcadCadPluginApplication.SmartLayer.ShowPanel();

        [CommandMethod("BRIBEVO_GCAD_LAYER_NATIVE")]
        [CommandMethod("BRIBEVO_LAYER_NATIVE")]
        public void OpenNativeLayerManager() => GcadCadPluginApplication.SmartLayer.Commands.OpenNativeManager();

        /// <summary>
        /// The general plan layers and the single-building layers are ensured by separate Commands
        /// calls, so running one command does not run the other.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_ENSURE_LAYERS")]
        [CommandMethod("BRIBEVO_ENSURE_LAYERS")]
        public void EnsureGeneralPlanLayers() => GcadCadPluginApplication.SmartLayer.Commands.EnsureGeneralPlanLayers();

        [CommandMethod("BRIBEVO_GCAD_LAYER_BUILDING")]
        [CommandMethod("BRIBEVO_LAYER_BUILDING")]
        public void EnsureSingleBuildingLayers() => GcadCadPluginApplication.SmartLayer.Commands.EnsureSingleBuildingLayers();

        [CommandMethod("BRIBEVO_GCAD_LAYER_DRAW")]
        [CommandMethod("BRIBEVO_LAYER_DRAW")]
        public void LayerDrawing() => GcadCadPluginApplication.SmartLayer.Commands.LayerDrawing();

        /// <summary>
        /// Off, isolate, lock and unlock each call their own Commands method on the selected layer,
        /// and each has its own pair of names.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_LAYER_OFF")]
        [CommandMethod("BRIBEVO_LAYER_OFF")]
        public void TurnOffSelectedLayer() => GcadCadPluginApplication.SmartLayer.Commands.TurnOffSelectedLayer();

        [CommandMethod("BRIBEVO_GCAD_LAYER_ISOLATE")]
        [CommandMethod("BRIBEVO_LAYER_ISOLATE")]
        public void IsolateSelectedLayer() => GcadCadPluginApplication.SmartLayer.Commands.IsolateSelectedLayer();

        /// <summary>
        /// Turn-on-all and unlock-all are separate commands, so turning layers back on leaves any
        /// locks in place.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_LAYER_ONALL")]
        [CommandMethod("BRIBEVO_LAYER_ONALL")]
        public void TurnOnAllLayers() => GcadCadPluginApplication.SmartLayer.Commands.TurnOnAllLayers();

        [CommandMethod("BRIBEVO_GCAD_LAYER_LOCK")]
        [CommandMethod("BRIBEVO_LAYER_LOCK")]
        public void LockSelectedLayer() => GcadCadPluginApplication.SmartLayer.Commands.LockSelectedLayer();

        [CommandMethod("BRIBEVO_GCAD_LAYER_UNLOCK")]
        [CommandMethod("BRIBEVO_LAYER_UNLOCK")]
        public void UnlockSelectedLayer() => GcadCadPluginApplication.SmartLayer.Commands.UnlockSelectedLayer();

        [CommandMethod("BRIBEVO_GCAD_LAYER_UNLOCKALL")]
        [CommandMethod("BRIBEVO_LAYER_UNLOCKALL")]
        public void UnlockAllLayers() => GcadCadPluginApplication.SmartLayer.Commands.UnlockAllLayers();

        /// <summary>
        /// Output and clean go straight to SmartLayer.Commands, like the other layer commands, and
        /// print nothing here themselves.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_LAYER_OUTPUT")]
        [CommandMethod("BRIBEVO_LAYER_OUTPUT")]
        public void OutputLayerReport() => GcadCadPluginApplication.SmartLayer.Commands.OutputLayerReport();

        [CommandMethod("BRIBEVO_GCAD_LAYER_CLEAN")]
        [CommandMethod("BRIBEVO_LAYER_CLEAN")]
        public void CleanUnusedLayers() => GcadCadPluginApplication.SmartLayer.Commands.CleanUnusedLayers();

        /// <summary>
        /// Four names open the legend panel. The COMPAT_LEGEND_SAMPLE names reach the same
        /// SmartLegend instance that SmartIndustry was built with.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_INDUSTRY_LEGEND")]
        [CommandMethod("BRIBEVO_INDUSTRY_LEGEND")]
        [CommandMethod("BRIBEVO_GCAD_COMPAT_LEGEND_SAMPLE")]
        [CommandMethod("BRIBEVO_COMPAT_LEGEND_SAMPLE")]
        public void ShowLegendPanel() => GcadCadPluginApplication.SmartLegend.ShowPanel();

        /// <summary>
        /// A single service call shows the dialog and does the insert, and no separate command
        /// performs only the insert.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_INSERTFRAME")]
        [CommandMethod("BRIBEVO_INSERTFRAME")]
        public void InsertFrame() => GcadCadPluginApplication.InsertFrame.ShowDialogAndInsert();

        /// <summary>
        /// DIALOG opens the personal center's legacy entry. COMPAT_MODULES further down prints text
        /// from a new PersonalCenterRuntimeService built on the same environment.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_DIALOG")]
        [CommandMethod("BRIBEVO_DIALOG")]
        public void ShowLegacyEntry() => GcadCadPluginApplication.PersonalCenter.ShowLegacyEntry();

        /// <summary>
        /// Login, license and manual all go to the PersonalCenter instance built in Initialize on
        /// the shared environment.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_LOGIN")]
        [CommandMethod("BRIBEVO_LOGIN")]
        public void ShowLoginDialog() => GcadCadPluginApplication.PersonalCenter.ShowLoginDialog();

        [CommandMethod("BRIBEVO_GCAD_LICENSE")]
        [CommandMethod("BRIBEVO_LICENSE")]
        public void ShowLicenseDialog() => GcadCadPluginApplication.PersonalCenter.ShowLicenseDialog();

        [CommandMethod("BRIBEVO_GCAD_MANUAL")]
        [CommandMethod("BRIBEVO_MANUAL")]
        public void ShowManualDialog() => GcadCadPluginApplication.PersonalCenter.ShowManualDialog();

        /// <summary>
        /// The title-block panel and the recognize, extract, fill and catalog commands below all
        /// use the same TitleBlock instance that SmartPrint also holds.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_TITLEBLOCK")]
        [CommandMethod("BRIBEVO_TITLEBLOCK")]
        public void ShowTitleBlockPanel() => GcadCadPluginApplication.TitleBlock.ShowPanel();

        [CommandMethod("BRIBEVO_GCAD_TITLEBLOCK_RECOGNIZE")]
        [CommandMethod("BRIBEVO_TITLEBLOCK_RECOGNIZE")]
        public void RecognizeFrames() => GcadCadPluginApplication.TitleBlock.RecognizeFrames();

        [CommandMethod("BRIBEVO_GCAD_TITLEBLOCK_EXTRACT")]
        [CommandMethod("BRIBEVO_TITLEBLOCK_EXTRACT")]
        public void ExtractTitleBlockData() => GcadCadPluginApplication.TitleBlock.ExtractTitleBlockData();

        [CommandMethod("BRIBEVO_GCAD_TITLEBLOCK_FILL")]
        [CommandMethod("BRIBEVO_TITLEBLOCK_FILL")]
        public void FillDrawingNumbers() => GcadCadPluginApplication.TitleBlock.FillDrawingNumbers();

        [CommandMethod("BRIBEVO_GCAD_TITLEBLOCK_CATALOG")]
        [CommandMethod("BRIBEVO_TITLEBLOCK_CATALOG")]
        public void OutputDirectoryCatalog() => GcadCadPluginApplication.TitleBlock.OutputDirectoryCatalog();

        /// <summary>
        /// This command opens nothing. It prints the string BuildEntrySummary returns through the
        /// shared message service.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_TITLEBLOCK_STORE_INFO")]
        [CommandMethod("BRIBEVO_TITLEBLOCK_STORE_INFO")]
        public void ShowTitleBlockStoreInfo() => GcadCadPluginApplication.Environment.MessageService.WriteMessage(GcadCadPluginApplication.TitleBlock.BuildEntrySummary());

        /// <summary>
        /// Four names open the print panel. SmartPrint was built with TitleBlock and with a
        /// callback that reopens the toolbox.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_SMARTPRINT")]
        [CommandMethod("BRIBEVO_SMARTPRINT")]
        [CommandMethod("BRIBEVO_GCAD_COMPAT_SMARTPRINT_SAMPLE")]
        [CommandMethod("BRIBEVO_COMPAT_SMARTPRINT_SAMPLE")]
        public void ShowSmartPrintPanel() => GcadCadPluginApplication.SmartPrint.ShowPanel();

        /// <summary>
        /// BuildSettingsSummary is called with its flag set to true, and the text it returns is
        /// printed.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_SMARTPRINT_SETTINGS")]
        [CommandMethod("BRIBEVO_SMARTPRINT_SETTINGS")]
        public void ShowSmartPrintSettings() => GcadCadPluginApplication.Environment.MessageService.WriteMessage(GcadCadPluginApplication.SmartPrint.BuildSettingsSummary(true));

        /// <summary>
        /// The settings LoadSettings returns are passed straight to SaveSettings with no change in
        /// between, so the command writes back what was loaded.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_SMARTPRINT_SAVE")]
        [CommandMethod("BRIBEVO_SMARTPRINT_SAVE")]
        public void SaveSmartPrintSettings() => GcadCadPluginApplication.SmartPrint.SaveSettings(GcadCadPluginApplication.SmartPrint.LoadSettings());

        /// <summary>
        /// From here to NAMING, each SmartPrint command prints the string its SmartPrint method
        /// returns, so the user sees that text on the command line.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_SMARTPRINT_OPENFOLDER")]
        [CommandMethod("BRIBEVO_SMARTPRINT_OPENFOLDER")]
        public void OpenSmartPrintFolder() => GcadCadPluginApplication.Environment.MessageService.WriteMessage(GcadCadPluginApplication.SmartPrint.OpenOutputFolder());

        [CommandMethod("BRIBEVO_GCAD_SMARTPRINT_EXPORT")]
        [CommandMethod("BRIBEVO_SMARTPRINT_EXPORT")]
        public void ExportSmartPrintPackage() => GcadCadPluginApplication.Environment.MessageService.WriteMessage(GcadCadPluginApplication.SmartPrint.ExportPackage());

        [CommandMethod("BRIBEVO_GCAD_SMARTPRINT_PLAN")]
        [CommandMethod("BRIBEVO_SMARTPRINT_PLAN")]
        public void ExportSmartPrintPlan() => GcadCadPluginApplication.Environment.MessageService.WriteMessage(GcadCadPluginApplication.SmartPrint.ExportPlan());

        /// <summary>
        /// ExecuteSmartPrint follows the same pattern as the export commands around it and prints
        /// the returned string.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_SMARTPRINT_EXECUTE")]
        [CommandMethod("BRIBEVO_SMARTPRINT_EXECUTE")]
        public void ExecuteSmartPrint() => GcadCadPluginApplication.Environment.MessageService.WriteMessage(GcadCadPluginApplication.SmartPrint.ExecutePrint());

        [CommandMethod("BRIBEVO_GCAD_SMARTPRINT_SINGLE")]
        [CommandMethod("BRIBEVO_SMARTPRINT_SINGLE")]
        public void ExportSingleSample() => GcadCadPluginApplication.Environment.MessageService.WriteMessage(GcadCadPluginApplication.SmartPrint.ExportSingleSample());

        [CommandMethod("BRIBEVO_GCAD_SMARTPRINT_BATCH")]
        [CommandMethod("BRIBEVO_SMARTPRINT_BATCH")]
        public void ExportBatchSample() => GcadCadPluginApplication.Environment.MessageService.WriteMessage(GcadCadPluginApplication.SmartPrint.ExportBatchSample());

        /// <summary>
        /// Each run calls CycleNamingMode once and prints what it returns, so repeated runs call it
        /// again each time.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_SMARTPRINT_NAMING")]
        [CommandMethod("BRIBEVO_SMARTPRINT_NAMING")]
        public void CycleNamingMode() => GcadCadPluginApplication.Environment.MessageService.WriteMessage(GcadCadPluginApplication.SmartPrint.CycleNamingMode());

        /// <summary>
        /// Although it carries a TITLEBLOCK name, this command calls
        /// SmartPrint.SyncTitleBlockStore, not the TitleBlock service.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_TITLEBLOCK_SYNC")]
        [CommandMethod("BRIBEVO_TITLEBLOCK_SYNC")]
        public void SyncTitleBlockStore() => GcadCadPluginApplication.Environment.MessageService.WriteMessage(GcadCadPluginApplication.SmartPrint.SyncTitleBlockStore());

        /// <summary>
        /// The general cloud, rectangle and circle commands each start a different SmartCloud
        /// method, and none of them prints a result here.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_CLOUD")]
        [CommandMethod("BRIBEVO_CLOUD")]
        public void StartCloud() => GcadCadPluginApplication.SmartCloud.StartInteractive();

        [CommandMethod("BRIBEVO_GCAD_CLOUD_RECTANGLE")]
        [CommandMethod("BRIBEVO_CLOUD_RECTANGLE")]
        public void StartRectangleCloud() => GcadCadPluginApplication.SmartCloud.StartRectangleCloud();

        [CommandMethod("BRIBEVO_GCAD_CLOUD_CIRCLE")]
        [CommandMethod("BRIBEVO_CLOUD_CIRCLE")]
        public void StartCircleCloud() => GcadCadPluginApplication.SmartCloud.StartCircleCloud();

        /// <summary>
        /// Stair, MCCZ and single-building each open the panel of their own service, all built on
        /// the shared environment.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_STAIR")]
        [CommandMethod("BRIBEVO_STAIR")]
        public void ShowStairPanel() => GcadCadPluginApplication.SmartStair.ShowPanel();

        /// <summary>
        /// The MCCZ names open SmartWindow's panel.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_MCCZ")]
        [CommandMethod("BRIBEVO_MCCZ")]
        public void ShowWindowPanel() => GcadCadPluginApplication.SmartWindow.ShowPanel();

        [CommandMethod("BRIBEVO_GCAD_SINGLEBUILDING")]
        [CommandMethod("BRIBEVO_SINGLEBUILDING")]
        public void ShowSingleBuildingPanel() => GcadCadPluginApplication.SingleBuilding.ShowPanel();

        /// <summary>
        /// A new CompatibilityRoadmapService is created on every run and handed the shared
        /// environment, so nothing from it is kept between runs.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_COMPAT_INFO")]
        [CommandMethod("BRIBEVO_COMPAT_INFO")]
        public void ShowCompatibilityRoadmap() => GcadCadPluginApplication.Environment.MessageService.WriteMessage(new CompatibilityRoadmapService().BuildRoadmap(GcadCadPluginApplication.Environment));

        /// <summary>
        /// Matrix and export each create a fresh CompatibilityHostSupportReportService with no
        /// arguments. One prints BuildTextReport and the other prints the string ExportToDesktop
        /// returns.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_COMPAT_MATRIX")]
        [CommandMethod("BRIBEVO_COMPAT_MATRIX")]
        public void ShowCompatibilityMatrix() => GcadCadPluginApplication.Environment.MessageService.WriteMessage(new CompatibilityHostSupportReportService().BuildTextReport());

        [CommandMethod("BRIBEVO_GCAD_COMPAT_EXPORT")]
        [CommandMethod("BRIBEVO_COMPAT_EXPORT")]
        public void ExportCompatibilityReport() => GcadCadPluginApplication.Environment.MessageService.WriteMessage(new CompatibilityHostSupportReportService().ExportToDesktop());

        /// <summary>
        /// A new PersonalCenterRuntimeService is built here rather than using the PersonalCenter
        /// property, and only its legacy entry text is printed.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_COMPAT_MODULES")]
        [CommandMethod("BRIBEVO_COMPAT_MODULES")]
        public void ShowCompatibilityModules() => GcadCadPluginApplication.Environment.MessageService.WriteMessage(new PersonalCenterRuntimeService(GcadCadPluginApplication.Environment).BuildLegacyEntryText());

        /// <summary>
        /// This sample name opens the same toolbox as BRIBEVO_GCAD_TOOLBOX.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_COMPAT_TOOLBOX_SAMPLE")]
        [CommandMethod("BRIBEVO_COMPAT_TOOLBOX_SAMPLE")]
        public void ShowToolboxSample() => GcadCadPluginApplication.Toolbox.ShowToolbox();

        /// <summary>
        /// The industry panel comes from SmartIndustry, which holds the Relief and SmartLegend
        /// instances built in Initialize.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_INDUSTRY")]
        [CommandMethod("BRIBEVO_INDUSTRY")]
        public void ShowIndustryPanel() => GcadCadPluginApplication.SmartIndustry.ShowPanel();

        /// <summary>
        /// These names go through SmartIndustry.OpenIndustrialRelief instead of calling Relief
        /// directly, although SmartIndustry holds that same Relief instance.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_INDUSTRY_RELIEF")]
        [CommandMethod("BRIBEVO_INDUSTRY_RELIEF")]
        [CommandMethod("BRIBEVO_GCAD_COMPAT_EXPLOSION_SAMPLE")]
        [CommandMethod("BRIBEVO_COMPAT_EXPLOSION_SAMPLE")]
        public void ShowExplosionRelief() => GcadCadPluginApplication.SmartIndustry.OpenIndustrialRelief();

        /// <summary>
        /// Explosion zone, equipment tag, pipe tag and nozzle each open their own SmartIndustry
        /// method and print nothing here.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_INDUSTRY_EXPLOSION_ZONE")]
        [CommandMethod("BRIBEVO_INDUSTRY_EXPLOSION_ZONE")]
        public void InsertExplosionHazardZone() => GcadCadPluginApplication.SmartIndustry.OpenExplosionHazardZone();

        [CommandMethod("BRIBEVO_GCAD_INDUSTRY_EQUIPMENT_TAG")]
        [CommandMethod("BRIBEVO_INDUSTRY_EQUIPMENT_TAG")]
        public void InsertEquipmentTag() => GcadCadPluginApplication.SmartIndustry.OpenEquipmentTagging();

        [CommandMethod("BRIBEVO_GCAD_INDUSTRY_PIPE_TAG")]
        [CommandMethod("BRIBEVO_INDUSTRY_PIPE_TAG")]
        public void InsertPipelineNumber() => GcadCadPluginApplication.SmartIndustry.OpenPipelineNumbering();

        [CommandMethod("BRIBEVO_GCAD_INDUSTRY_NOZZLE")]
        [CommandMethod("BRIBEVO_INDUSTRY_NOZZLE")]
        public void InsertNozzleOrientation() => GcadCadPluginApplication.SmartIndustry.OpenNozzleOrientation();

        /// <summary>
        /// AI chat and render each go to a Core host service built on the shared environment.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_AICHAT")]
        [CommandMethod("BRIBEVO_AICHAT")]
        public void ShowAiChat() => GcadCadPluginApplication.AiChat.ShowPanel();

        [CommandMethod("BRIBEVO_GCAD_RENDER")]
        [CommandMethod("BRIBEVO_RENDER")]
        public void OpenRenderPortal() => GcadCadPluginApplication.SmartRender.OpenPortal();

        /// <summary>
        /// The security panel, drawing encryption, commercial summary and protection summary all
        /// use the Security instance that holds the DrawingLock bridge.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_SECURITY")]
        [CommandMethod("BRIBEVO_SECURITY")]
        public void ShowSecurityPanel() => GcadCadPluginApplication.Security.ShowMainPanel();

        [CommandMethod("BRIBEVO_GCAD_SECURITY_DRAWING_ENCRYPT")]
        [CommandMethod("BRIBEVO_SECURITY_DRAWING_ENCRYPT")]
        public void ShowDrawingEncrypt() => GcadCadPluginApplication.Security.ShowDrawingEncryptDialog();

        [CommandMethod("BRIBEVO_GCAD_SECURITY_COMMERCIAL")]
        [CommandMethod("BRIBEVO_SECURITY_COMMERCIAL")]
        public void ShowCommercialSummary() => GcadCadPluginApplication.Security.ShowCommercialSummary();

        [CommandMethod("BRIBEVO_GCAD_SECURITY_PROTECT")]
        [CommandMethod("BRIBEVO_SECURITY_PROTECT")]
        public void ShowProtectionSummary() => GcadCadPluginApplication.Security.ShowProtectionSummary();

        /// <summary>
        /// The overview and the category commands below all go through the same Standards instance.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_STANDARD")]
        [CommandMethod("BRIBEVO_STANDARD")]
        public void ShowStandardsOverview() => GcadCadPluginApplication.Standards.ShowOverview();

        /// <summary>
        /// Each category command passes one SmartStandardCategory value to the same ShowCategory
        /// call, so adding a category takes a new method with its own names and enum value.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_STANDARD_COMMON")]
        [CommandMethod("BRIBEVO_STANDARD_COMMON")]
        public void ShowStandardsCommon() => GcadCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.Common);

        [CommandMethod("BRIBEVO_GCAD_STANDARD_FINE_CHEM")]
        [CommandMethod("BRIBEVO_STANDARD_FINE_CHEM")]
        public void ShowStandardsFineChem() => GcadCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.FineChem);

        [CommandMethod("BRIBEVO_GCAD_STANDARD_INDUSTRY_TRADE")]
        [CommandMethod("BRIBEVO_STANDARD_INDUSTRY_TRADE")]
        public void ShowStandardsIndustryTrade() => GcadCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.IndustryTrade);

        [CommandMethod("BRIBEVO_GCAD_STANDARD_PETROCHEM")]
        [CommandMethod("BRIBEVO_STANDARD_PETROCHEM")]
        public void ShowStandardsPetrochem() => GcadCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.Petrochem);

        [CommandMethod("BRIBEVO_GCAD_STANDARD_PHARMA")]
        [CommandMethod("BRIBEVO_STANDARD_PHARMA")]
        public void ShowStandardsPharma() => GcadCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.Pharma);

        [CommandMethod("BRIBEVO_GCAD_STANDARD_COAL_CHEM")]
        [CommandMethod("BRIBEVO_STANDARD_COAL_CHEM")]
        public void ShowStandardsCoalChem() => GcadCadPluginApplication.Standards.ShowCategory(SmartStandardCategory.CoalChem);

        /// <summary>
        /// Rule library init and status, and project standard status, also go through Standards
        /// rather than GeneralPlan.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_RULELIB_INIT")]
        [CommandMethod("BRIBEVO_RULELIB_INIT")]
        public void InitializeRuleLibrary() => GcadCadPluginApplication.Standards.InitializeRuleLibrary();

        [CommandMethod("BRIBEVO_GCAD_RULELIB_STATUS")]
        [CommandMethod("BRIBEVO_RULELIB_STATUS")]
        public void ShowRuleLibraryStatus() => GcadCadPluginApplication.Standards.ShowRuleLibraryStatus();

        [CommandMethod("BRIBEVO_GCAD_PROJECT_STANDARD_STATUS")]
        [CommandMethod("BRIBEVO_PROJECT_STANDARD_STATUS")]
        public void ShowProjectStandardStatus() => GcadCadPluginApplication.Standards.ShowProjectStandardStatus();

        /// <summary>
        /// Opens GeneralPlan's panel. The commands that follow, up to SETTING, call GeneralPlan
        /// methods directly without opening the panel.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_REVIEW")]
        [CommandMethod("BRIBEVO_REVIEW")]
        public void ShowGeneralPlanPanel() => GcadCadPluginApplication.GeneralPlan.ShowPanel();

        [CommandMethod("BRIBEVO_GCAD_DATA_PRE_RECOGNIZE")]
        [CommandMethod("BRIBEVO_DATA_PRE_RECOGNIZE")]
        public void PreRecognizeLayers() => GcadCadPluginApplication.GeneralPlan.RunPreRecognize();

        [CommandMethod("BRIBEVO_GCAD_LAYER_CHECK")]
        [CommandMethod("BRIBEVO_LAYER_CHECK")]
        public void ShowLayerDiagnostics() => GcadCadPluginApplication.GeneralPlan.RunLayerCheck();

        [CommandMethod("BRIBEVO_GCAD_INDEX")]
        [CommandMethod("BRIBEVO_INDEX")]
        public void ShowEconomicIndicators() => GcadCadPluginApplication.GeneralPlan.RunIndex();

        /// <summary>
        /// Marking new buildings, marking existing ones and converting existing ones are three
        /// separate GeneralPlan calls.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_ZT_BUILD_MARK")]
        [CommandMethod("BRIBEVO_ZT_BUILD_MARK")]
        public void MarkBuilding() => GcadCadPluginApplication.GeneralPlan.RunBuildMark();

        [CommandMethod("BRIBEVO_GCAD_ZT_BUILD_MARK_EXISTING")]
        [CommandMethod("BRIBEVO_ZT_BUILD_MARK_EXISTING")]
        public void MarkExistingBuilding() => GcadCadPluginApplication.GeneralPlan.RunExistingBuildMark();

        [CommandMethod("BRIBEVO_GCAD_ZT_BUILD_MARK_CONVERT")]
        [CommandMethod("BRIBEVO_ZT_BUILD_MARK_CONVERT")]
        public void ConvertExistingBuildings() => GcadCadPluginApplication.GeneralPlan.RunBuildConvert();

        [CommandMethod("BRIBEVO_GCAD_ZT_BUILD_MARK_SUMMARY")]
        [CommandMethod("BRIBEVO_ZT_BUILD_MARK_SUMMARY")]
        public void ShowMarkSummary() => GcadCadPluginApplication.GeneralPlan.RunMarkSummary();

        [CommandMethod("BRIBEVO_GCAD_ZT_TEXT_LAYER_PICK")]
        [CommandMethod("BRIBEVO_ZT_TEXT_LAYER_PICK")]
        public void PickTextLayer() => GcadCadPluginApplication.GeneralPlan.RunPickTextLayer();

        [CommandMethod("BRIBEVO_GCAD_ZT_BUILD_SUMMARY")]
        [CommandMethod("BRIBEVO_ZT_BUILD_SUMMARY")]
        public void ShowBuildSummary() => GcadCadPluginApplication.GeneralPlan.RunBuildSummary();

        /// <summary>
        /// These three ZT summary commands go through GeneralPlan.Commands, unlike the other
        /// GeneralPlan commands, which call Run methods on the service itself.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_ZT_EXPORT_SUMMARY")]
        [CommandMethod("BRIBEVO_ZT_EXPORT_SUMMARY")]
        public void ExportSummaryReport() => GcadCadPluginApplication.GeneralPlan.Commands.ExportSummaryReport();

        [CommandMethod("BRIBEVO_GCAD_ZT_INSERT_SUMMARY")]
        [CommandMethod("BRIBEVO_ZT_INSERT_SUMMARY")]
        public void InsertSummaryIntoDrawing() => GcadCadPluginApplication.GeneralPlan.Commands.InsertSummaryIntoDrawing();

        [CommandMethod("BRIBEVO_GCAD_ZT_WORKFLOW")]
        [CommandMethod("BRIBEVO_ZT_WORKFLOW")]
        public void RunSummaryWorkflow() => GcadCadPluginApplication.GeneralPlan.Commands.RunSummaryWorkflow();

        /// <summary>
        /// The FIRE names call RunFire, and the method here is named ShowDistanceReview.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_FIRE")]
        [CommandMethod("BRIBEVO_FIRE")]
        public void ShowDistanceReview() => GcadCadPluginApplication.GeneralPlan.RunFire();

        [CommandMethod("BRIBEVO_GCAD_RETREAT")]
        [CommandMethod("BRIBEVO_RETREAT")]
        public void RunRetreatReview() => GcadCadPluginApplication.GeneralPlan.RunRetreat();

        [CommandMethod("BRIBEVO_GCAD_SPACING_CHECK")]
        [CommandMethod("BRIBEVO_SPACING_CHECK")]
        public void RunSpacingCheck() => GcadCadPluginApplication.GeneralPlan.RunSpacingCheck();

        /// <summary>
        /// ALL hands everything to GeneralPlan.RunAll in a single call, and it does not call the
        /// separate commands above.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_ALL")]
        [CommandMethod("BRIBEVO_ALL")]
        public void RunAllReviews() => GcadCadPluginApplication.GeneralPlan.RunAll();

        [CommandMethod("BRIBEVO_GCAD_CUSTOM_LAYER")]
        [CommandMethod("BRIBEVO_CUSTOM_LAYER")]
        public void CreateOrSwitchCustomLayer() => GcadCadPluginApplication.GeneralPlan.RunCustomLayer();

        /// <summary>
        /// PROJECT_STANDARD configures through GeneralPlan, while PROJECT_STANDARD_STATUS above
        /// reports through Standards.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_PROJECT_STANDARD")]
        [CommandMethod("BRIBEVO_PROJECT_STANDARD")]
        public void ConfigureProjectStandard() => GcadCadPluginApplication.GeneralPlan.RunProjectStandard();

        /// <summary>
        /// The SETTING names call GeneralPlan.RunSettings, which is separate from the SmartPrint
        /// settings commands.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_SETTING")]
        [CommandMethod("BRIBEVO_SETTING")]
        public void ShowGeneralPlanSettings() => GcadCadPluginApplication.GeneralPlan.RunSettings();
    }
}
