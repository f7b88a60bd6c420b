using Bribevo.Core.Industry;

#if GSTARCAD
using AutoCadHostEnvironment = Bribevo.Host.GstarCAD.GcadCadHostEnvironment;
using AutoCadIndustrialExplosionReliefService = Bribevo.Host.GstarCAD.GcadCadIndustrialExplosionReliefService;
using AutoCadSmartLegendService = Bribevo.Host.GstarCAD.GcadCadSmartLegendService;
using AutoCadSmartIndustryDialog = Bribevo.Host.GstarCAD.GcadCadSmartIndustryDialog;
#elif ZWCAD
using AutoCadHostEnvironment = Bribevo.Host.ZWCAD.ZwCadHostEnvironment;
using AutoCadIndustrialExplosionReliefService = Bribevo.Host.ZWCAD.ZwCadIndustrialExplosionReliefService;
using AutoCadSmartLegendService = Bribevo.Host.ZWCAD.ZwCadSmartLegendService;
using AutoCadSmartIndustryDialog = Bribevo.Host.ZWCAD.ZwCadSmartIndustryDialog;
#endif

#if GSTARCAD
namespace Bribevo.Host.GstarCAD
#elif ZWCAD
namespace Bribevo.Host.ZWCAD
#else
namespace Bribevo.Host.AutoCAD
#endif
{
    /// <summary>
    /// The industry hub of each host (GstarCAD and ZWCAD build this file under their define): each
    /// tool opens through the service that carries it.
    /// </summary>
#if GSTARCAD
    internal sealed class GcadCadSmartIndustryService
#elif ZWCAD
    internal sealed class ZwCadSmartIndustryService
#else
    internal sealed class AutoCadSmartIndustryService
#endif
    {
        /// <summary>
        /// One hub shared by every service instance; recreated only after it has been disposed.
        /// </summary>
        private static AutoCadSmartIndustryDialog _dialog;
        private readonly AutoCadIndustrialExplosionReliefService _reliefService;
        private readonly AutoCadSmartLegendService _legendService;
        private readonly SmartIndustryHostAnnotationService _annotationService;

#if GSTARCAD
        public GcadCadSmartIndustryService(AutoCadHostEnvironment environment, AutoCadIndustrialExplosionReliefService reliefService, AutoCadSmartLegendService legendService)
#elif ZWCAD
        public ZwCadSmartIndustryService(AutoCadHostEnvironment environment, AutoCadIndustrialExplosionReliefService reliefService, AutoCadSmartLegendService legendService)
#else
        public AutoCadSmartIndustryService(AutoCadHostEnvironment environment, AutoCadIndustrialExplosionReliefService reliefService, AutoCadSmartLegendService legendService)
#endif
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
