/*
 * Keeps per-building entry data (floor count, floor heights, fire category and resistance level,
 * H1 and H2) for general-plan drawings in one JSON file under the runtime data directory. Records
 * are keyed by drawing key plus building name, and both are compared case-insensitively. Every
 * public method starts with LoadAll, which creates an empty file when none exists, and each write
 * rewrites the whole list through SaveAll after serializing it in memory. LoadByDrawingAndName
 * returns a fresh unsaved record when nothing matches, and Save is what inserts or updates it.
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
    public sealed class GeneralPlanBuildingEntryRecord
    {
        [DataMember(Order = 1)] public string DrawingKey { get; set; } = string.Empty;
        [DataMember(Order = 2)] public string BuildingName { get; set; } = string.Empty;
        [DataMember(Order = 3)] public int FloorCount { get; set; }
        [DataMember(Order = 4)] public double FirstFloorHeight { get; set; }
        [DataMember(Order = 5)] public int StandardFloorStart { get; set; }
        [DataMember(Order = 6)] public int StandardFloorEnd { get; set; }
        [DataMember(Order = 7)] public double StandardFloorHeight { get; set; }
        [DataMember(Order = 8)] public double RoofHeight { get; set; }
        [DataMember(Order = 9)] public string FireCategory { get; set; } = string.Empty;
        /// <summary>
        /// This is the default only for records built in code. Records read from JSON keep whatever
        /// the file holds, because the serializer does not run this initializer.
        /// </summary>
        [DataMember(Order = 10)] public string FireResistanceLevel { get; set; } = "\u4e8c\u7ea7";
        [DataMember(Order = 11)] public double H1 { get; set; }
        [DataMember(Order = 12)] public double H2 { get; set; }
        [DataMember(Order = 13)] public DateTime UpdatedAt { get; set; }
    }

    public sealed class GeneralPlanBuildingEntryStore
    {
        private readonly string _path = Path.Combine(
            SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(),
            "generalplan-building-entries.json");

        public IReadOnlyList<GeneralPlanBuildingEntryRecord> LoadAll()
        {
            if (!File.Exists(_path)) { SaveAll(Array.Empty<GeneralPlanBuildingEntryRecord>()); return Array.Empty<GeneralPlanBuildingEntryRecord>(); }
            // Records are sorted oldest first by UpdatedAt, the reverse of the batch-group store's
            // order.
            using (var stream = File.OpenRead(_path))
                return (new DataContractJsonSerializer(typeof(List<GeneralPlanBuildingEntryRecord>)).ReadObject(stream) as List<GeneralPlanBuildingEntryRecord> ?? new List<GeneralPlanBuildingEntryRecord>()).OrderBy(item => item.UpdatedAt).ToList();
        }

        /// <summary>
        /// The result is re-sorted by BuildingName with an ordinal case-insensitive comparer, which
        /// replaces the UpdatedAt order from LoadAll.
        /// </summary>
        public IReadOnlyList<GeneralPlanBuildingEntryRecord> LoadByDrawing(string drawingKey)
            => LoadAll().Where(item => string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.BuildingName, StringComparer.OrdinalIgnoreCase)
                .ToList();

        public GeneralPlanBuildingEntryRecord LoadByDrawingAndName(string drawingKey, string buildingName)
        {
            var record = LoadAll().FirstOrDefault(item =>
                string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.BuildingName ?? string.Empty, buildingName ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            // With no match, a new record carries only the two keys and default values, and it is
            // not written until it is passed to Save.
            if (record == null)
                record = new GeneralPlanBuildingEntryRecord { DrawingKey = drawingKey ?? string.Empty, BuildingName = buildingName ?? string.Empty };
            return record;
        }

        public void Save(GeneralPlanBuildingEntryRecord record)
        {
            // Blank keys are rejected silently, so a record fresh from LoadByDrawingAndName with
            // an empty name is never stored.
            if (record == null || string.IsNullOrWhiteSpace(record.DrawingKey) || string.IsNullOrWhiteSpace(record.BuildingName)) return;
            var items = LoadAll().ToList();
            // Unlike the other lookups, this one does not coalesce nulls, so a stored record with
            // a null key or name never matches.
            var matched = items.FirstOrDefault(item => string.Equals(item.DrawingKey, record.DrawingKey, StringComparison.OrdinalIgnoreCase) &&
                                                       string.Equals(item.BuildingName, record.BuildingName, StringComparison.OrdinalIgnoreCase));
            // A new record is stored as the same instance that was passed in. An existing one
            // keeps its own DrawingKey and BuildingName casing and takes the other eleven members,
            // so any new data member must also be copied here or its update is lost.
            if (matched == null) items.Add(record);
            else
            {
                matched.FloorCount = record.FloorCount;
                matched.FirstFloorHeight = record.FirstFloorHeight;
                matched.StandardFloorStart = record.StandardFloorStart;
                matched.StandardFloorEnd = record.StandardFloorEnd;
                matched.StandardFloorHeight = record.StandardFloorHeight;
                matched.RoofHeight = record.RoofHeight;
                matched.FireCategory = record.FireCategory;
                matched.FireResistanceLevel = record.FireResistanceLevel;
                matched.H1 = record.H1;
                matched.H2 = record.H2;
                matched.UpdatedAt = record.UpdatedAt;
            }
            SaveAll(items);
        }

        public void RemoveByDrawingAndName(string drawingKey, string buildingName)
        {
            if (string.IsNullOrWhiteSpace(drawingKey) || string.IsNullOrWhiteSpace(buildingName)) return;
            var items = LoadAll().ToList();
            var removed = items.RemoveAll(item => string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                                                  string.Equals(item.BuildingName ?? string.Empty, buildingName ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            // The file is rewritten only when at least one record matched.
            if (removed > 0) SaveAll(items);
        }

        private void SaveAll(IReadOnlyList<GeneralPlanBuildingEntryRecord> records)
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(List<GeneralPlanBuildingEntryRecord>)).WriteObject(stream, (records ?? Array.Empty<GeneralPlanBuildingEntryRecord>()).ToList());
                File.WriteAllBytes(_path, stream.ToArray());
            }
        }
    }
}
