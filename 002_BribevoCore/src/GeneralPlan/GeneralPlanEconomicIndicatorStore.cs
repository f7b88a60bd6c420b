/*
 * Keeps economic-indicator rows for general-plan drawings (per-building areas, floor count, source
 * handle and layer) as one JSON list under the runtime data directory. Reads go through LoadAll,
 * which creates an empty file on first use and orders rows by SequenceNumber and then by building
 * name. ReplaceDrawingItems swaps out one drawing's rows as a whole and rewrites the entire file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Bribevo.Core.Printing;

namespace Bribevo.Core.GeneralPlan
{
    [DataContract]
    public sealed class GeneralPlanEconomicIndicatorItem
    {
        [DataMember(Order = 1)] public string DrawingKey { get; set; } = string.Empty;
        [DataMember(Order = 2)] public int SequenceNumber { get; set; }
        [DataMember(Order = 3)] public string BuildingName { get; set; } = string.Empty;
        [DataMember(Order = 4)] public string FireCategory { get; set; } = string.Empty;
        [DataMember(Order = 5)] public double OccupiedArea { get; set; }
        [DataMember(Order = 6)] public double FirstFloorArea { get; set; }
        [DataMember(Order = 7)] public double SecondFloorArea { get; set; }
        [DataMember(Order = 8)] public double ThirdFloorArea { get; set; }
        [DataMember(Order = 9)] public double StandardFloorArea { get; set; }
        [DataMember(Order = 10)] public double TopFloorArea { get; set; }
        [DataMember(Order = 11)] public double MachineRoomArea { get; set; }
        [DataMember(Order = 12)] public double TotalBuildingArea { get; set; }
        [DataMember(Order = 13)] public double TotalPlotArea { get; set; }
        [DataMember(Order = 14)] public int FloorCount { get; set; }
        [DataMember(Order = 15)] public string SourceHandle { get; set; } = string.Empty;
        [DataMember(Order = 16)] public string LayerName { get; set; } = string.Empty;
        [DataMember(Order = 17)] public string Category { get; set; } = string.Empty;
        [DataMember(Order = 18)] public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// This member is ignored by the serializer and never written, so every row read back has
        /// it false, and a summary row passed to ReplaceDrawingItems comes back as an ordinary row.
        /// </summary>
        [IgnoreDataMember] public bool IsSummaryRow { get; set; }
    }

    public sealed class GeneralPlanEconomicIndicatorStore
    {
        private readonly string _path = Path.Combine(
            SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(),
            "generalplan-economic-indicators.json");

        public IReadOnlyList<GeneralPlanEconomicIndicatorItem> LoadAll()
        {
            // On first access an empty array is written, so the file exists afterwards.
            if (!File.Exists(_path))
            {
                SaveAll(Array.Empty<GeneralPlanEconomicIndicatorItem>());
                return Array.Empty<GeneralPlanEconomicIndicatorItem>();
            }

            using (var stream = File.OpenRead(_path))
            {
                // The ordering is stable, so rows with equal SequenceNumber and names that differ
                // only in case keep their file order; UpdatedAt plays no part.
                return (new DataContractJsonSerializer(typeof(List<GeneralPlanEconomicIndicatorItem>))
                            .ReadObject(stream) as List<GeneralPlanEconomicIndicatorItem>
                        ?? new List<GeneralPlanEconomicIndicatorItem>())
                    .OrderBy(item => item.SequenceNumber)
                    .ThenBy(item => item.BuildingName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        /// <summary>
        /// Applies the same ordering as LoadAll to the filtered subset; a null key selects rows
        /// whose DrawingKey is null or empty.
        /// </summary>
        public IReadOnlyList<GeneralPlanEconomicIndicatorItem> LoadByDrawing(string drawingKey)
            => LoadAll()
                .Where(item => string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.SequenceNumber)
                .ThenBy(item => item.BuildingName, StringComparer.OrdinalIgnoreCase)
                .ToList();

        public void ReplaceDrawingItems(string drawingKey, IReadOnlyList<GeneralPlanEconomicIndicatorItem> items)
        {
            var all = LoadAll().ToList();
            // Every row of this drawing is removed first, so passing null or an empty list clears
            // the drawing.
            all.RemoveAll(item => string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            // Null entries are dropped, and the rest are appended as given, with whatever
            // DrawingKey and SequenceNumber they carry.
            if (items != null) all.AddRange(items.Where(item => item != null));
            SaveAll(all);
        }

        private void SaveAll(IReadOnlyList<GeneralPlanEconomicIndicatorItem> items)
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(List<GeneralPlanEconomicIndicatorItem>))
                    .WriteObject(stream, (items ?? Array.Empty<GeneralPlanEconomicIndicatorItem>()).ToList());
                File.WriteAllBytes(_path, stream.ToArray());
            }
        }
    }
}
