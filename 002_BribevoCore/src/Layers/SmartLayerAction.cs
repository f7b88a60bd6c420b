/*
 * Numbers each layer command, with None as zero; ExecuteAction receives one of these values
 * together with a keyword.
 */
using System.Runtime.Serialization.Json;

namespace Bribevo.Core.Layers
{
    public enum SmartLayerAction
    {
        None = 0,
        OpenNativeManager = 1,
        EnsurePluginLayers = 2,
        EnsureSingleBuildingLayers = 3,
        LayerDrawing = 4,
        CleanUnusedLayers = 5,
        LockSelectedLayer = 6,
        UnlockAllLayers = 7,
        UnlockSelectedLayer = 8,
        TurnOffSelectedLayer = 9,
        IsolateSelectedLayer = 10,
        TurnOnAllLayers = 11,
        LayerOutput = 12
    }
}
