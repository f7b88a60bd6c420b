using Bribevo.Core.Industry;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// The industry hub on AutoCAD: each tool opens through the service that carries it.
    /// </summary>
    internal sealed class AutoCadSmartIndustryService
    {
        /// <summary>
        /// One hub shared by every service instance; recreated only after it has been disposed.
        /// </summary>
        private static AutoCadSmartIndustryDialog _dialog;
        private readonly AutoCadIndustrialExplosionReliefService _reliefService;
        private readonly AutoCadSmartLegendService _legendService;
        private readonly SmartIndustryHostAnnotationService _annotationService;

        public AutoCadSmartIndustryService(AutoCadHostEnvironment environment, AutoCadIndustrialExplosionReliefService reliefService, AutoCadSmartLegendService legendService)
        {
            _reliefService = reliefService;
            _legendService = legendService;
            _annotationService = new SmartIndustryHostAnnotationService(environment);
        }

        public void ShowPanel()
        {
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new AutoCadSmartIndustryDialog(this);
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
