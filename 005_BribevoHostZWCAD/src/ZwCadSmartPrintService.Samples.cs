using System;
using System.Collections.Generic;
using System.Text;
using Bribevo.Core.Printing;

#if AUTOCAD
namespace Bribevo.Host.AutoCAD
#elif GSTARCAD
namespace Bribevo.Host.GstarCAD
#else
namespace Bribevo.Host.ZWCAD
#endif
{
    /// <summary>
    /// The toolbox's single output, batch output and naming-mode jobs. The AutoCAD and GstarCAD
    /// projects build this file too, under their defines.
    /// </summary>
#if AUTOCAD
    internal sealed partial class AutoCadSmartPrintService
#elif GSTARCAD
    internal sealed partial class GcadCadSmartPrintService
#else
    internal sealed partial class ZwCadSmartPrintService
#endif
    {
        public string ExportSingleSample()
        {
            var settings = LoadSettings();
            var jobs = new SmartPrintRuleService().BuildJobs(new[]
            {
                new SmartPrintRecord
                {
                    // This is a single 420×297 frame whose corner is at the origin.
                    DrawingNo = "A-01",
                    DrawingName = "Single Output",
                    DeclaredFrameName = "A1",
                    MinPoint = new Bribevo.Cad.Abstractions.CadPoint(0, 0),
                    MaxPoint = new Bribevo.Cad.Abstractions.CadPoint(420, 297)
                }
            }, settings.OrderMode);
            return ExportPreviewJobs(jobs, settings, "single_output_jobs");
        }

        /// <summary>
        /// There are two sample frames. "A-10" and "A-2" test the ordering of numbers inside
        /// drawing numbers under the current OrderMode. The second frame starts at x=900, to the
        /// right of the first frame's 841 edge, so the two do not overlap.
        /// </summary>
        public string ExportBatchSample()
        {
            var settings = LoadSettings();
            var jobs = new SmartPrintRuleService().BuildJobs(new[]
            {
                new SmartPrintRecord
                {
                    DrawingNo = "A-10",
                    DrawingName = "Floor Plan",
                    DeclaredFrameName = "A1",
                    MinPoint = new Bribevo.Cad.Abstractions.CadPoint(0, 0),
                    MaxPoint = new Bribevo.Cad.Abstractions.CadPoint(841, 594)
                },
                new SmartPrintRecord
                {
                    DrawingNo = "A-2",
                    DrawingName = "Site Plan",
                    DeclaredFrameName = "A2",
                    MinPoint = new Bribevo.Cad.Abstractions.CadPoint(900, 0),
                    MaxPoint = new Bribevo.Cad.Abstractions.CadPoint(1494, 420)
                }
            }, settings.OrderMode);
            return ExportPreviewJobs(jobs, settings, "batch_output_jobs");
        }

        public string CycleNamingMode()
        {
            var settings = LoadSettings();
            // The pattern is reset to the new mode's default, so any custom pattern is lost each
            // time the mode cycles.
            settings.SingleFileNameMode = SmartPrintNamingCatalog.GetNextMode(settings.SingleFileNameMode);
            settings.SingleFileNamePattern = SmartPrintNamingCatalog.GetDefaultPattern(settings.SingleFileNameMode);
            SaveSettings(settings);
            return "已切换命名模式。" + Environment.NewLine + BuildSettingsSummary(false);
        }

        private static string ExportPreviewJobs(IReadOnlyList<SmartPrintJob> jobs, SmartPrintSettings settings, string filePrefix)
        {
            var exportService = new SmartPrintJobExportService();
            var txt = exportService.ExportJobs(jobs, settings, filePrefix + ".txt");
            var json = exportService.ExportJsonManifest(jobs, settings, filePrefix + ".json");
            var builder = new StringBuilder();
            builder.AppendLine("已导出预览任务");
            builder.AppendLine(txt);
            builder.AppendLine(json);
            var service = new SmartPrintRuleService();
            foreach (var job in jobs)
            {
                builder.AppendLine("- " + job.SequenceText + " | " + service.BuildSingleFileName(job, ".pdf", settings));
            }

            return builder.ToString();
        }
    }
}
