using System.Collections.Generic;

namespace Bribevo.Cad.Abstractions
{
    /// <summary>
    /// Null means cancelled or not found.
    /// </summary>
    public interface ICadSelectionService
    {
        string PromptForEntityLayerName(string promptMessage);

        CadSelectedEntityInfo PromptForEntityInfo(string promptMessage);

        CadSelectedEntityInfo PromptForTextInfo(string promptMessage, bool allowMultipleSelection);

        IReadOnlyList<CadSelectedEntityInfo> GetEntityInfosByLayer(string layerName);

        CadSelectedEntityInfo GetEntityInfoByHandle(string handle);
    }
}
