/*
 * Stores at most one preference record per drawing key in a single JSON file. A record holds the
 * text layer, project name and key, standard summary, last source layer and building entry, and
 * the distance-review settings with four directional retreat values. LoadByDrawing returns the
 * stored record or a fresh unsaved default. Save inserts or overwrites by drawing key and then
 * rewrites the whole file. Each call reloads the file, so edits to a returned record persist only
 * once they are passed to Save.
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
    /// <summary>
    /// Members are read back by name, and the data contract serializer skips initializers, so a
    /// member missing from the JSON arrives as null or zero rather than empty.
    /// </summary>
    [DataContract]
    public sealed class GeneralPlanPreferenceRecord
    {
        [DataMember(Order = 1)]
        public string DrawingKey { get; set; } = string.Empty;

        [DataMember(Order = 2)]
        public string PreferredTextLayer { get; set; } = string.Empty;

        [DataMember(Order = 3)]
        public string ProjectName { get; set; } = string.Empty;

        [DataMember(Order = 4)]
        public string ProjectKey { get; set; } = string.Empty;

        [DataMember(Order = 5)]
        public string StandardSummary { get; set; } = string.Empty;

        [DataMember(Order = 6)]
        public string LastExistingSourceLayer { get; set; } = string.Empty;

        /// <summary>
        /// This is the sort key for LoadAll. Save copies it from the caller and never stamps the
        /// time itself.
        /// </summary>
        [DataMember(Order = 7)]
        public DateTime UpdatedAt { get; set; }

        [DataMember(Order = 8)]
        public string LastBuildingEntryName { get; set; } = string.Empty;

        /// <summary>
        /// Kept as one string; this store neither splits nor checks it.
        /// </summary>
        [DataMember(Order = 9)]
        public string DistanceReviewStandardIds { get; set; } = string.Empty;

        /// <summary>
        /// The four retreat values are stored and copied as given, and no unit or sign is checked
        /// here.
        /// </summary>
        [DataMember(Order = 10)]
        public double DistanceReviewRetreatEast { get; set; }

        [DataMember(Order = 11)]
        public double DistanceReviewRetreatSouth { get; set; }

        [DataMember(Order = 12)]
        public double DistanceReviewRetreatWest { get; set; }

        [DataMember(Order = 13)]
        public double DistanceReviewRetreatNorth { get; set; }
    }

    public sealed class GeneralPlanPreferenceStore
    {
        private readonly string _path = Path.Combine(
            SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(),
            "generalplan-preferences.json");

        public IReadOnlyList<GeneralPlanPreferenceRecord> LoadAll()
        {
            if (!File.Exists(_path))
            {
                // The file is created empty so that later loads read it instead of taking this
                // branch.
                SaveAll(Array.Empty<GeneralPlanPreferenceRecord>());
                return Array.Empty<GeneralPlanPreferenceRecord>();
            }

            using (var stream = File.OpenRead(_path))
            {
                var serializer = new DataContractJsonSerializer(typeof(List<GeneralPlanPreferenceRecord>));
                // Records are sorted by ascending UpdatedAt. If two records shared a drawing key,
                // LoadByDrawing would return the one updated earliest.
                return (serializer.ReadObject(stream) as List<GeneralPlanPreferenceRecord> ?? new List<GeneralPlanPreferenceRecord>())
                    .OrderBy(item => item.UpdatedAt)
                    .ToList();
            }
        }

        public GeneralPlanPreferenceRecord LoadByDrawing(string drawingKey)
        {
            // Null and empty keys match each other here, unlike in Save.
            var record = LoadAll().FirstOrDefault(item =>
                string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            if (record == null)
            {
                // The default for an unknown drawing takes its ProjectKey from the drawing key. It
                // is not written to the file until passed to Save.
                record = new GeneralPlanPreferenceRecord
                {
                    DrawingKey = drawingKey ?? string.Empty,
                    ProjectKey = drawingKey ?? string.Empty
                };
            }

            return record;
        }

        public void Save(GeneralPlanPreferenceRecord record)
        {
            if (record == null)
            {
                return;
            }

            var records = LoadAll().ToList();
            // DrawingKey is matched case-insensitively without null folding, so a null key matches
            // only a stored null.
            var existing = records.FirstOrDefault(item =>
                string.Equals(item.DrawingKey, record.DrawingKey, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                records.Add(record);
            }
            else
            {
                // Every member except DrawingKey is overwritten, blank values included, so Save
                // replaces the stored values rather than merging into them.
                existing.PreferredTextLayer = record.PreferredTextLayer;
                existing.ProjectName = record.ProjectName;
                existing.ProjectKey = record.ProjectKey;
                existing.StandardSummary = record.StandardSummary;
                existing.LastExistingSourceLayer = record.LastExistingSourceLayer;
                existing.LastBuildingEntryName = record.LastBuildingEntryName;
                existing.DistanceReviewStandardIds = record.DistanceReviewStandardIds;
                existing.DistanceReviewRetreatEast = record.DistanceReviewRetreatEast;
                existing.DistanceReviewRetreatSouth = record.DistanceReviewRetreatSouth;
                existing.DistanceReviewRetreatWest = record.DistanceReviewRetreatWest;
                existing.DistanceReviewRetreatNorth = record.DistanceReviewRetreatNorth;
                existing.UpdatedAt = record.UpdatedAt;
            }

            SaveAll(records);
        }

        private void SaveAll(IReadOnlyList<GeneralPlanPreferenceRecord> records)
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Serializing into memory first means the file is opened only after WriteObject has
            // finished, so an exception during serialization leaves the previous file in place.
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(List<GeneralPlanPreferenceRecord>));
                serializer.WriteObject(stream, (records ?? Array.Empty<GeneralPlanPreferenceRecord>()).ToList());
                File.WriteAllBytes(_path, stream.ToArray());
            }
        }
    }
}
