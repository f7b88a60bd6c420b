using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Printing
{
    /// <summary>
    /// One stored title-block extraction: the record with every field, and the handle of the
    /// reference frame it was extracted against (blank when the caller gave none).
    /// </summary>
    [DataContract]
    internal sealed class TitleBlockExtractionStoreEntry
    {
        [DataMember(Order = 1)]
        public string ReferenceFrameHandle { get; set; } = string.Empty;

        [DataMember(Order = 2)]
        public SmartPrintRecord Record { get; set; }
    }

    /// <summary>
    /// Keeps extracted drawing numbers, names and single names in one JSON file, so later scans
    /// can fill in what a frame's own text does not give. The list is kept newest last.
    /// </summary>
    public sealed class TitleBlockExtractionStoreService
    {
        private readonly string _storePath;

        public TitleBlockExtractionStoreService(string storePath = null)
        {
            _storePath = string.IsNullOrWhiteSpace(storePath)
                ? SmartPrintConfigurationCatalog.GetTitleBlockExtractionPath()
                : storePath;
        }

        /// <summary>
        /// Each record replaces the stored record with the same frame handle, else the one with the
        /// same drawing number and name, and moves to the end as the newest. Null records are
        /// skipped. Every call reloads and rewrites the whole file, so concurrent writers can
        /// overwrite each other's changes. The text starts with the path, as callers print it after
        /// "位置: ".
        /// </summary>
        public string SaveRecords(IEnumerable<SmartPrintRecord> records, string referenceFrameHandle)
        {
            var entries = ReadEntries();
            var savedCount = 0;
            foreach (var record in (records ?? Array.Empty<SmartPrintRecord>()).Where(item => item != null))
            {
                Merge(entries, new TitleBlockExtractionStoreEntry
                {
                    ReferenceFrameHandle = referenceFrameHandle ?? string.Empty,
                    Record = record
                });
                savedCount++;
            }

            if (savedCount > 0)
            {
                WriteEntries(entries);
            }

            return _storePath + "（本次保存 " + savedCount + " 条，库内共 " + entries.Count + " 条图签记录）";
        }

        /// <summary>
        /// Empty when the file is missing. The stored list goes through the same merge rules as a
        /// save, so duplicates written by older versions collapse to the newest one.
        /// </summary>
        public IReadOnlyList<SmartPrintRecord> LoadRecords()
        {
            var entries = new List<TitleBlockExtractionStoreEntry>();
            foreach (var entry in ReadEntries())
            {
                Merge(entries, entry);
            }

            return entries.Select(entry => entry.Record).ToList();
        }

        /// <summary>
        /// Fills only blank DrawingNo, DrawingName and SingleName, and only from non-blank stored
        /// values. The stored record with the same frame handle is used; without one, a stored
        /// record with the same drawing number is used only if it is the only one.
        /// </summary>
        public void EnrichRecords(List<SmartPrintRecord> records)
        {
            if (records == null || records.Count == 0)
            {
                return;
            }

            var stored = LoadRecords();
            if (stored.Count == 0)
            {
                return;
            }

            foreach (var record in records.Where(item => item != null))
            {
                var source = string.IsNullOrWhiteSpace(record.FrameHandle)
                    ? null
                    : stored.LastOrDefault(item => SameText(item.FrameHandle, record.FrameHandle));
                if (source == null && !string.IsNullOrWhiteSpace(record.DrawingNo))
                {
                    var sameNumber = stored.Where(item => SameText(item.DrawingNo, record.DrawingNo)).Take(2).ToList();
                    source = sameNumber.Count == 1 ? sameNumber[0] : null;
                }

                if (source == null)
                {
                    continue;
                }

                record.DrawingNo = FillBlank(record.DrawingNo, source.DrawingNo);
                record.DrawingName = FillBlank(record.DrawingName, source.DrawingName);
                record.SingleName = FillBlank(record.SingleName, source.SingleName);
            }
        }

        /// <summary>
        /// A blank incoming handle never matches by handle. The number-and-name fallback needs a
        /// drawing number, so frames with no number are never merged with each other.
        /// </summary>
        private static void Merge(List<TitleBlockExtractionStoreEntry> entries, TitleBlockExtractionStoreEntry entry)
        {
            var record = entry?.Record;
            if (record == null)
            {
                return;
            }

            var index = string.IsNullOrWhiteSpace(record.FrameHandle)
                ? -1
                : entries.FindIndex(item => SameText(item.Record.FrameHandle, record.FrameHandle));
            if (index < 0 && !string.IsNullOrWhiteSpace(record.DrawingNo))
            {
                index = entries.FindIndex(item =>
                    SameText(item.Record.DrawingNo, record.DrawingNo) &&
                    SameText(item.Record.DrawingName, record.DrawingName));
            }

            if (index >= 0)
            {
                entries.RemoveAt(index);
            }

            entries.Add(entry);
        }

        private List<TitleBlockExtractionStoreEntry> ReadEntries()
        {
            if (!File.Exists(_storePath))
            {
                return new List<TitleBlockExtractionStoreEntry>();
            }

            // A malformed file throws from ReadObject rather than being overwritten by the next save.
            using (var stream = File.OpenRead(_storePath))
            {
                var serializer = new DataContractJsonSerializer(typeof(List<TitleBlockExtractionStoreEntry>));
                return (serializer.ReadObject(stream) as List<TitleBlockExtractionStoreEntry> ?? new List<TitleBlockExtractionStoreEntry>())
                    .Where(item => item?.Record != null)
                    .Select(item =>
                    {
                        Normalize(item.Record);
                        return item;
                    })
                    .ToList();
            }
        }

        private void WriteEntries(List<TitleBlockExtractionStoreEntry> entries)
        {
            var directory = Path.GetDirectoryName(_storePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using (var stream = File.Create(_storePath))
            {
                var serializer = new DataContractJsonSerializer(typeof(List<TitleBlockExtractionStoreEntry>));
                serializer.WriteObject(stream, entries);
            }
        }

        /// <summary>
        /// Fields missing from an older file come back null; they become empty strings and origin
        /// points, as on a new record.
        /// </summary>
        private static void Normalize(SmartPrintRecord record)
        {
            record.FrameHandle = record.FrameHandle ?? string.Empty;
            record.SingleName = record.SingleName ?? string.Empty;
            record.DrawingName = record.DrawingName ?? string.Empty;
            record.DrawingNo = record.DrawingNo ?? string.Empty;
            record.FrameLayer = record.FrameLayer ?? string.Empty;
            record.DeclaredFrameName = record.DeclaredFrameName ?? string.Empty;
            record.DeclaredLabelText = record.DeclaredLabelText ?? string.Empty;
            record.TemplateKey = record.TemplateKey ?? string.Empty;
            record.MinPoint = record.MinPoint ?? new CadPoint();
            record.MaxPoint = record.MaxPoint ?? new CadPoint();
        }

        /// <summary>
        /// Trimmed and case-insensitive, since handles are hexadecimal and numbers compare that way
        /// when sorted.
        /// </summary>
        private static bool SameText(string left, string right)
        {
            return string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string FillBlank(string current, string stored)
        {
            return string.IsNullOrWhiteSpace(current) && !string.IsNullOrWhiteSpace(stored) ? stored : current;
        }
    }
}
