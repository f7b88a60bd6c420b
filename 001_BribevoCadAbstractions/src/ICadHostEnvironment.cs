namespace Bribevo.Cad.Abstractions
{
    public interface ICadHostEnvironment
    {
        HostCadPlatform Platform { get; }

        /// <summary>
        /// "Unknown" when the host reports no version.
        /// </summary>
        string HostVersion { get; }

        /// <summary>
        /// Empty, never null, when no drawing is open or it has never been saved.
        /// </summary>
        string CurrentDrawingPath { get; }

        string CurrentDrawingName { get; }

        ICadCommandExecutor CommandExecutor { get; }

        ICadMessageService MessageService { get; }

        ICadLayerService LayerService { get; }

        ICadSelectionService SelectionService { get; }

        ICadDraftingService DraftingService { get; }

        ICadInputService InputService { get; }
    }
}
