/*
 * Turns a list of print jobs into plan items, one per job and in the same order, and can render
 * such a plan as text. Each item's output path joins a shared directory with a file name that
 * SmartPrintRuleService builds from the job and the settings. The shared directory is the
 * settings' folder, or the same temp subfolder the export service falls back to. All other fields
 * are copied from the job. The summary uses the exported plan's line layout but leaves out the
 * folder and naming header lines.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Bribevo.Core.Printing
{
    public sealed class SmartPrintPlanService
    {
        public IReadOnlyList<SmartPrintPlanItem> BuildPlan(IReadOnlyList<SmartPrintJob> jobs, SmartPrintSettings settings)
        {
            var items = new List<SmartPrintPlanItem>();
            // Treating a null job list as empty makes the method return an empty plan.
            if (jobs == null)
            {
                jobs = new List<SmartPrintJob>();
            }

            var service = new SmartPrintRuleService();
            var outputDirectory = settings != null && !string.IsNullOrWhiteSpace(settings.OutputDirectory)
                ? settings.OutputDirectory
                : Path.Combine(Path.GetTempPath(), "BRIBEVO_PrintOutput");

            for (var i = 0; i < jobs.Count; i++)
            {
                var job = jobs[i];
                var fileName = service.BuildSingleFileName(job, ".pdf", settings);
                items.Add(new SmartPrintPlanItem
                {
                    Sequence = job.Sequence,
                    SequenceText = job.SequenceText,
                    DrawingNo = job.DrawingNo,
                    DrawingName = job.DrawingName,
                    FrameName = job.FrameName,
                    OutputDirectory = outputDirectory,
                    OutputFilePath = Path.Combine(outputDirectory, fileName),
                    MergeGroup = settings != null && settings.MergePdf ? "Merged" : "Single",
                    OrderIndex = i + 1,
                    PaperLongMm = job.PaperLongMm,
                    PaperShortMm = job.PaperShortMm,
                    ScaleDenominator = job.PaperScaleDenominator,
                    FrameLayer = job.FrameLayer,
                    Status = job.Status,
                    UsesFrameGeometryPaperSize = job.UsesFrameGeometryPaperSize
                });
            }

            return items;
        }

        public string BuildSummaryText(IReadOnlyList<SmartPrintPlanItem> planItems)
        {
            var lines = new List<string>
            {
                "Smart print plan",
                "Count: " + (planItems == null ? 0 : planItems.Count)
            };

            if (planItems != null)
            {
                foreach (var item in planItems)
                {
                    lines.Add(string.Format("{0}. {1} | {2} | {3}", item.SequenceText, item.DrawingNo, item.DrawingName, item.OutputFilePath));
                }
            }

            // Lines are joined with the platform newline and carry no trailing newline, unlike the
            // exported file, where AppendLine ends every line.
            return string.Join(Environment.NewLine, lines);
        }
    }
}
