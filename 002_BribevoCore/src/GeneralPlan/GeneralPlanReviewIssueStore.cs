/*
 * Keeps the review issues of every drawing in one JSON file and rewrites the whole file on each
 * change. Each public method starts from LoadAll, which reads the full list and creates an empty
 * file if none exists. The method then filters, merges or replaces records in memory and passes
 * the result to SaveAll. The only state held between calls is the path, so every call works on the
 * file as it is on disk at that moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using Bribevo.Core.Printing;

namespace Bribevo.Core.GeneralPlan
{
    public sealed class GeneralPlanReviewIssueStore
    {
        private readonly string _path = Path.Combine(SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(), "generalplan-review-issues.json");

        public IReadOnlyList<GeneralPlanReviewIssueRecord> LoadAll()
        {
            // A missing file is written out empty here, so even a first read writes to disk.
            if (!File.Exists(_path))
            {
                SaveAll(Array.Empty<GeneralPlanReviewIssueRecord>());
                return Array.Empty<GeneralPlanReviewIssueRecord>();
            }

            using var stream = File.OpenRead(_path);
            // A null deserialization result becomes an empty list, and records come back newest
            // first by RecordedAt, whatever their order in the file.
            return (new DataContractJsonSerializer(typeof(List<GeneralPlanReviewIssueRecord>)).ReadObject(stream) as List<GeneralPlanReviewIssueRecord> ?? new List<GeneralPlanReviewIssueRecord>())
                .OrderByDescending(item => item.RecordedAt)
                .ToList();
        }

        /// <summary>
        /// Keys are compared ignoring case, with null treated as empty, so a null key selects
        /// records whose DrawingKey is null or empty. The result is re-sorted by ReviewType,
        /// RuleCode and SourceName, which replaces LoadAll's date order.
        /// </summary>
        public IReadOnlyList<GeneralPlanReviewIssueRecord> LoadByDrawing(string drawingKey)
        {
            return LoadAll()
                .Where(item => string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.ReviewType)
                .ThenBy(item => item.RuleCode)
                .ThenBy(item => item.SourceName)
                .ToList();
        }

        /// <summary>
        /// Drops every record of the drawing, then appends the given ones, so null or an empty list
        /// clears that drawing's issues. The appended records are not checked against drawingKey.
        /// </summary>
        public void ReplaceDrawingIssues(string drawingKey, IReadOnlyList<GeneralPlanReviewIssueRecord> records)
        {
            var current = LoadAll().Where(item => !string.Equals(item.DrawingKey ?? string.Empty, drawingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase)).ToList();
            if (records != null && records.Count > 0)
            {
                current.AddRange(records);
            }

            SaveAll(current);
        }

        public void AddOrUpdate(GeneralPlanReviewIssueRecord record)
        {
            if (record == null)
            {
                return;
            }

            var current = LoadAll().ToList();
            // A match needs DrawingKey, ReviewType, RuleCode, SourceHandle and TargetHandle all
            // equal ignoring case. Here two nulls are equal but null and empty are not, unlike the
            // drawing-key filters above.
            var existing = current.FirstOrDefault(item =>
                string.Equals(item.DrawingKey, record.DrawingKey, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.ReviewType, record.ReviewType, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.RuleCode, record.RuleCode, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.SourceHandle, record.SourceHandle, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.TargetHandle, record.TargetHandle, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                current.Add(record);
            }
            else
            {
                // The loaded record is updated field by field, so its five key fields keep their
                // stored values.
                existing.Severity = record.Severity;
                existing.IssueCategory = record.IssueCategory;
                existing.Description = record.Description;
                existing.SourceName = record.SourceName;
                existing.SourceLayer = record.SourceLayer;
                existing.TargetName = record.TargetName;
                existing.TargetLayer = record.TargetLayer;
                existing.MeasuredValue = record.MeasuredValue;
                existing.RequiredValue = record.RequiredValue;
                existing.Unit = record.Unit;
                existing.RecordedAt = record.RecordedAt;
            }

            SaveAll(current);
        }

        private void SaveAll(IReadOnlyList<GeneralPlanReviewIssueRecord> records)
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // File.Create truncates the existing file, so the full list is rewritten each time.
            // The directory is created first so that this call has a folder to write into.
            using var stream = File.Create(_path);
            new DataContractJsonSerializer(typeof(List<GeneralPlanReviewIssueRecord>))
                .WriteObject(stream, (records ?? Array.Empty<GeneralPlanReviewIssueRecord>()).ToList());
        }
    }
}
