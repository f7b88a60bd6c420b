using System.Collections.Generic;

namespace Bribevo.Cad.Abstractions
{
    public interface ICadLayerService
    {
        void OpenNativeLayerManager();

        IReadOnlyList<CadLayerSnapshot> GetLayers();

        IReadOnlyCollection<string> GetUsedLayerNames();

        /// <summary>
        /// Returns how many layers were created.
        /// </summary>
        int EnsureLayers(IEnumerable<CadLayerDefinition> definitions);

        bool EnsureLayer(CadLayerDefinition definition);

        string GetCurrentLayer();

        bool SetCurrentLayer(string layerName);

        int SetLayerLocked(IEnumerable<string> layerNames, bool locked);

        int DeleteUnusedLayers(IEnumerable<string> protectedLayerNames);

        bool TurnOffLayer(string layerName);

        bool IsolateLayer(string layerName);

        int TurnOnAllLayers();
    }
}
