using Autodesk.AutoCAD.Runtime;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// One AutoCAD command for each name the toolbox sends; each calls the service that carries
    /// the job. BRIBEVO, which the panels send to return to the main modules, shows the toolbox.
    /// </summary>
    public sealed class AutoCadPluginCommands
    {
        [CommandMethod("BRIBEVO_TOOLBOX")]
        [CommandMethod("BRIBEVO")]
        public void ShowToolbox() => AutoCadPluginApplication.Toolbox.ShowToolbox();

        [CommandMethod("BRIBEVO_TOOLBOX_HIDE")]
        public void HideToolbox() => AutoCadPluginApplication.Toolbox.HideToolbox();

        [CommandMethod("BRIBEVO_LAYER")]
        public void ShowLayerPanel() => AutoCadPluginApplication.SmartLayer.ShowPanel();

        [CommandMethod("BRIBEVO_LAYER_NATIVE")]
        public void OpenNativeLayerManager() => AutoCadPluginApplication.SmartLayer.Commands.OpenNativeManager();

        [CommandMethod("BRIBEVO_ENSURE_LAYERS")]
        public void EnsureGeneralPlanLayers() => AutoCadPluginApplication.SmartLayer.Commands.EnsureGeneralPlanLayers();

        [CommandMethod("BRIBEVO_LAYER_BUILDING")]
        public void EnsureSingleBuildingLayers() => AutoCadPluginApplication.SmartLayer.Commands.EnsureSingleBuildingLayers();

        [CommandMethod("BRIBEVO_LAYER_DRAW")]
        public void LayerDrawing() => AutoCadPluginApplication.SmartLayer.Commands.LayerDrawing();

        [CommandMethod("BRIBEVO_LAYER_OFF")]
        public void TurnOffSelectedLayer() => AutoCadPluginApplication.SmartLayer.Commands.TurnOffSelectedLayer();

        [CommandMethod("BRIBEVO_LAYER_ISOLATE")]
        public void IsolateSelectedLayer() => AutoCadPluginApplication.SmartLayer.Commands.IsolateSelectedLayer();

        [CommandMethod("BRIBEVO_LAYER_ONALL")]
        public void TurnOnAllLayers() => AutoCadPluginApplication.SmartLayer.Commands.TurnOnAllLayers();

        [CommandMethod("BRIBEVO_LAYER_LOCK")]
        public void LockSelectedLayer() => AutoCadPluginApplication.SmartLayer.Commands.LockSelectedLayer();

        [CommandMethod("BRIBEVO_LAYER_UNLOCK")]
        public void UnlockSelectedLayer() => AutoCadPluginApplication.SmartLayer.Commands.UnlockSelectedLayer();

        [CommandMethod("BRIBEVO_LAYER_UNLOCKALL")]
        public void UnlockAllLayers() => AutoCadPluginApplication.SmartLayer.Commands.UnlockAllLayers();

        [CommandMethod("BRIBEVO_LAYER_OUTPUT")]
        public void OutputLayerReport() => AutoCadPluginApplication.SmartLayer.Commands.OutputLayerReport();

        [CommandMethod("BRIBEVO_LAYER_CLEAN")]
        public void CleanUnusedLayers() => AutoCadPluginApplication.SmartLayer.Commands.CleanUnusedLayers();

        [CommandMethod("BRIBEVO_INDUSTRY_LEGEND")]
        public void ShowLegendPanel() => AutoCadPluginApplication.SmartLegend.ShowPanel();

        [CommandMethod("BRIBEVO_INSERTFRAME")]
        public void InsertFrame() => AutoCadPluginApplication.InsertFrame.ShowDialogAndInsert();

        [CommandMethod("BRIBEVO_DIALOG")]
        public void ShowLegacyEntry() => AutoCadPluginApplication.PersonalCenter.ShowLegacyEntry();

        [CommandMethod("BRIBEVO_LOGIN")]
        public void ShowLoginDialog() => AutoCadPluginApplication.PersonalCenter.ShowLoginDialog();

        [CommandMethod("BRIBEVO_LICENSE")]
        public void ShowLicenseDialog() => AutoCadPluginApplication.PersonalCenter.ShowLicenseDialog();

        [CommandMethod("BRIBEVO_MANUAL")]
        public void ShowManualDialog() => AutoCadPluginApplication.PersonalCenter.ShowManualDialog();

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
    }
}
