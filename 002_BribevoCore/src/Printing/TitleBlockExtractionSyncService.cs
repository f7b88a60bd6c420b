/*
 * Connects the current print records to the stored title-block extraction library. Saving copies
 * the incoming records, fills their blank fields from stored data, and hands the list to the
 * store. The summary loads the stored records and formats a text report: the library path, the
 * record count, the newest record's fields, and a numbered preview of the first five.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Bribevo.Core.Printing
{
    public sealed class TitleBlockExtractionSyncService
    {
        private readonly TitleBlockExtractionStoreService _storeService;

        /// <summary>
        /// If no store is passed, one is built with a null argument.
        /// </summary>
        public TitleBlockExtractionSyncService(TitleBlockExtractionStoreService storeService = null)
        {
            _storeService = storeService ?? new TitleBlockExtractionStoreService(null);
        }

        public string SaveCurrentRecords(IEnumerable<SmartPrintRecord> records)
        {
            // Stored fields fill what the scan left blank, so frames saved again keep their
            // extracted number, name and single name.
            var currentRecords = new List<SmartPrintRecord>(records ?? Array.Empty<SmartPrintRecord>());
            // Works on the local copy, so a null input saves an empty list and the caller's
            // sequence is enumerated only once.
            _storeService.EnrichRecords(currentRecords);
            return _storeService.SaveRecords(currentRecords, null);
        }

        public string BuildSummary()
        {
            IReadOnlyList<SmartPrintRecord> records = _storeService.LoadRecords();
            // The last stored record counts as the latest; with none, latest is null and the three
            // "latest" lines show the empty placeholder.
            SmartPrintRecord latest = records.Count == 0 ? null : records[records.Count - 1];
            List<SmartPrintRecord> previewRecords = new List<SmartPrintRecord>(records.Count > 5 ? 5 : records.Count);

            int index;
            // With 7 records, the preview holds records 0–4, and the latest is record 6.
            for (index = 0; index < records.Count && index < 5; index++)
            {
                previewRecords.Add(records[index]);
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("图签提取库: " + SmartPrintConfigurationCatalog.GetTitleBlockExtractionPath());
            builder.AppendLine("去重记录数: " + records.Count);
            builder.AppendLine("最新图号: " + (string.IsNullOrWhiteSpace(latest?.DrawingNo) ? "(空)" : latest.DrawingNo));
            builder.AppendLine("最新图名: " + (string.IsNullOrWhiteSpace(latest?.DrawingName) ? "(空)" : latest.DrawingName));
            builder.AppendLine("最新单体: " + (string.IsNullOrWhiteSpace(latest?.SingleName) ? "(空)" : latest.SingleName));

            if (previewRecords.Count > 0)
            {
                builder.AppendLine("前5条预览:");
                for (index = 0; index < previewRecords.Count; index++)
                {
                    SmartPrintRecord record = previewRecords[index];
                    // Preview lines are numbered from 01 and give number, name and single name
                    // separated by " | ", with placeholders for blank fields.
                    builder.AppendLine(
                        (index + 1).ToString("D2") + ". " +
                        (string.IsNullOrWhiteSpace(record.DrawingNo) ? "(空图号)" : record.DrawingNo) + " | " +
                        (string.IsNullOrWhiteSpace(record.DrawingName) ? "(空图名)" : record.DrawingName) + " | " +
                        (string.IsNullOrWhiteSpace(record.SingleName) ? "(空单体)" : record.SingleName));
                }
            }

            // TrimEnd removes the final line break left by AppendLine.
            return builder.ToString().TrimEnd();
        }
    }
}
