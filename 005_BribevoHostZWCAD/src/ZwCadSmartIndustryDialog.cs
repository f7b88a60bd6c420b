using Bribevo.Core.Ui;

namespace Bribevo.Host.ZWCAD
{
    /// <summary>
    /// Only wires the ZWCAD service into the shared industry dialog base.
    /// </summary>
    internal sealed class ZwCadSmartIndustryDialog : SmartIndustryDialogBase
    {
        public ZwCadSmartIndustryDialog(ZwCadSmartIndustryService service)
            : base(new Adapter(service))
        {
        }

        /// <summary>
        /// Forwards each tool button straight to the matching service call without checks.
        /// </summary>
        private sealed class Adapter : ISmartIndustryDialogAdapter
        {
            private readonly ZwCadSmartIndustryService _service;

            public Adapter(ZwCadSmartIndustryService service)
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
            public string GetHostName() => "ZWCAD";
        }
    }
}
