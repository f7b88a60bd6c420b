/*
 * Holds the data for batch printing drawing frames, plus the rules that turn found frames into
 * numbered print jobs and output file names. SmartPrintRuleService.BuildJobs first drops
 * near-duplicate frames by comparing centres and sizes. It then orders the rest with Sort, which
 * groups frame centres into rows or columns or orders them by frame name or drawing number. A
 * SmartPrintPaperResolverService supplies each record's paper, and the jobs are numbered from 1.
 * BuildSingleFileName and the merged-file helpers turn a job and SmartPrintSettings into names,
 * and SmartPrintSettings.CreateDefault supplies starting values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Printing
{
    /// <summary>
    /// Immutable after construction; the constructor stores each argument as given, with no null or
    /// format checks.
    /// </summary>
    public sealed class PlotterAssetProfile
    {
        public PlotterAssetProfile(
            HostCadPlatform platform,
            string deviceName,
            string pmpFileName,
            string sourcePc3FileName,
            string sourcePmpFileName,
            string fallbackPmpFileName,
            string assetDirectoryName)
        {
            Platform = platform;
            DeviceName = deviceName;
            PmpFileName = pmpFileName;
            SourcePc3FileName = sourcePc3FileName;
            SourcePmpFileName = sourcePmpFileName;
            FallbackPmpFileName = fallbackPmpFileName;
            AssetDirectoryName = assetDirectoryName;
        }

        public HostCadPlatform Platform { get; }

        public string DeviceName { get; }

        public string PmpFileName { get; }

        public string SourcePc3FileName { get; }

        public string SourcePmpFileName { get; }

        public string FallbackPmpFileName { get; }

        public string AssetDirectoryName { get; }
    }

    /// <summary>
    /// Mutable description of one frame found in a drawing; string properties start empty, but the
    /// setters accept null, which is why callers still apply ?? string.Empty.
    /// </summary>
    public sealed class SmartPrintRecord
    {
        public string FrameHandle { get; set; } = string.Empty;

        public string SingleName { get; set; } = string.Empty;

        public string DrawingName { get; set; } = string.Empty;

        public string DrawingNo { get; set; } = string.Empty;

        public string FrameLayer { get; set; } = string.Empty;

        public string DeclaredFrameName { get; set; } = string.Empty;

        public double DeclaredScaleDenominator { get; set; }

        public string DeclaredLabelText { get; set; } = string.Empty;

        public string TemplateKey { get; set; } = string.Empty;

        public CadPoint MinPoint { get; set; } = new CadPoint();

        public CadPoint MaxPoint { get; set; } = new CadPoint();

        /// <summary>
        /// Midpoint of the two corners, the same whichever corner is stored as Min or Max; Min
        /// (0,0) and Max (420,297) give (210,148.5).
        /// </summary>
        public CadPoint Center
            => new CadPoint(
                (MinPoint.X + MaxPoint.X) / 2d,
                (MinPoint.Y + MaxPoint.Y) / 2d);

        /// <summary>
        /// Math.Abs keeps Width and Height non-negative even if the corners were stored swapped, so
        /// the size-based tolerances in deduplication and sorting never go negative.
        /// </summary>
        public double Width => Math.Abs(MaxPoint.X - MinPoint.X);

        public double Height => Math.Abs(MaxPoint.Y - MinPoint.Y);
    }

    public sealed class SmartPrintRuleService
    {
        /// <summary>
        /// Null input is treated as empty, null items are skipped, and of each set of
        /// near-identical frames the first one met is kept.
        /// </summary>
        public IReadOnlyList<SmartPrintRecord> DeduplicateForPrint(IEnumerable<SmartPrintRecord> records)
        {
            return Deduplicate(records ?? Array.Empty<SmartPrintRecord>());
        }

        /// <summary>
        /// Geometric mode names read primary axis then secondary; RightToLeftTopToBottom takes
        /// columns from right to left, each from top to bottom. ByFrameName orders by declared frame
        /// name, BusinessRule by drawing number (natural order), then drawing name; ties keep the
        /// top-to-bottom, left-to-right row order. PageArrangement and CadOrder keep the input
        /// order, which is the order the frames were found in the drawing. Unknown values fall back
        /// to top-to-bottom rows, left to right. The list is rebuilt in place, and a copy is returned.
        /// </summary>
        public IReadOnlyList<SmartPrintRecord> Sort(IEnumerable<SmartPrintRecord> records, SmartPrintOrderMode orderMode)
        {
            // Null items are dropped first because every comparer below reads Center without a
            // null check.
            var list = (records ?? Array.Empty<SmartPrintRecord>()).Where(item => item != null).ToList();
            if (list.Count <= 1)
            {
                return list;
            }

            switch (orderMode)
            {
                case SmartPrintOrderMode.LeftRightTopBottom:
                    SortByColumns(list, leftToRight: true, topToBottom: true);
                    break;
                case SmartPrintOrderMode.BottomTopRightLeft:
                    SortByRows(list, topToBottom: false, leftToRight: false);
                    break;
                case SmartPrintOrderMode.RightLeftBottomTop:
                    SortByColumns(list, leftToRight: false, topToBottom: false);
                    break;
                case SmartPrintOrderMode.RightToLeftTopToBottom:
                    SortByColumns(list, leftToRight: false, topToBottom: true);
                    break;
                case SmartPrintOrderMode.ByFrameName:
                    SortByRows(list, topToBottom: true, leftToRight: true);
                    // Names compare ordinal ignoring case with no number splitting, so "A3" and
                    // "a3" tie and "A10" sorts before "A2".
                    list = list.OrderBy(item => item.DeclaredFrameName ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList();
                    break;
                case SmartPrintOrderMode.BusinessRule:
                    SortByRows(list, topToBottom: true, leftToRight: true);
                    SortByDrawingNoThenName(list);
                    break;
                case SmartPrintOrderMode.PageArrangement:
                case SmartPrintOrderMode.CadOrder:
                    break;
                default:
                    SortByRows(list, topToBottom: true, leftToRight: true);
                    break;
            }

            return list;
        }

        /// <summary>
        /// Runs the geometric Sort, then re-sorts the whole list by natural drawing number and
        /// drawing name, so position decides nothing between different numbers. List.Sort is not
        /// stable, so for records equal on number and name the FrameHandle text, compared ignoring
        /// case, is the only defined tie-break.
        /// </summary>
        public IReadOnlyList<SmartPrintRecord> SortByDrawingNoThenGeometry(IEnumerable<SmartPrintRecord> records, SmartPrintOrderMode orderMode)
        {
            var sorted = Sort(records, orderMode).ToList();
            sorted.Sort((a, b) =>
            {
                var compare = CompareDrawingNoThenName(a, b);
                if (compare != 0)
                {
                    return compare;
                }

                return string.Compare(a?.FrameHandle ?? string.Empty, b?.FrameHandle ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            });
            return sorted;
        }

        /// <summary>
        /// Duplicates are removed before sorting, so they neither shift the row and column averages
        /// nor take a sequence number. Sequence is the 1-based position after sorting, so three
        /// surviving frames get 1, 2 and 3 with no gaps. One resolver instance serves every record.
        /// </summary>
        public IReadOnlyList<SmartPrintJob> BuildJobs(IEnumerable<SmartPrintRecord> records, SmartPrintOrderMode orderMode)
        {
            var deduplicated = DeduplicateForPrint(records);
            var orderedRecords = Sort(deduplicated, orderMode).ToList();
            var jobs = new List<SmartPrintJob>(orderedRecords.Count);
            var resolver = new SmartPrintPaperResolverService();
            for (var i = 0; i < orderedRecords.Count; i++)
            {
                var record = orderedRecords[i];
                var paper = resolver.Resolve(record);
                // Null record strings become empty here; the paper fields come from the resolver
                // and the declared values straight from the record, so both are kept side by side
                // on the job.
                jobs.Add(new SmartPrintJob
                {
                    Sequence = i + 1,
                    DrawingName = record.DrawingName ?? string.Empty,
                    DrawingNo = record.DrawingNo ?? string.Empty,
                    FrameName = paper.FrameName,
                    PaperLongMm = paper.PaperLongMm,
                    PaperShortMm = paper.PaperShortMm,
                    PaperScaleDenominator = paper.ScaleDenominator,
                    DeclaredFrameName = record.DeclaredFrameName ?? string.Empty,
                    DeclaredScaleDenominator = record.DeclaredScaleDenominator,
                    UsesFrameGeometryPaperSize = paper.UsesFrameGeometryPaperSize,
                    FrameHandle = record.FrameHandle ?? string.Empty,
                    FrameLayer = record.FrameLayer ?? string.Empty,
                    MinPoint = record.MinPoint,
                    MaxPoint = record.MaxPoint
                });
            }

            return jobs;
        }

        public string BuildSingleFileName(SmartPrintJob job, string extension, SmartPrintSettings settings)
        {
            // D2 pads to at least two digits, so 3 becomes "03" and 123 stays "123"; with no job
            // the number falls back to 1.
            var sequence = (job?.Sequence ?? 1).ToString("D2");
            var mode = settings?.SingleFileNameMode ?? SmartPrintSingleFileNameMode.SequenceDrawingNoNameFrame;
            var pattern = settings?.SingleFileNamePattern;
            // A non-blank pattern wins over the mode. If substitution and normalisation leave
            // nothing, for example a pattern of only "{图号}" for a job with no drawing number, the
            // mode-based name below is used instead.
            if (!string.IsNullOrWhiteSpace(pattern))
            {
                var patterned = ApplySingleFileNamePattern(pattern, job);
                if (!string.IsNullOrWhiteSpace(patterned))
                {
                    return SanitizeFileName(patterned) + extension;
                }
            }

            switch (mode)
            {
                case SmartPrintSingleFileNameMode.DrawingNoNameFrame:
                    return BuildFileName(new[] { job?.DrawingNo, job?.DrawingName, job?.FrameName }, extension, sequence);
                case SmartPrintSingleFileNameMode.DrawingNoName:
                    return BuildFileName(new[] { job?.DrawingNo, job?.DrawingName }, extension, sequence);
                case SmartPrintSingleFileNameMode.SequenceOnly:
                    // Unlike the other branches, this result is not passed through
                    // SanitizeFileName; the padded number holds only digits.
                    return sequence + extension;
                default:
                    // BuildFileName drops blank parts, and if every part is blank the padded
                    // sequence becomes the name.
                    return BuildFileName(new[] { job?.SequenceText, job?.DrawingNo, job?.DrawingName, job?.FrameName }, extension, sequence);
            }
        }

        /// <summary>
        /// Temp file and bookmark share the same two-digit padding, so sequence 7 gives "07.pdf"
        /// and the bookmark "07".
        /// </summary>
        public string BuildMergedTempFileName(int sequence)
        {
            return sequence.ToString("D2") + ".pdf";
        }

        public string BuildMergedBookmarkTitle(int sequence)
        {
            return sequence.ToString("D2");
        }

        public string BuildMergedFileName(string drawingFileNameWithoutExtension)
        {
            return SanitizeFileName(drawingFileNameWithoutExtension) + ".pdf";
        }

        /// <summary>
        /// Blank or null input becomes the fixed fallback name. Otherwise the value is trimmed, and
        /// each character that Path.GetInvalidFileNameChars reports for the running platform
        /// becomes '_', so "A/1:Plan" on Windows becomes "A_1_Plan".
        /// </summary>
        public string SanitizeFileName(string value)
        {
            var result = string.IsNullOrWhiteSpace(value) ? "未命名" : value.Trim();
            foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            {
                result = result.Replace(c, '_');
            }

            return result;
        }

        private static string ApplySingleFileNamePattern(string pattern, SmartPrintJob job)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                return string.Empty;
            }

            // The four placeholders stand for sequence, drawing name, drawing number and frame
            // name, matching the job properties they read. string.Replace matches ordinal and
            // case-sensitive whatever the dictionary's comparer, and a placeholder not in this
            // list stays in the text as written.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["{序号}"] = job?.SequenceText ?? string.Empty,
                ["{图名}"] = (job?.DrawingName ?? string.Empty).Trim(),
                ["{图号}"] = (job?.DrawingNo ?? string.Empty).Trim(),
                ["{图幅}"] = (job?.FrameName ?? string.Empty).Trim()
            };

            var result = pattern;
            // For example, pattern "{序号} {图号}-{图名}" with sequence "01", number "A-1" and name
            // "Plan" gives "01 A-1-Plan", which normalises to "01_A_1_Plan"; hyphens inside values
            // become underscores too.
            foreach (var pair in values)
            {
                result = result.Replace(pair.Key, pair.Value ?? string.Empty);
            }

            return NormalizeFileNameTemplateResult(result);
        }

        /// <summary>
        /// Collapses every run of '_', '-' and whitespace into one '_' and strips separators from
        /// both ends, so empty placeholders leave no doubled or dangling separators: "01__" becomes
        /// "01".
        /// </summary>
        private static string NormalizeFileNameTemplateResult(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var builder = new System.Text.StringBuilder(value.Length);
            var lastWasSeparator = false;
            var chars = value.Trim();
            for (var i = 0; i < chars.Length; i++)
            {
                var ch = chars[i];
                var isSeparator = ch == '_' || ch == '-' || char.IsWhiteSpace(ch);
                if (isSeparator)
                {
                    if (!lastWasSeparator)
                    {
                        builder.Append('_');
                        lastWasSeparator = true;
                    }

                    continue;
                }

                builder.Append(ch);
                lastWasSeparator = false;
            }

            // The final Trim removes the '_' the loop emits for separators at either end, such as
            // a leading '-' that survived the earlier whitespace Trim.
            return builder.ToString().Trim('_', '-', ' ');
        }

        /// <summary>
        /// Joins the non-blank parts, each trimmed, with '_' and sanitizes the result; defaultName
        /// is used unsanitized, and only when every part is blank.
        /// </summary>
        private string BuildFileName(IEnumerable<string> parts, string extension, string defaultName)
        {
            var valid = new List<string>();
            foreach (var part in parts ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(part))
                {
                    continue;
                }

                valid.Add(part.Trim());
            }

            if (valid.Count == 0)
            {
                return defaultName + extension;
            }

            return SanitizeFileName(string.Join("_", valid)) + extension;
        }

        /// <summary>
        /// Each record is compared with every record already kept, and the first match marks it a
        /// duplicate. Tolerances come from the kept record, so the test is not symmetric. A kept
        /// 420x297 frame gives a centre tolerance of max(297*0.05, 5) = 14.85 and size tolerances
        /// of 8.4 and 5.94. A 425x297 frame 10 units off-centre therefore counts as the same frame
        /// and is dropped.
        /// </summary>
        private static IReadOnlyList<SmartPrintRecord> Deduplicate(IEnumerable<SmartPrintRecord> records)
        {
            var result = new List<SmartPrintRecord>();
            foreach (var item in records.Where(item => item != null))
            {
                var duplicated = false;
                foreach (var exists in result)
                {
                    // The floors of 5 and 1 drawing units keep small frames from needing an almost
                    // exact match.
                    var tolerance = Math.Max(Math.Min(exists.Width, exists.Height) * 0.05, 5.0);
                    var widthTolerance = Math.Max(exists.Width * 0.02, 1.0);
                    var heightTolerance = Math.Max(exists.Height * 0.02, 1.0);
                    if (GetDistance(exists.Center, item.Center) <= tolerance
                        && Math.Abs(exists.Width - item.Width) <= widthTolerance
                        && Math.Abs(exists.Height - item.Height) <= heightTolerance)
                    {
                        duplicated = true;
                        break;
                    }
                }

                if (!duplicated)
                {
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// Groups records into rows by centre Y, then orders the rows and the records inside each
        /// row. The tolerance is 35% of the average height, at least 1. With 297-high frames it is
        /// 103.95, so centres at Y 500 and 480 share a row while one at Y 100 starts a new row.
        /// </summary>
        private static void SortByRows(List<SmartPrintRecord> records, bool topToBottom, bool leftToRight)
        {
            var rowTolerance = Math.Max(GetAverageHeight(records) * 0.35, 1d);
            var groups = new List<List<SmartPrintRecord>>();
            // Pre-sorting by Y means each record meets rows built from its neighbours; FindGroup
            // takes the first row whose current average Y is within tolerance, and that average
            // shifts as records join.
            records.Sort((a, b) => topToBottom ? b.Center.Y.CompareTo(a.Center.Y) : a.Center.Y.CompareTo(b.Center.Y));
            foreach (var item in records)
            {
                var group = FindGroup(groups, item.Center.Y, rowTolerance, yAxis: true);
                if (group == null)
                {
                    group = new List<SmartPrintRecord>();
                    groups.Add(group);
                }

                group.Add(item);
            }

            // Rows are ordered by their average Y, and the caller's list is refilled row by row.
            // List.Sort is unstable, so records with equal coordinates have no fixed order.
            groups.Sort((a, b) => topToBottom ? GetAverageY(b).CompareTo(GetAverageY(a)) : GetAverageY(a).CompareTo(GetAverageY(b)));
            records.Clear();
            foreach (var group in groups)
            {
                group.Sort((a, b) => leftToRight ? a.Center.X.CompareTo(b.Center.X) : b.Center.X.CompareTo(a.Center.X));
                records.AddRange(group);
            }
        }

        /// <summary>
        /// Same scheme as SortByRows with the axes swapped: columns form on centre X within 35% of
        /// the average width (at least 1), are ordered by average X, and each column is then
        /// ordered by Y.
        /// </summary>
        private static void SortByColumns(List<SmartPrintRecord> records, bool leftToRight, bool topToBottom)
        {
            var columnTolerance = Math.Max(GetAverageWidth(records) * 0.35, 1d);
            var groups = new List<List<SmartPrintRecord>>();
            records.Sort((a, b) => leftToRight ? a.Center.X.CompareTo(b.Center.X) : b.Center.X.CompareTo(a.Center.X));
            foreach (var item in records)
            {
                var group = FindGroup(groups, item.Center.X, columnTolerance, yAxis: false);
                if (group == null)
                {
                    group = new List<SmartPrintRecord>();
                    groups.Add(group);
                }

                group.Add(item);
            }

            groups.Sort((a, b) => leftToRight ? GetAverageX(a).CompareTo(GetAverageX(b)) : GetAverageX(b).CompareTo(GetAverageX(a)));
            records.Clear();
            foreach (var group in groups)
            {
                group.Sort((a, b) => topToBottom ? b.Center.Y.CompareTo(a.Center.Y) : a.Center.Y.CompareTo(b.Center.Y));
                records.AddRange(group);
            }
        }

        /// <summary>
        /// OrderBy is stable, so records with the same drawing number and name keep the order they
        /// came in.
        /// </summary>
        private static void SortByDrawingNoThenName(List<SmartPrintRecord> records)
        {
            // The result is written back into the same list object, so Sort keeps working with its
            // own reference.
            var ordered = records.OrderBy(item => item, Comparer<SmartPrintRecord>.Create(CompareDrawingNoThenName)).ToList();
            records.Clear();
            records.AddRange(ordered);
        }

        /// <summary>
        /// Natural drawing-number order decides first and drawing names break ties, ordinal
        /// ignoring case. A null number or name counts as empty, which sorts before any non-empty
        /// value.
        /// </summary>
        private static int CompareDrawingNoThenName(SmartPrintRecord left, SmartPrintRecord right)
        {
            var compare = CompareDrawingNo(left?.DrawingNo, right?.DrawingNo);
            if (compare != 0)
            {
                return compare;
            }

            return string.Compare(left?.DrawingName ?? string.Empty, right?.DrawingName ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first group whose average on the chosen axis lies within tolerance, not the
        /// closest one; null tells the caller to start a new group.
        /// </summary>
        private static List<SmartPrintRecord> FindGroup(List<List<SmartPrintRecord>> groups, double value, double tolerance, bool yAxis)
        {
            foreach (var group in groups)
            {
                var avg = yAxis ? GetAverageY(group) : GetAverageX(group);
                if (Math.Abs(avg - value) <= tolerance)
                {
                    return group;
                }
            }

            return null;
        }

        /// <summary>
        /// Max(count, 1) avoids dividing by zero, so an empty list averages to 0; the same holds
        /// for the three helpers below.
        /// </summary>
        private static double GetAverageX(List<SmartPrintRecord> records)
        {
            return records.Sum(item => item.Center.X) / Math.Max(records.Count, 1);
        }

        private static double GetAverageY(List<SmartPrintRecord> records)
        {
            return records.Sum(item => item.Center.Y) / Math.Max(records.Count, 1);
        }

        private static double GetAverageWidth(List<SmartPrintRecord> records)
        {
            return records.Sum(item => item.Width) / Math.Max(records.Count, 1);
        }

        private static double GetAverageHeight(List<SmartPrintRecord> records)
        {
            return records.Sum(item => item.Height) / Math.Max(records.Count, 1);
        }

        private static double GetDistance(CadPoint left, CadPoint right)
        {
            var dx = left.X - right.X;
            var dy = left.Y - right.Y;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }

        /// <summary>
        /// Natural comparison token by token: two numeric tokens compare as integers, anything else
        /// as text ignoring case. "A-10" against "A-2" splits into ["A-","10"] and ["A-","2"], and
        /// 10 &gt; 2 puts A-2 first. "A01" and "A1" compare equal because 01 and 1 parse to the
        /// same number.
        /// </summary>
        private static int CompareDrawingNo(string left, string right)
        {
            var leftTokens = SplitNaturalTokens(left);
            var rightTokens = SplitNaturalTokens(right);
            var maxCount = Math.Min(leftTokens.Count, rightTokens.Count);
            for (var i = 0; i < maxCount; i++)
            {
                var leftToken = leftTokens[i];
                var rightToken = rightTokens[i];
                int leftNumber;
                int rightNumber;
                // Digit runs too long for int fail to parse and fall back to text comparison.
                var leftIsNumber = int.TryParse(leftToken, out leftNumber);
                var rightIsNumber = int.TryParse(rightToken, out rightNumber);
                if (leftIsNumber && rightIsNumber)
                {
                    var numberCompare = leftNumber.CompareTo(rightNumber);
                    if (numberCompare != 0)
                    {
                        return numberCompare;
                    }

                    continue;
                }

                var stringCompare = string.Compare(leftToken, rightToken, StringComparison.OrdinalIgnoreCase);
                if (stringCompare != 0)
                {
                    return stringCompare;
                }
            }

            // When all shared tokens match, the side with fewer tokens sorts first, so "A" comes
            // before "A1" and an empty or null number comes before any other.
            return leftTokens.Count.CompareTo(rightTokens.Count);
        }

        /// <summary>
        /// Splits text at each change between digit and non-digit characters, so "B12a" gives
        /// ["B","12","a"]; null or empty input gives no tokens.
        /// </summary>
        private static List<string> SplitNaturalTokens(string value)
        {
            var tokens = new List<string>();
            var text = value ?? string.Empty;
            if (text.Length == 0)
            {
                return tokens;
            }

            var currentStart = 0;
            var currentIsDigit = char.IsDigit(text[0]);
            for (var i = 1; i < text.Length; i++)
            {
                var digit = char.IsDigit(text[i]);
                if (digit != currentIsDigit)
                {
                    tokens.Add(text.Substring(currentStart, i - currentStart));
                    currentStart = i;
                    currentIsDigit = digit;
                }
            }

            tokens.Add(text.Substring(currentStart));
            return tokens;
        }
    }

    /// <summary>
    /// Plain mutable settings bag read and written by SmartPrintSettingsService; a value absent
    /// from a loaded file is not filled from CreateDefault.
    /// </summary>
    public sealed class SmartPrintSettings
    {
        public string OutputDirectory { get; set; }

        public string PlotStyleTable { get; set; }

        public string PdfDeviceName { get; set; }

        public string OutputFormat { get; set; }

        public double MarginTopMm { get; set; }

        public double MarginBottomMm { get; set; }

        public double MarginLeftMm { get; set; }

        public double MarginRightMm { get; set; }

        public bool MergePdf { get; set; }

        public bool OpenAfterPublish { get; set; }

        public string SingleFileNamePattern { get; set; }

        public SmartPrintSingleFileNameMode SingleFileNameMode { get; set; }

        public SmartPrintRangeMode RangeMode { get; set; }

        public SmartPrintOrderMode OrderMode { get; set; }

        public string FrameLayerName { get; set; }

        /// <summary>
        /// Starting values: output to a folder on the current user's desktop, PDF format, zero
        /// margins and no merging. The file-name pattern is taken from SmartPrintNamingCatalog for
        /// the same mode that SingleFileNameMode is set to.
        /// </summary>
        public static SmartPrintSettings CreateDefault()
        {
            return new SmartPrintSettings
            {
                OutputDirectory = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "BRIBEVO_PrintOutput"),
                OutputFormat = "PDF",
                PlotStyleTable = "monochrome.ctb",
                PdfDeviceName = "HC_输出PDF.pc3",
                MarginTopMm = 0,
                MarginBottomMm = 0,
                MarginLeftMm = 0,
                MarginRightMm = 0,
                MergePdf = false,
                OpenAfterPublish = false,
                SingleFileNamePattern = SmartPrintNamingCatalog.GetDefaultPattern(SmartPrintSingleFileNameMode.SequenceDrawingNoNameFrame),
                SingleFileNameMode = SmartPrintSingleFileNameMode.SequenceDrawingNoNameFrame,
                RangeMode = SmartPrintRangeMode.AllRecognizedFrames,
                OrderMode = SmartPrintOrderMode.TopBottomLeftRight,
                FrameLayerName = "示例建筑图框"
            };
        }
    }
}
