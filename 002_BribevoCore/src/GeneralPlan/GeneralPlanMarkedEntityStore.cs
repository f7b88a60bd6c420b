/*
 * Keeps a per-drawing list of marked CAD entities in one JSON file, each with names, category,
 * handle, type, bounding values and an optional outline. Every public method loads the whole file
 * through LoadAll, changes the list in memory and writes it all back with SaveAll, so nothing is
 * cached between calls. AddOrUpdate matches an existing record by entity handle and then by layer
 * plus display name. AddOrReplaceByDisplayName matches by display name alone. Both update the
 * match in place or append the new record. GeneralPlanMarkSummaryItem is a plain holder with many
 * of the same fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;

namespace Bribevo.Core.GeneralPlan
{
    /// <summary>
    /// Order fixes the member order in the written JSON. The data contract serializer does not run
    /// property initializers when reading, so a member absent from the file comes back null. For
    /// that reason the lookups below fold null keys to empty where they compare them.
    /// </summary>
    [DataContract]
    public sealed class GeneralPlanMarkedEntityRecord
    {
        [DataMember(Order = 1)]
        public string DrawingKey { get; set; } = string.Empty;

        [DataMember(Order = 2)]
        public string LayerName { get; set; } = string.Empty;

        [DataMember(Order = 3)]
        public string DisplayName { get; set; } = string.Empty;

        [DataMember(Order = 4)]
        public string Category { get; set; } = string.Empty;

        [DataMember(Order = 5)]
        public string EntityHandle { get; set; } = string.Empty;

        [DataMember(Order = 6)]
        public string EntityType { get; set; } = string.Empty;

        /// <summary>
        /// Also serves as the sort key, because LoadAll returns records in ascending MarkedAt
        /// order.
        /// </summary>
        [DataMember(Order = 7)]
        public DateTime MarkedAt { get; set; }

        /// <summary>
        /// The four bounds are plain numbers. HasExtents is stored beside them and copied with
        /// them, but this file never derives it from them.
        /// </summary>
        [DataMember(Order = 8)]
        public double MinX { get; set; }

        [DataMember(Order = 9)]
        public double MinY { get; set; }

        [DataMember(Order = 10)]
        public double MaxX { get; set; }

        [DataMember(Order = 11)]
        public double MaxY { get; set; }

        [DataMember(Order = 12)]
        public bool HasExtents { get; set; }

        /// <summary>
        /// Both update paths rebuild this list from the incoming X and Y values and drop null
        /// entries.
        /// </summary>
        [DataMember(Order = 13)]
        public List<CadPoint> OutlinePoints { get; set; } = new List<CadPoint>();

        [DataMember(Order = 14)]
        public bool IsClosedOutline { get; set; }
    }

    public sealed class GeneralPlanMarkedEntityStore
    {
        private readonly string _path = Path.Combine(
            SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(),
            "generalplan-marked-entities.json");

        public IReadOnlyList<GeneralPlanMarkedEntityRecord> LoadAll()
        {
            if (!File.Exists(_path))
            {
                SaveAll(Array.Empty<GeneralPlanMarkedEntityRecord>());
                return Array.Empty<GeneralPlanMarkedEntityRecord>();
            }

            using (var stream = File.OpenRead(_path))
            {
                var serializer = new DataContractJsonSerializer(typeof(List<GeneralPlanMarkedEntityRecord>));
                // A null result from ReadObject becomes an empty list, and records are returned by
                // ascending MarkedAt, not in file order.
                return (serializer.ReadObject(stream) as List<GeneralPlanMarkedEntityRecord> ?? new List<GeneralPlanMarkedEntityRecord>())
                    .OrderBy(item => item.MarkedAt)
                    .ToList();
            }
        }

        public IReadOnlyList<GeneralPlanMarkedEntityRecord> LoadByDrawing(string drawingKey)
        {
            // Null and empty keys count as the same drawing, and the result keeps LoadAll's
            // MarkedAt order.
            return LoadAll()
                .Where(item => string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        public void AddOrUpdate(GeneralPlanMarkedEntityRecord record)
        {
            if (record == null)
            {
                return;
            }

            var items = LoadAll().ToList();
            // The first lookup needs the same drawing and the same entity handle, and runs only
            // when the incoming handle is not blank, so a handle-less record never matches here.
            // DrawingKey is compared without folding null to empty, so a null key matches only a
            // stored null.
            var existing = items.FirstOrDefault(item =>
                string.Equals(item.DrawingKey, record.DrawingKey, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(record.EntityHandle) &&
                string.Equals(item.EntityHandle, record.EntityHandle, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                // The fallback runs when no handle matched and needs the same drawing, layer and
                // display name. For example, a record marked again with a new handle but the same
                // layer and name updates the old entry instead of adding a second one.
                existing = items.FirstOrDefault(item =>
                    string.Equals(item.DrawingKey, record.DrawingKey, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.LayerName, record.LayerName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.DisplayName, record.DisplayName, StringComparison.OrdinalIgnoreCase));
            }

            if (existing != null)
            {
                // DrawingKey and LayerName are not copied, so a record found by handle keeps its
                // stored layer even if the incoming layer differs.
                existing.DisplayName = record.DisplayName;
                existing.Category = record.Category;
                existing.EntityHandle = record.EntityHandle;
                existing.EntityType = record.EntityType;
                existing.MarkedAt = record.MarkedAt;
                existing.MinX = record.MinX;
                existing.MinY = record.MinY;
                existing.MaxX = record.MaxX;
                existing.MaxY = record.MaxY;
                existing.HasExtents = record.HasExtents;
                // Each point is copied into a new CadPoint so the stored list shares no point
                // objects with the caller's record. Null points are dropped, and a null list
                // becomes empty.
                existing.OutlinePoints = record.OutlinePoints?
                    .Select(item => item != null ? new CadPoint(item.X, item.Y) : null)
                    .Where(item => item != null)
                    .ToList() ?? new List<CadPoint>();
                existing.IsClosedOutline = record.IsClosedOutline;
            }
            else
            {
                // A record with no match is appended as the caller's own object, not as a copy.
                items.Add(record);
            }

            SaveAll(items);
        }

        public void AddOrReplaceByDisplayName(GeneralPlanMarkedEntityRecord record)
        {
            // A null record or a blank display name falls back to AddOrUpdate, which returns at
            // once for null.
            if (record == null || string.IsNullOrWhiteSpace(record.DisplayName))
            {
                AddOrUpdate(record);
                return;
            }

            var items = LoadAll().ToList();
            // Only drawing and display name are compared; handle and layer take no part in the
            // match.
            var existing = items.FirstOrDefault(item =>
                string.Equals(item.DrawingKey, record.DrawingKey, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.DisplayName, record.DisplayName, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                // Unlike AddOrUpdate, this path also overwrites LayerName, so a name marked again
                // on another layer moves to that layer.
                existing.LayerName = record.LayerName;
                existing.DisplayName = record.DisplayName;
                existing.Category = record.Category;
                existing.EntityHandle = record.EntityHandle;
                existing.EntityType = record.EntityType;
                existing.MarkedAt = record.MarkedAt;
                existing.MinX = record.MinX;
                existing.MinY = record.MinY;
                existing.MaxX = record.MaxX;
                existing.MaxY = record.MaxY;
                existing.HasExtents = record.HasExtents;
                existing.OutlinePoints = record.OutlinePoints?
                    .Select(item => item != null ? new CadPoint(item.X, item.Y) : null)
                    .Where(item => item != null)
                    .ToList() ?? new List<CadPoint>();
                existing.IsClosedOutline = record.IsClosedOutline;
            }
            else
            {
                items.Add(record);
            }

            SaveAll(items);
        }

        public void RemoveByDrawingAndName(string drawingKey, string displayName)
        {
            // A blank drawing key or name removes nothing and leaves the file untouched.
            if (string.IsNullOrWhiteSpace(drawingKey) || string.IsNullOrWhiteSpace(displayName))
            {
                return;
            }

            var items = LoadAll().ToList();
            var removed = items.RemoveAll(item =>
                string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.DisplayName ?? string.Empty, displayName ?? string.Empty, StringComparison.OrdinalIgnoreCase));

            // The file is rewritten only when at least one record was removed.
            if (removed > 0)
            {
                SaveAll(items);
            }
        }

        public void ReplaceDrawingRecords(string drawingKey, IReadOnlyList<GeneralPlanMarkedEntityRecord> records)
        {
            // All records of the drawing are dropped first, so null or an empty list clears the
            // drawing. New records are appended as given and sorted by MarkedAt again on the next
            // load.
            var items = LoadAll()
                .Where(item => !string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (records != null && records.Count > 0)
            {
                items.AddRange(records);
            }

            SaveAll(items);
        }

        private void SaveAll(IReadOnlyList<GeneralPlanMarkedEntityRecord> records)
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // File.Create truncates any existing file before the list is written.
            using (var stream = File.Create(_path))
            {
                var serializer = new DataContractJsonSerializer(typeof(List<GeneralPlanMarkedEntityRecord>));
                serializer.WriteObject(stream, (records ?? Array.Empty<GeneralPlanMarkedEntityRecord>()).ToList());
            }
        }
    }

    /// <summary>
    /// It has no DataContract attribute and is not written by the store above. It adds
    /// SequenceNumber, FireCategory, OriginalDisplayName and FloorCount to the fields a marked
    /// record carries.
    /// </summary>
    public sealed class GeneralPlanMarkSummaryItem
    {
        public int SequenceNumber { get; set; }

        public string DisplayName { get; set; } = string.Empty;

        public string FireCategory { get; set; } = string.Empty;

        public string OriginalDisplayName { get; set; } = string.Empty;

        public string LayerName { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public string EntityHandle { get; set; } = string.Empty;

        public string EntityType { get; set; } = string.Empty;

        public int FloorCount { get; set; }

        public double MinX { get; set; }

        public double MinY { get; set; }

        public double MaxX { get; set; }

        public double MaxY { get; set; }

        public bool HasExtents { get; set; }

        public List<CadPoint> OutlinePoints { get; set; } = new List<CadPoint>();

        public bool IsClosedOutline { get; set; }

        public DateTime MarkedAt { get; set; }
    }
}
