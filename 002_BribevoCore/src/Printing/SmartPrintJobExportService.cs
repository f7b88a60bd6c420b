/*
 * Exports a list of print jobs to the output folder either as a text listing or as a JSON
 * manifest. Both forms share the output folder fallback and file name sanitizing, and both treat a
 * null job list as empty. The text form names each job's file through SmartPrintRuleService with a
 * .pdf extension. The JSON form copies more of the settings plus the job objects into a
 * SmartPrintJobManifest and serializes it with DataContractJsonSerializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Printing
{
    public sealed class SmartPrintJobExportService
    {
        /// <summary>
        /// The default export is the text form. A blank file name becomes smartprint_package.txt
        /// (smartprint_package.json for the manifest).
        /// </summary>
        public string ExportJobs(IReadOnlyList<SmartPrintJob> jobs, SmartPrintSettings settings, string fileName = null)
        {
            return ExportTextManifest(jobs, settings, fileName);
        }

        /// <summary>
        /// Settings come through as strings: enums are written by name, and the naming mode is
        /// written as its display label from SmartPrintNamingCatalog. Null settings give empty
        /// strings and false flags.
        /// </summary>
        public string ExportJsonManifest(IReadOnlyList<SmartPrintJob> jobs, SmartPrintSettings settings, string fileName = null)
        {
            if (jobs == null)
            {
                jobs = new List<SmartPrintJob>();
            }

            var outputDirectory = GetOutputDirectory(settings);
            Directory.CreateDirectory(outputDirectory);

            var safeFileName = SanitizeFileName(string.IsNullOrWhiteSpace(fileName) ? "smartprint_package.json" : fileName);
            var path = Path.Combine(outputDirectory, safeFileName);

            // Jobs are copied into a new list, so later changes to the caller's list do not reach
            // the manifest, though the job objects themselves are shared.
            var manifest = new SmartPrintJobManifest
            {
                Count = jobs.Count,
                FileNameMode = settings == null ? string.Empty : SmartPrintNamingCatalog.GetDisplayName(settings.SingleFileNameMode),
                Pattern = settings == null ? string.Empty : settings.SingleFileNamePattern,
                OutputDirectory = settings == null ? string.Empty : settings.OutputDirectory,
                PlotStyleTable = settings == null ? string.Empty : settings.PlotStyleTable,
                PdfDeviceName = settings == null ? string.Empty : settings.PdfDeviceName,
                OutputFormat = settings == null ? string.Empty : settings.OutputFormat,
                MergePdf = settings != null && settings.MergePdf,
                OpenAfterPublish = settings != null && settings.OpenAfterPublish,
                RangeMode = settings == null ? string.Empty : settings.RangeMode.ToString(),
                OrderMode = settings == null ? string.Empty : settings.OrderMode.ToString(),
                Jobs = new List<SmartPrintJob>(jobs)
            };

            // File.Create replaces any existing file. With no data contract attributes, the
            // serializer writes public read-write properties, so SmartPrintJob's computed
            // SequenceText, Center, Width and Height are left out.
            using (var stream = File.Create(path))
            {
                var serializer = new DataContractJsonSerializer(typeof(SmartPrintJobManifest));
                serializer.WriteObject(stream, manifest);
            }

            return path;
        }

        /// <summary>
        /// Only the naming mode and pattern are taken from settings. Each job line holds the
        /// sequence, drawing number, drawing name, and the name BuildSingleFileName returns for
        /// that job with the .pdf extension.
        /// </summary>
        private static string ExportTextManifest(IReadOnlyList<SmartPrintJob> jobs, SmartPrintSettings settings, string fileName)
        {
            if (jobs == null)
            {
                jobs = new List<SmartPrintJob>();
            }

            var outputDirectory = GetOutputDirectory(settings);
            Directory.CreateDirectory(outputDirectory);

            var safeFileName = SanitizeFileName(string.IsNullOrWhiteSpace(fileName) ? "smartprint_package.txt" : fileName);
            var path = Path.Combine(outputDirectory, safeFileName);

            var builder = new StringBuilder();
            builder.AppendLine("Smart print job export");
            builder.AppendLine("Count: " + jobs.Count);
            builder.AppendLine("FileNameMode: " + (settings == null ? string.Empty : SmartPrintNamingCatalog.GetDisplayName(settings.SingleFileNameMode)));
            builder.AppendLine("Pattern: " + (settings == null ? string.Empty : settings.SingleFileNamePattern));
            builder.AppendLine();

            var ruleService = new SmartPrintRuleService();
            for (var i = 0; i < jobs.Count; i++)
            {
                var job = jobs[i];
                builder.AppendLine(string.Format("{0}. {1} | {2} | {3}",
                    job.SequenceText,
                    job.DrawingNo,
                    job.DrawingName,
                    ruleService.BuildSingleFileName(job, ".pdf", settings)));
            }

            File.WriteAllText(path, builder.ToString(), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// A null settings object or blank OutputDirectory gives BRIBEVO_PrintOutput under the temp
        /// folder.
        /// </summary>
        private static string GetOutputDirectory(SmartPrintSettings settings)
        {
            var outputDirectory = settings == null ? string.Empty : settings.OutputDirectory;
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                outputDirectory = Path.Combine(Path.GetTempPath(), "BRIBEVO_PrintOutput");
            }

            return outputDirectory;
        }

        /// <summary>
        /// Null becomes empty, and each invalid file name character becomes an underscore, for
        /// example a/b.json turns into a_b.json.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            var safeFileName = fileName ?? string.Empty;
            foreach (var ch in Path.GetInvalidFileNameChars())
            {
                safeFileName = safeFileName.Replace(ch, '_');
            }

            return safeFileName;
        }
    }

    /// <summary>
    /// Flat shape of the JSON manifest; property names become the JSON keys, so renaming a property
    /// changes the exported format.
    /// </summary>
    public sealed class SmartPrintJobManifest
    {
        public int Count { get; set; }

        public string FileNameMode { get; set; }

        public string Pattern { get; set; }

        public string OutputDirectory { get; set; }

        public string PlotStyleTable { get; set; }

        public string PdfDeviceName { get; set; }

        public string OutputFormat { get; set; }

        public bool MergePdf { get; set; }

        public bool OpenAfterPublish { get; set; }

        public string RangeMode { get; set; }

        public string OrderMode { get; set; }

        public List<SmartPrintJob> Jobs { get; set; }
    }
}
