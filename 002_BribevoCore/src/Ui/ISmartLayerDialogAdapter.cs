/*
 * A layer dialog passes the same keyword string to suggestions, the drawing-target preview, the
 * panel summary and ExecuteAction, which also takes the chosen action.
 */
using System.Collections.Generic;
using Bribevo.Core.Layers;

namespace Bribevo.Core.Ui
{
    public interface ISmartLayerDialogAdapter
    {
        IReadOnlyList<SmartLayerActionDefinition> GetActions();

        IReadOnlyList<string> FindSuggestedLayerNames(string keyword);

        string PreviewLayerDrawingTarget(string keyword);

        string BuildPanelSummary(string keyword);

        void ExecuteAction(SmartLayerAction action, string keyword);

        string GetHostName();
    }
}
