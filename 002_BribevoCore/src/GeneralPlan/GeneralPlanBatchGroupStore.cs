/*
 * Keeps batch-group records for general-plan drawings as one JSON list in the runtime data
 * directory, with no caching, so every call reads or rewrites the whole file. LoadAll is the only
 * read path and creates an empty file on first use. LoadByDrawing and ReplaceDrawingGroups both
 * build on it, so a replace means read, filter, append and then a full rewrite.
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
    public sealed class GeneralPlanBatchGroupRecord
    {
        [DataMember(Order = 1)] public string DrawingKey { get; set; } = string.Empty;
        [DataMember(Order = 2)] public string LayerName { get; set; } = string.Empty;
        [DataMember(Order = 3)] public string Category { get; set; } = string.Empty;
        [DataMember(Order = 4)] public string EntityType { get; set; } = string.Empty;
        [DataMember(Order = 5)] public int Count { get; set; }
        [DataMember(Order = 6)] public List<string> SampleNames { get; set; } = new List<string>();
        [DataMember(Order = 7)] public List<string> Handles { get; set; } = new List<string>();
        [DataMember(Order = 8)] public DateTime UpdatedAt { get; set; }
    }

    public sealed class GeneralPlanBatchGroupStore
    {
        /// <summary>
        /// Every instance resolves the same file, and this class takes no lock around reading or
        /// writing it.
        /// </summary>
        private readonly string _path = Path.Combine(
            SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(),
            "generalplan-batch-groups.json");

        public IReadOnlyList<GeneralPlanBatchGroupRecord> LoadAll()
        {
            // A missing file is written as an empty JSON array before returning, so later reads
            // find a valid file.
            if (!File.Exists(_path)) { SaveAll(Array.Empty<GeneralPlanBatchGroupRecord>()); return Array.Empty<GeneralPlanBatchGroupRecord>(); }
            // Records come back newest first by UpdatedAt. DataContractJsonSerializer does not run
            // property initializers, so members absent from the JSON come back null, which is why
            // lookups coalesce DrawingKey to string.Empty.
            using (var stream = File.OpenRead(_path))
                return (new DataContractJsonSerializer(typeof(List<GeneralPlanBatchGroupRecord>)).ReadObject(stream) as List<GeneralPlanBatchGroupRecord> ?? new List<GeneralPlanBatchGroupRecord>()).OrderByDescending(item => item.UpdatedAt).ToList();
        }

        /// <summary>
        /// The key match ignores case and treats null as empty, so a null key selects records whose
        /// DrawingKey is null or empty; the result is then re-sorted by Category and then
        /// LayerName.
        /// </summary>
        public IReadOnlyList<GeneralPlanBatchGroupRecord> LoadByDrawing(string drawingKey)
            => LoadAll().Where(item => string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase)).OrderBy(item => item.Category).ThenBy(item => item.LayerName).ToList();

        public void ReplaceDrawingGroups(string drawingKey, IReadOnlyList<GeneralPlanBatchGroupRecord> records)
        {
            // Records of every other drawing are kept, so a null or empty records list just
            // deletes this drawing's groups. Incoming records are appended as given, with no
            // DrawingKey set on them.
            var items = LoadAll().Where(item => !string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase)).ToList();
            if (records != null && records.Count > 0) items.AddRange(records);
            SaveAll(items);
        }

        /// <summary>
        /// The list is serialized in memory first, so an exception during serialization leaves the
        /// existing file as it was.
        /// </summary>
        private void SaveAll(IReadOnlyList<GeneralPlanBatchGroupRecord> records)
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(List<GeneralPlanBatchGroupRecord>)).WriteObject(stream, (records ?? Array.Empty<GeneralPlanBatchGroupRecord>()).ToList());
                File.WriteAllBytes(_path, stream.ToArray());
            }
        }
    }
}
