/*
 * Hosts the shared industrial explosion relief dialog in AutoCAD. It hands the dialog base an
 * adapter that forwards hazard options and calculations to the AutoCAD service and reports a fixed
 * host name. The base dialog sees only the adapter interface and reaches the service only through
 * it.
 */
using System.Collections.Generic;
using Bribevo.Core.Industry;
using Bribevo.Core.Ui;

namespace Bribevo.Host.AutoCAD
{
    internal sealed class AutoCadIndustrialExplosionReliefDialog : IndustrialExplosionReliefDialogBase
    {
        public AutoCadIndustrialExplosionReliefDialog(AutoCadIndustrialExplosionReliefService service)
            : base(new Adapter(service))
        {
        }

        private sealed class Adapter : IIndustrialExplosionReliefDialogAdapter
        {
            /// <summary>
            /// Kept for the adapter's lifetime. Each call is forwarded directly, with no caching or
            /// conversion of inputs or results.
            /// </summary>
            private readonly AutoCadIndustrialExplosionReliefService _service;

            public Adapter(AutoCadIndustrialExplosionReliefService service)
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

            /// <summary>
            /// Constant host name for this adapter.
            /// </summary>
            public string GetHostName()
            {
                return "AutoCAD";
            }
        }
    }
}
