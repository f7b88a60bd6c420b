using Bribevo.Core.Ui;

namespace Bribevo.Host.GstarCAD
{
    /// <summary>
    /// Only wires the GstarCAD service into the shared industry dialog base.
    /// </summary>
    internal sealed class GcadCadSmartIndustryDialog : SmartIndustryDialogBase
    {
        public GcadCadSmartIndustryDialog(GcadCadSmartIndustryService service)
            : base(new Adapter(service))
        {
        }

        /// <summary>
        /// Forwards each tool button straight to the matching service call without checks.
        /// </summary>
        private sealed class Adapter : ISmartIndustryDialogAdapter
        {
            private readonly GcadCadSmartIndustryService _service;

            public Adapter(GcadCadSmartIndustryService service)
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
            public string GetHostName() => "GstarCAD";
        }
    }
}
