/*
 * Connects the shared industrial explosion relief dialog to the ZWCAD calculation service. A
 * private adapter passes hazard options and calculations straight through to that service and
 * always reports the host name as ZWCAD.
 */
using System.Collections.Generic;
using Bribevo.Core.Industry;
using Bribevo.Core.Ui;

namespace Bribevo.Host.ZWCAD
{
    internal sealed class ZwCadIndustrialExplosionReliefDialog : IndustrialExplosionReliefDialogBase
    {
        public ZwCadIndustrialExplosionReliefDialog(ZwCadIndustrialExplosionReliefService service)
            : base(new HostAdapter(service))
        {
        }

        /// <summary>
        /// Holds the service passed to the dialog. Each call forwards to it without validating or
        /// caching.
        /// </summary>
        private sealed class HostAdapter : IIndustrialExplosionReliefDialogAdapter
        {
            private readonly ZwCadIndustrialExplosionReliefService _service;

            public HostAdapter(ZwCadIndustrialExplosionReliefService service)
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
                return "ZWCAD";
            }
        }
    }
}
