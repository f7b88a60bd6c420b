using Bribevo.Core.Industry;

namespace Bribevo.Host.ZWCAD
{
    /// <summary>
    /// The industry hub on ZWCAD: each tool opens through the service that carries it.
    /// </summary>
    internal sealed class ZwCadSmartIndustryService
    {
        /// <summary>
        /// One hub shared by every service instance; recreated only after it has been disposed.
        /// </summary>
        private static ZwCadSmartIndustryDialog _dialog;
        private readonly ZwCadIndustrialExplosionReliefService _reliefService;
        private readonly ZwCadSmartLegendService _legendService;
        private readonly SmartIndustryHostAnnotationService _annotationService;

        public ZwCadSmartIndustryService(ZwCadHostEnvironment environment, ZwCadIndustrialExplosionReliefService reliefService, ZwCadSmartLegendService legendService)
        {
            _reliefService = reliefService;
            _legendService = legendService;
            _annotationService = new SmartIndustryHostAnnotationService(environment);
        }

        public void ShowPanel()
        {
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new ZwCadSmartIndustryDialog(this);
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
