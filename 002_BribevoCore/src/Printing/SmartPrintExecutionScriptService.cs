/*
 * Writes a plain-text listing of planned print outputs. A header gives the PDF device, output
 * folder, order mode and merge flag, and then each plan item gets one line with its sequence,
 * drawing number, drawing name and output path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Printing
{
    public sealed class SmartPrintExecutionScriptService
    {
        public string ExportExecutionScript(IReadOnlyList<SmartPrintPlanItem> planItems, SmartPrintSettings settings, string fileName)
        {
            // A null settings object or blank OutputDirectory falls back to BRIBEVO_PrintOutput
            // under the temp folder, the same fallback SmartPrintJobExportService uses.
            var outputDirectory = settings == null || string.IsNullOrWhiteSpace(settings.OutputDirectory)
                ? Path.Combine(Path.GetTempPath(), "BRIBEVO_PrintOutput")
                : settings.OutputDirectory;
            Directory.CreateDirectory(outputDirectory);

            var scriptName = string.IsNullOrWhiteSpace(fileName) ? "smartprint_execute.txt" : fileName;
            // Invalid file name characters, which include the path separator, become underscores,
            // so a name such as a/b.txt is written as a_b.txt inside the output folder.
            foreach (var ch in Path.GetInvalidFileNameChars())
            {
                scriptName = scriptName.Replace(ch, '_');
            }

            var path = Path.Combine(outputDirectory, scriptName);
            var builder = new StringBuilder();
            builder.AppendLine("Smart print execution script");
            builder.AppendLine("Device: " + (settings == null ? string.Empty : settings.PdfDeviceName));
            builder.AppendLine("OutputDirectory: " + outputDirectory);
            builder.AppendLine("OrderMode: " + (settings == null ? string.Empty : settings.OrderMode.ToString()));
            builder.AppendLine("MergePdf: " + (settings != null && settings.MergePdf));
            builder.AppendLine();

            if (planItems != null)
            {
                foreach (var item in planItems)
                {
                    builder.AppendLine(string.Format("{0}. {1} | {2} | {3}", item.SequenceText, item.DrawingNo, item.DrawingName, item.OutputFilePath));
                }
            }

            // An existing file of the same name is overwritten.
            File.WriteAllText(path, builder.ToString(), Encoding.UTF8);
            return path;
        }
    }
}
