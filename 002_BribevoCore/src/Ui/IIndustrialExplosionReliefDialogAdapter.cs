/*
 * Lets a relief dialog fetch hazard options, pass an input to Calculate and get a result back, and
 * show the host name.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Bribevo.Core.Ui
{
    public interface IIndustrialExplosionReliefDialogAdapter
    {
        IReadOnlyList<Bribevo.Core.Industry.IndustrialExplosionHazardOption> GetHazardOptions();

        Bribevo.Core.Industry.IndustrialExplosionReliefResult Calculate(Bribevo.Core.Industry.IndustrialExplosionReliefInput input);

        string GetHostName();
    }
}
