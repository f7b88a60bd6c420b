using Bribevo.Core.Ui;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// Only wires the AutoCAD service into the shared industry dialog base.
    /// </summary>
    internal sealed class AutoCadSmartIndustryDialog : SmartIndustryDialogBase
    {
        public AutoCadSmartIndustryDialog(AutoCadSmartIndustryService service)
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
            public string GetHostName() => "AutoCAD";
        }
    }
}
