/*
 * Plain data holders for the output of a smart color plan recognition pass: plot polygon records,
 * a count of unrecognized items, layer geometry, text labels, parcel rows and messages, with every
 * list starting empty rather than null.
 */
using System.Collections.Generic;

namespace Bribevo.Host.AutoCAD
{
    internal sealed class AutoCadSmartColorPlanRecognitionResult
    {
        public List<PlotPolygonRecord> PlotPolygons { get; set; } = new List<PlotPolygonRecord>();

        public int UnrecognizedCount { get; set; }

        public List<Bribevo.Core.SmartRender.SmartColorPlanCadLayerGeometry> LayerGeometries { get; set; } = new List<Bribevo.Core.SmartRender.SmartColorPlanCadLayerGeometry>();

        public List<Bribevo.Core.SmartRender.SmartColorPlanTextLabel> TextLabels { get; set; } = new List<Bribevo.Core.SmartRender.SmartColorPlanTextLabel>();

        public List<AutoCadSmartColorPlanModelService.ParcelResultRow> ParcelRows { get; set; } = new List<AutoCadSmartColorPlanModelService.ParcelResultRow>();

        /// <summary>
        /// Get-only, so callers append to this one list but cannot replace it.
        /// </summary>
        public List<string> Messages { get; } = new List<string>();
    }

    internal sealed class PlotPolygonRecord
    {
        /// <summary>
        /// No initializer, so this stays null until assigned, unlike the lists.
        /// </summary>
        public Bribevo.Core.SmartRender.PlotPolygon Polygon { get; set; }

        public string LayerName { get; set; }

        public List<string> SourceHandles { get; set; } = new List<string>();
    }
}
