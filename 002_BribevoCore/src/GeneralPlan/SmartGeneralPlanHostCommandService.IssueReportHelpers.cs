using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Layers;
using Bribevo.Core.Printing;
using Bribevo.Core.Standards;

namespace Bribevo.Core.GeneralPlan
{
    public sealed partial class SmartGeneralPlanHostCommandService
    {
        /// <summary>
        /// Review issues written by other tools (for example the LISP review routes) are dropped
        /// into this file in the runtime data directory and merged into the issue store.
        /// </summary>
        private const string ExternalReviewIssueFileName = "generalplan-review-issues-external.json";

        /// <summary>
        /// Extents whose typical size (the median of each record's larger side) is above this many
        /// drawing units are read as millimetres. A building is not 1000 m long, and a site object
        /// is rarely under 1 m, so the two units separate well at this size.
        /// </summary>
        private const double MillimetreSizeThreshold = 1000d;

        /// <summary>
        /// Trimmed value, or the fallback when the value is null, empty or whitespace.
        /// </summary>
        private static string SafeValue(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// True when the text contains any keyword, ignoring case. Null or blank text never
        /// matches, and blank keywords are skipped because they would match everything.
        /// </summary>
        private static bool ContainsAny(string text, params string[] keywords)
        {
            if (string.IsNullOrWhiteSpace(text) || keywords == null)
            {
                return false;
            }

            foreach (var keyword in keywords)
            {
                if (string.IsNullOrWhiteSpace(keyword))
                {
                    continue;
                }

                if (text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null name becomes empty, and each invalid file-name character becomes an underscore.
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

        /// <summary>
        /// The key every general-plan store uses for the current drawing. It is the same key the
        /// standards runtime uses for the drawing's preference, so both read one record.
        /// </summary>
        private string BuildDrawingKey()
        {
            return SmartStandardRuntimeService.BuildDrawingKey(
                _environment.Platform,
                _environment.CurrentDrawingName,
                _environment.CurrentDrawingPath);
        }

        /// <summary>
        /// Never null; a drawing without a saved preference gets a fresh, unsaved default.
        /// </summary>
        private GeneralPlanPreferenceRecord LoadPreference()
        {
            return _preferenceStore.LoadByDrawing(BuildDrawingKey());
        }

        /// <summary>
        /// Returns the factor that turns drawing units into metres: 0.001 for a millimetre drawing,
        /// 1 for a metre drawing. The unit is guessed from the median of each record's larger
        /// extent side, so a few long roads or red lines do not sway it. With no usable extents the
        /// drawing is treated as metres.
        /// </summary>
        private static double ResolveDrawingUnitToMeterFactor(IReadOnlyList<GeneralPlanMarkedEntityRecord> records)
        {
            var sizes = (records ?? Array.Empty<GeneralPlanMarkedEntityRecord>())
                .Where(HasRecordExtents)
                .Select(item => Math.Max(item.MaxX - item.MinX, item.MaxY - item.MinY))
                .Where(size => size > 1e-9)
                .OrderBy(size => size)
                .ToList();
            if (sizes.Count == 0)
            {
                return 1d;
            }

            var median = sizes[(sizes.Count - 1) / 2];
            return median > MillimetreSizeThreshold ? 0.001d : 1d;
        }

        /// <summary>
        /// Compares the general-plan standard layers with the drawing's layers. A drawing whose
        /// layers cannot be read yields an empty result (HasContent false). Dependent (xref)
        /// layers are left out of the state and non-standard lists, since they cannot be fixed in
        /// this drawing.
        /// </summary>
        private GeneralPlanLayerDiagnostics BuildLayerDiagnostics()
        {
            var diagnostics = new GeneralPlanLayerDiagnostics();
            var layers = (_environment.LayerService.GetLayers() ?? Array.Empty<CadLayerSnapshot>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name))
                .ToList();
            if (layers.Count == 0)
            {
                return diagnostics;
            }

            // Duplicates in the catalog (for example "ZT-用地边界") are counted once, and the
            // catalog order is kept for the standard lists.
            var standardNames = (_layerCatalogService.GetGeneralPlanStandardLayers() ?? Array.Empty<SmartLayerDefinition>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name))
                .Select(item => item.Name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var standardSet = new HashSet<string>(standardNames, StringComparer.OrdinalIgnoreCase);
            var existingNames = new HashSet<string>(layers.Select(item => item.Name.Trim()), StringComparer.OrdinalIgnoreCase);
            var dependentNames = new HashSet<string>(layers.Where(item => item.IsDependent).Select(item => item.Name.Trim()), StringComparer.OrdinalIgnoreCase);
            var usedNames = new HashSet<string>(
                (_environment.LayerService.GetUsedLayerNames() ?? Array.Empty<string>())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Select(item => item.Trim()),
                StringComparer.OrdinalIgnoreCase);
            foreach (var layer in layers.Where(item => item.IsUsed))
            {
                usedNames.Add(layer.Name.Trim());
            }

            diagnostics.StandardLayerCount = standardNames.Count;
            diagnostics.ExistingStandardLayers = standardNames.Where(existingNames.Contains).ToList();
            diagnostics.UsedStandardLayers = standardNames.Where(usedNames.Contains).ToList();
            diagnostics.MissingStandardLayers = standardNames.Where(item => !existingNames.Contains(item)).ToList();
            diagnostics.EmptyStandardLayers = diagnostics.ExistingStandardLayers.Where(item => !usedNames.Contains(item)).ToList();
            diagnostics.OffOrFrozenOrLockedLayers = layers
                .Where(item => !item.IsDependent && (item.IsOff || item.IsFrozen || item.IsLocked))
                .Select(item => item.Name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                .ToList();
            diagnostics.NonStandardUsedLayers = usedNames
                .Where(item => !standardSet.Contains(item) && !dependentNames.Contains(item))
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return diagnostics;
        }

        /// <summary>
        /// "measured/required" with the issue's unit, for example "4.5/6m". Issues that carry no
        /// values (geometry, coverage and layer findings) show "-".
        /// </summary>
        private static string FormatIssueValue(GeneralPlanReviewIssueRecord issue)
        {
            if (issue == null || (Math.Abs(issue.MeasuredValue) < 1e-9 && Math.Abs(issue.RequiredValue) < 1e-9))
            {
                return "-";
            }

            return issue.MeasuredValue.ToString("0.###") + "/" + issue.RequiredValue.ToString("0.###") + (issue.Unit ?? string.Empty).Trim();
        }

        /// <summary>
        /// "Source ↔ Target". Names fall back to layers; an issue without any target shows the
        /// source alone.
        /// </summary>
        private static string BuildIssuePairText(GeneralPlanReviewIssueRecord issue)
        {
            var source = SafeValue(issue?.SourceName, SafeValue(issue?.SourceLayer, "(未命名)"));
            var target = SafeValue(issue?.TargetName, SafeValue(issue?.TargetLayer, string.Empty));
            return string.IsNullOrWhiteSpace(target) ? source : source + " ↔ " + target;
        }

        /// <summary>
        /// The description on one line (line breaks and runs of spaces collapsed), falling back to
        /// the issue category.
        /// </summary>
        private static string BuildIssueDescriptionText(GeneralPlanReviewIssueRecord issue)
        {
            var text = SafeValue(issue?.Description, SafeValue(issue?.IssueCategory, "-"));
            return string.Join(" ", text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Merges the issues in the external issue file into the store for the current drawing.
        /// Records with a blank drawing key are taken as this drawing's. Imported records are
        /// removed from the file, and records of other drawings stay there for their own import.
        /// Any failure (missing, locked or malformed file) is ignored, so the report still runs on
        /// the stored issues.
        /// </summary>
        private void TryImportExternalReviewIssues()
        {
            try
            {
                var path = Path.Combine(SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(), ExternalReviewIssueFileName);
                if (!File.Exists(path))
                {
                    return;
                }

                var serializer = new DataContractJsonSerializer(typeof(List<GeneralPlanReviewIssueRecord>));
                List<GeneralPlanReviewIssueRecord> records;
                using (var stream = File.OpenRead(path))
                {
                    records = serializer.ReadObject(stream) as List<GeneralPlanReviewIssueRecord> ?? new List<GeneralPlanReviewIssueRecord>();
                }

                var drawingKey = BuildDrawingKey();
                var imported = records
                    .Where(item => item != null && (string.IsNullOrWhiteSpace(item.DrawingKey) || string.Equals(item.DrawingKey.Trim(), drawingKey, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                if (imported.Count == 0)
                {
                    return;
                }

                foreach (var record in imported)
                {
                    // Missing JSON members deserialize as null, so the strings are normalized the
                    // way the review code itself writes them.
                    record.DrawingKey = drawingKey;
                    record.ReviewType = record.ReviewType ?? string.Empty;
                    record.RuleCode = record.RuleCode ?? string.Empty;
                    record.Severity = SafeValue(record.Severity, "Info");
                    record.IssueCategory = record.IssueCategory ?? string.Empty;
                    record.Description = record.Description ?? string.Empty;
                    record.SourceName = record.SourceName ?? string.Empty;
                    record.SourceLayer = record.SourceLayer ?? string.Empty;
                    record.SourceHandle = record.SourceHandle ?? string.Empty;
                    record.TargetName = record.TargetName ?? string.Empty;
                    record.TargetLayer = record.TargetLayer ?? string.Empty;
                    record.TargetHandle = record.TargetHandle ?? string.Empty;
                    record.Unit = SafeValue(record.Unit, "m");
                    if (record.RecordedAt == default(DateTime))
                    {
                        record.RecordedAt = DateTime.Now;
                    }

                    _reviewIssueStore.AddOrUpdate(record);
                }

                var remaining = records.Where(item => item != null && !imported.Contains(item)).ToList();
                if (remaining.Count == 0)
                {
                    File.Delete(path);
                    return;
                }

                using (var stream = File.Create(path))
                {
                    serializer.WriteObject(stream, remaining);
                }
            }
            catch
            {
                // Importing is best effort; the stored issues are used as they are.
            }
        }

        /// <summary>
        /// Writes the summary to a new timestamped text file in the runtime data directory and
        /// returns its full path. Same naming and header as the audit archive.
        /// </summary>
        private string ExportSummaryReportInternal(string text)
        {
            var rawName = Path.GetFileNameWithoutExtension(_environment.CurrentDrawingName ?? "MODEL");
            var safeName = SanitizeFileName(rawName);
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var fileName = string.IsNullOrWhiteSpace(safeName)
                ? "generalplan-summary-" + timestamp + ".txt"
                : safeName + "_generalplan_summary_" + timestamp + ".txt";
            var path = Path.Combine(SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(), fileName);
            var builder = new StringBuilder();
            builder.AppendLine("智慧总图汇总报告");
            builder.AppendLine("生成时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine("宿主平台: " + _environment.Platform.ToString());
            builder.AppendLine("图纸名称: " + SafeValue(_environment.CurrentDrawingName, "MODEL"));
            builder.AppendLine("图纸路径: " + SafeValue(_environment.CurrentDrawingPath, "(未获取)"));
            builder.AppendLine("图纸键: " + BuildDrawingKey());
            builder.AppendLine("========================================");
            builder.AppendLine(text);
            File.WriteAllText(path, builder.ToString(), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Reads the source and target kinds from a review rule code such as
        /// "FIRE-WAREHOUSE-WORKSHOP-LEFT", "RETREAT-COVERAGE-MISSING-BUILDING-REDLINE-TOP" or
        /// "RETREAT-BUILD-REDLINE-EAST". The code must start with RETREAT or FIRE and leave exactly
        /// two kinds once the COVERAGE-MISSING marker and a trailing side are removed.
        /// </summary>
        private static bool TryExtractIssueKinds(GeneralPlanReviewIssueRecord issue, out string sourceKind, out string targetKind)
        {
            sourceKind = string.Empty;
            targetKind = string.Empty;
            var parts = (issue?.RuleCode ?? string.Empty)
                .Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim().ToUpperInvariant())
                .Where(item => item.Length > 0)
                .ToList();
            if (parts.Count < 3 || (parts[0] != "RETREAT" && parts[0] != "FIRE"))
            {
                return false;
            }

            parts.RemoveAt(0);
            if (parts.Count >= 2 && parts[0] == "COVERAGE" && parts[1] == "MISSING")
            {
                parts.RemoveRange(0, 2);
            }

            var sides = new[] { "LEFT", "RIGHT", "TOP", "BOTTOM", "EAST", "SOUTH", "WEST", "NORTH" };
            if (parts.Count > 0 && sides.Contains(parts[parts.Count - 1]))
            {
                parts.RemoveAt(parts.Count - 1);
            }

            if (parts.Count != 2)
            {
                return false;
            }

            sourceKind = parts[0];
            targetKind = parts[1];
            return true;
        }

        /// <summary>
        /// Stand-in findings for a drawing with nothing else to report, one per non-empty
        /// diagnostic list: layers that are off, frozen or locked and used non-standard layers are
        /// warnings (their objects escape recognition); missing and empty standard layers are notes,
        /// since a plan rarely uses every standard layer. The source names the list with its count,
        /// and the description lists the first twelve layers.
        /// </summary>
        private static IEnumerable<GeneralPlanReviewIssueRecord> BuildSyntheticIssuesFromDiagnostics(GeneralPlanLayerDiagnostics diagnostics)
        {
            var issues = new List<GeneralPlanReviewIssueRecord>();
            if (diagnostics == null)
            {
                return issues;
            }

            void Add(IReadOnlyCollection<string> layerNames, string ruleCode, string severity, string category, string label)
            {
                var names = (layerNames ?? Array.Empty<string>()).Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()).ToList();
                if (names.Count == 0)
                {
                    return;
                }

                issues.Add(new GeneralPlanReviewIssueRecord
                {
                    DrawingKey = string.Empty,
                    ReviewType = "Layer",
                    RuleCode = ruleCode,
                    Severity = severity,
                    IssueCategory = category,
                    Description = label + ": " + string.Join("、", names.Take(12)) + (names.Count > 12 ? " 等" : string.Empty),
                    SourceName = label + " " + names.Count + " 个",
                    SourceLayer = names[0],
                    SourceHandle = string.Empty,
                    TargetName = string.Empty,
                    TargetLayer = string.Empty,
                    TargetHandle = string.Empty,
                    MeasuredValue = 0d,
                    RequiredValue = 0d,
                    Unit = "m",
                    RecordedAt = DateTime.Now
                });
            }

            Add(diagnostics.OffOrFrozenOrLockedLayers, "LAYER-STATE-BLOCKED", "Warning", "LayerState", "关闭/冻结/锁定图层");
            Add(diagnostics.NonStandardUsedLayers, "LAYER-NONSTANDARD-USED", "Warning", "LayerNonStandard", "非标准已用图层");
            Add(diagnostics.MissingStandardLayers, "LAYER-STANDARD-MISSING", "Info", "LayerMissing", "缺失标准图层");
            Add(diagnostics.EmptyStandardLayers, "LAYER-STANDARD-EMPTY", "Info", "LayerEmpty", "空标准图层");
            return issues;
        }

        /// <summary>
        /// For example "左侧防火间距要求≥15m: 仓库->厂房/车间". The target label follows the last
        /// "->", where the adjacency cells read it, and the side name matches the one
        /// ResolveIssueDirection looks for.
        /// </summary>
        private static string BuildDirectionalRuleDescription(string direction, string sourceKind, string targetKind, double requiredMeters, string reviewType)
        {
            var reviewLabel = string.Equals(reviewType, "Retreat", StringComparison.OrdinalIgnoreCase) ? "退界距离" : "防火间距";
            return ResolveDirectionSideLabel(direction) + reviewLabel + "要求≥" + requiredMeters.ToString("0.###") + "m: "
                + ResolveSpatialKindLabel(sourceKind) + "->" + ResolveSpatialKindLabel(targetKind);
        }

        /// <summary>
        /// For example "上侧缺少退界控制对象: 建构筑物->用地红线". A GENERAL target kind names the
        /// generic neighbour of the review type instead of a kind.
        /// </summary>
        private static string BuildCoverageMissingDescription(string direction, string sourceKind, string targetKind, string reviewType)
        {
            var isRetreat = string.Equals(reviewType, "Retreat", StringComparison.OrdinalIgnoreCase);
            var genericLabel = isRetreat ? "退界控制对象" : "消防相邻对象";
            var targetLabel = string.IsNullOrWhiteSpace(targetKind) || string.Equals(targetKind, "GENERAL", StringComparison.OrdinalIgnoreCase)
                ? genericLabel
                : ResolveSpatialKindLabel(targetKind);
            return ResolveDirectionSideLabel(direction) + "缺少" + genericLabel + ": " + ResolveSpatialKindLabel(sourceKind) + "->" + targetLabel;
        }

        /// <summary>
        /// Left, Right, Top and Bottom as the side names of the summary tables.
        /// </summary>
        private static string ResolveDirectionSideLabel(string direction)
        {
            switch ((direction ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "LEFT":
                    return "左侧";
                case "RIGHT":
                    return "右侧";
                case "TOP":
                    return "上侧";
                case "BOTTOM":
                    return "下侧";
                default:
                    return string.Empty;
            }
        }
    }
}
