/*
 * Keeps economic summary rows for all drawings in one JSON file in the runtime data directory, and
 * reads and writes the whole file with DataContractJsonSerializer. Every public call reloads the
 * file and caches nothing between calls. ReplaceDrawingRows filters the loaded list and writes it
 * back through SaveAll. The first load creates the file empty if it is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using Bribevo.Core.Printing;

namespace Bribevo.Core.GeneralPlan
{
    public sealed class GeneralPlanEconomicSummaryStore
    {
        /// <summary>
        /// The directory is resolved when the instance is constructed and is kept for the
        /// instance's lifetime.
        /// </summary>
        private readonly string _path = Path.Combine(
            SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(),
            "generalplan-economic-summary.json");

        public IReadOnlyList<GeneralPlanEconomicSummaryRow> LoadAll()
        {
            if (!File.Exists(_path))
            {
                // Writing an empty list here means later loads find a valid file instead of taking
                // this branch again.
                SaveAll(Array.Empty<GeneralPlanEconomicSummaryRow>());
                return Array.Empty<GeneralPlanEconomicSummaryRow>();
            }

            using (var stream = File.OpenRead(_path))
            {
                var serializer = new DataContractJsonSerializer(typeof(List<GeneralPlanEconomicSummaryRow>));
                // A null result from ReadObject becomes an empty list, and rows come back sorted
                // by SortOrder rather than in file order.
                return (serializer.ReadObject(stream) as List<GeneralPlanEconomicSummaryRow> ?? new List<GeneralPlanEconomicSummaryRow>())
                    .OrderBy(item => item.SortOrder)
                    .ToList();
            }
        }

        public IReadOnlyList<GeneralPlanEconomicSummaryRow> LoadByDrawing(string drawingKey)
        {
            return LoadAll()
                .Where(item => string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.SortOrder)
                .ToList();
        }

        public void ReplaceDrawingRows(string drawingKey, IReadOnlyList<GeneralPlanEconomicSummaryRow> rows)
        {
            // Every row of the drawing is dropped before the new ones are appended, so null or an
            // empty list deletes that drawing's rows. The appended rows take their place by
            // SortOrder on the next load.
            var items = LoadAll()
                .Where(item => !string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (rows != null)
            {
                // Null entries in the incoming list are skipped rather than written.
                items.AddRange(rows.Where(item => item != null));
            }

            SaveAll(items);
        }

        private void SaveAll(IReadOnlyList<GeneralPlanEconomicSummaryRow> rows)
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // File.Create truncates any existing file before the list is written.
            using (var stream = File.Create(_path))
            {
                var serializer = new DataContractJsonSerializer(typeof(List<GeneralPlanEconomicSummaryRow>));
                serializer.WriteObject(stream, (rows ?? Array.Empty<GeneralPlanEconomicSummaryRow>()).ToList());
            }
        }
    }
}
