using Bribevo.Core.Industry;

namespace Bribevo.Host.GstarCAD
{
    /// <summary>
    /// The industry hub on GstarCAD: each tool opens through the service that carries it.
    /// </summary>
    internal sealed class GcadCadSmartIndustryService
    {
        /// <summary>
        /// One hub shared by every service instance; recreated only after it has been disposed.
        /// </summary>
        private static GcadCadSmartIndustryDialog _dialog;
        private readonly GcadCadIndustrialExplosionReliefService _reliefService;
        private readonly GcadCadSmartLegendService _legendService;
        private readonly SmartIndustryHostAnnotationService _annotationService;

        public GcadCadSmartIndustryService(GcadCadHostEnvironment environment, GcadCadIndustrialExplosionReliefService reliefService, GcadCadSmartLegendService legendService)
        {
            _reliefService = reliefService;
            _legendService = legendService;
            _annotationService = new SmartIndustryHostAnnotationService(environment);
        }

        public void ShowPanel()
        {
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new GcadCadSmartIndustryDialog(this);
            }

            if (!_dialog.Visible)
            {
                _dialog.Show();
            }

            if (_dialog.WindowState == System.Windows.Forms.FormWindowState.Minimized)
            {
                _dialog.WindowState = System.Windows.Forms.FormWindowState.Normal;
            }

            _dialog.BringToFront();
            _dialog.Focus();
        }

        public void OpenIndustrialRelief() => _reliefService.ShowDialogAndInsert();

        public void OpenSmartLegend() => _legendService.ShowPanel();

        public void OpenExplosionHazardZone() => _annotationService.InsertExplosionHazardZone();

        public void OpenEquipmentTagging() => _annotationService.InsertEquipmentTag();

        public void OpenPipelineNumbering() => _annotationService.InsertPipelineNumber();

        public void OpenNozzleOrientation() => _annotationService.InsertNozzleOrientation();
    }
}
