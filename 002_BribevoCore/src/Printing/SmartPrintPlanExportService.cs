/*
 * Writes a plain-text listing of a print plan and returns the path of the written file. The folder
 * is the settings' output directory, or a fixed subfolder of the temp directory. The file name
 * falls back to a default, and every character that is invalid in file names is replaced. The text
 * starts with a header giving the count, folder and naming settings, followed by one line per plan
 * item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Bribevo.Core.Printing
{
    public sealed class SmartPrintPlanExportService
    {
        public string ExportPlan(IReadOnlyList<SmartPrintPlanItem> planItems, SmartPrintSettings settings, string fileName = null)
        {
            var outputDirectory = settings != null && !string.IsNullOrWhiteSpace(settings.OutputDirectory)
                ? settings.OutputDirectory
                : Path.Combine(Path.GetTempPath(), "BRIBEVO_PrintOutput");
            Directory.CreateDirectory(outputDirectory);

            var safeFileName = string.IsNullOrWhiteSpace(fileName) ? "smartprint_plan.txt" : fileName;
            // Directory separators are among the invalid name characters, so a fileName containing
            // them still lands directly inside outputDirectory.
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                safeFileName = safeFileName.Replace(invalidChar, '_');
            }

            var outputPath = Path.Combine(outputDirectory, safeFileName);
            var sb = new StringBuilder();
            sb.AppendLine("Smart print plan");
            sb.AppendLine("Count: " + (planItems == null ? 0 : planItems.Count));
            sb.AppendLine("OutputDirectory: " + outputDirectory);
            sb.AppendLine("FileNameMode: " + (settings == null ? string.Empty : SmartPrintNamingCatalog.GetDisplayName(settings.SingleFileNameMode)));
            sb.AppendLine("Pattern: " + (settings == null ? string.Empty : settings.SingleFileNamePattern));
            sb.AppendLine();

            if (planItems != null)
            {
                foreach (var item in planItems)
                {
                    // This is the same line layout that SmartPrintPlanService.BuildSummaryText
                    // produces.
                    sb.AppendLine(string.Format(
                        "{0}. {1} | {2} | {3}",
                        item.SequenceText,
                        item.DrawingNo,
                        item.DrawingName,
                        item.OutputFilePath));
                }
            }

            // Any existing file at this path is overwritten, and Encoding.UTF8 writes a byte order
            // mark at the start.
            File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
            return outputPath;
        }
    }
}
