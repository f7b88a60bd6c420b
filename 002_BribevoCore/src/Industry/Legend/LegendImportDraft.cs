/*
 * Collects what is known about a CAD entity being imported as a legend: a suggested name, a
 * standard code defaulting to HG20519, and the source layer, entity type, handle, drawing path and
 * summary.
 */
using System.Runtime.Serialization.Json;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;

namespace Bribevo.Core.Industry.Legend
{
    public sealed class LegendImportDraft
    {
        public string SuggestedName { get; set; } = string.Empty;
        public string StandardCode { get; set; } = "HG20519";
        public string SourceLayerName { get; set; } = string.Empty;
        public string SourceEntityType { get; set; } = string.Empty;
        public string SourceHandle { get; set; } = string.Empty;
        public string SourceDrawingPath { get; set; } = string.Empty;
        public string SourceSummary { get; set; } = string.Empty;
    }
}
