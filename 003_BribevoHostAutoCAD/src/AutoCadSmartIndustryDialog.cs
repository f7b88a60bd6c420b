using Bribevo.Core.Ui;
#if GSTARCAD
using AutoCadSmartIndustryService = Bribevo.Host.GstarCAD.GcadCadSmartIndustryService;
#elif ZWCAD
using AutoCadSmartIndustryService = Bribevo.Host.ZWCAD.ZwCadSmartIndustryService;
#endif

// GstarCAD and ZWCAD build this file too, under their define.
#if GSTARCAD
namespace Bribevo.Host.GstarCAD
#elif ZWCAD
namespace Bribevo.Host.ZWCAD
#else
namespace Bribevo.Host.AutoCAD
#endif
{
    /// <summary>
    /// Only wires this host's service into the shared industry dialog base.
    /// </summary>
#if GSTARCAD
    internal sealed class GcadCadSmartIndustryDialog : SmartIndustryDialogBase
    {
        public GcadCadSmartIndustryDialog(AutoCadSmartIndustryService service)
#elif ZWCAD
    internal sealed class ZwCadSmartIndustryDialog : SmartIndustryDialogBase
    {
        public ZwCadSmartIndustryDialog(AutoCadSmartIndustryService service)
#else
    internal sealed class AutoCadSmartIndustryDialog : SmartIndustryDialogBase
    {
        public AutoCadSmartIndustryDialog(AutoCadSmartIndustryService service)
#endif
            : base(new Adapter(service))
        {
        }

        /// <summary>
        /// Forwards each tool button straight to the matching service call without checks.
        /// </summary>
        private sealed class Adapter : ISmartIndustryDialogAdapter
        {
            private readonly AutoCadSmartIndustryService _service;

            public Adapter(AutoCadSmartIndustryService service)
            {
                _service = service;
            }

            public void OpenIndustrialRelief() => _service.OpenIndustrialRelief();
            public void OpenSmartLegend() => _service.OpenSmartLegend();
            public void OpenExplosionHazardZone() => _service.OpenExplosionHazardZone();
            public void OpenEquipmentTagging() => _service.OpenEquipmentTagging();
            public void OpenPipelineNumbering() => _service.OpenPipelineNumbering();
            public void OpenNozzleOrientation() => _service.OpenNozzleOrientation();
            /// <summary>
            /// Fixed host name the shared dialog can show; it does not depend on the service.
            /// </summary>
#if GSTARCAD
            public string GetHostName() => "GstarCAD";
#elif ZWCAD
            public string GetHostName() => "ZWCAD";
#else
            public string GetHostName() => "AutoCAD";
#endif
        }
    }
}
