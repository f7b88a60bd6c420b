/*
 * Connects the shared explosion-relief dialog base to the GstarCAD relief service. The private
 * Adapter passes hazard-option lookups and calculations straight to the service and reports a
 * fixed host name. The service is stored without a null check, so a null service only fails at the
 * first forwarded call.
 */
using System.Collections.Generic;
using Bribevo.Core.Industry;
using Bribevo.Core.Ui;

namespace Bribevo.Host.GstarCAD
{
    internal sealed class GcadCadIndustrialExplosionReliefDialog : IndustrialExplosionReliefDialogBase
    {
        public GcadCadIndustrialExplosionReliefDialog(GcadCadIndustrialExplosionReliefService service)
            : base(new Adapter(service))
        {
        }

        private sealed class Adapter : IIndustrialExplosionReliefDialogAdapter
        {
            private readonly GcadCadIndustrialExplosionReliefService _service;

            public Adapter(GcadCadIndustrialExplosionReliefService service)
            {
                _service = service;
            }

            public IReadOnlyList<IndustrialExplosionHazardOption> GetHazardOptions()
            {
                return _service.GetHazardOptions();
            }

            public IndustrialExplosionReliefResult Calculate(IndustrialExplosionReliefInput input)
            {
                return _service.Calculate(input);
            }

            public string GetHostName()
            {
                return "GstarCAD";
            }
        }
    }
}
