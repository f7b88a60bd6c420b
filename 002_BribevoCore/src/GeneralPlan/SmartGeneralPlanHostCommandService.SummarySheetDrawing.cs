/*
 * Draws the summary-sheet tables as polylines and text on the summary layer through the
 * environment's drafting service. The tables cover grouped marked entities, review issues in a
 * five-column and a six-column layout, subtotal rows, a statistics box and a footer box. Each row
 * method calls DrawGridColumns for the row's bottom rule and inner dividers, then places text at x
 * offsets found by summing the widths of the columns to its left. Rows draw downward from the top
 * Y they are given, so callers must lower topY by the row height between rows. The file also
 * declares small mutable data classes for groups, directional adjacency, bounding boxes, fire-note
 * layouts and layer diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.GeneralPlan
{
    public sealed partial class SmartGeneralPlanHostCommandService
    {
        /// <summary>
        /// Draws one row for a grouped entity record in five columns whose widths total 14000. The
        /// columns hold category, layer, entity type, count and sample names. Each text is drawn
        /// 280 below the row top with a height of 280.
        /// </summary>
        private void DrawSummaryGroupRow(double leftX, double topY, GeneralPlanBatchGroupRecord group)
        {
            // These widths must stay identical to those in DrawSummaryGroupTotalRow, or the
            // dividers of the total row will not line up with the data rows above it.
            var widths = new[] { 2500d, 4100d, 2200d, 1600d, 3600d };
            DrawGridColumns(leftX, topY, SummaryRowHeight, widths);
            DrawLeft(FitText(group.Category, 10), leftX + SummaryMargin, topY - 280d, 280d);
            DrawLeft(FitText(group.LayerName, 18), leftX + widths[0] + SummaryMargin, topY - 280d, 280d);
            // The placeholder passes through FitText as well, so the fallback text is also held to
            // the 10-character limit.
            DrawLeft(FitText(SafeValue(group.EntityType, "(未知)"), 10), leftX + widths[0] + widths[1] + SummaryMargin, topY - 280d, 280d);
            // The count is centred in the fourth column and is not shortened. For example, x =
            // leftX + 2500 + 4100 + 2200 + 800 = leftX + 9600.
            DrawCentered(group.Count.ToString(), leftX + widths[0] + widths[1] + widths[2] + widths[3] / 2d, topY - 280d, 280d);
            // Only the first two sample names are shown, joined with "、", and the joined text is
            // cut to 16 characters.
            DrawLeft(FitText(string.Join("、", group.SampleNames.Take(2)), 16), leftX + widths[0] + widths[1] + widths[2] + widths[3] + SummaryMargin, topY - 280d, 280d);
        }

        /// <summary>
        /// Draws the subtotal row under a block of group rows. It shows the group and object counts
        /// for the current block beside the overall totals, and uses the same five column widths as
        /// the data rows.
        /// </summary>
        private void DrawSummaryGroupTotalRow(double leftX, double topY, int pageGroupCount, int totalGroupCount, int pageObjectCount, int totalObjectCount)
        {
            var widths = new[] { 2500d, 4100d, 2200d, 1600d, 3600d };
            DrawGridColumns(leftX, topY, SummaryRowHeight, widths);
            DrawLeft("本块小计", leftX + SummaryMargin, topY - 280d, 280d);
            DrawLeft(pageGroupCount.ToString() + " 组", leftX + widths[0] + SummaryMargin, topY - 280d, 280d);
            DrawLeft("对象数", leftX + widths[0] + widths[1] + SummaryMargin, topY - 280d, 280d);
            DrawCentered(pageObjectCount.ToString(), leftX + widths[0] + widths[1] + widths[2] + widths[3] / 2d, topY - 280d, 280d);
            // The overall totals go in the wide last column as one combined string.
            DrawLeft("总计 " + totalGroupCount.ToString() + " 组/" + totalObjectCount.ToString() + " 个", leftX + widths[0] + widths[1] + widths[2] + widths[3] + SummaryMargin, topY - 280d, 280d);
        }

        /// <summary>
        /// Draws the header of the five-column issue table, which uses widths that also total
        /// 14000. Labels are centred 340 below the top with a height of 290, inside
        /// SummaryHeaderHeight instead of the row height. For example, the first label sits at
        /// leftX + 900.
        /// </summary>
        private void DrawSummaryIssueHeader(double leftX, double topY)
        {
            var widths = new[] { 1800d, 2600d, 1800d, 4200d, 3600d };
            DrawGridColumns(leftX, topY, SummaryHeaderHeight, widths);
            DrawCentered("类型", leftX + widths[0] / 2d, topY - 340d, 290d);
            DrawCentered("规则", leftX + widths[0] + widths[1] / 2d, topY - 340d, 290d);
            DrawCentered("等级", leftX + widths[0] + widths[1] + widths[2] / 2d, topY - 340d, 290d);
            DrawCentered("对象关系", leftX + widths[0] + widths[1] + widths[2] + widths[3] / 2d, topY - 340d, 290d);
            DrawCentered("实测/要求", leftX + widths[0] + widths[1] + widths[2] + widths[3] + widths[4] / 2d, topY - 340d, 290d);
        }

        /// <summary>
        /// Draws one issue in the same five columns as DrawSummaryIssueHeader. SafeValue gives each
        /// missing text field its own placeholder, and FitText then caps each column at its own
        /// character limit.
        /// </summary>
        private void DrawSummaryIssueRow(double leftX, double topY, GeneralPlanReviewIssueRecord issue)
        {
            var widths = new[] { 1800d, 2600d, 1800d, 4200d, 3600d };
            DrawGridColumns(leftX, topY, SummaryRowHeight, widths);
            DrawLeft(FitText(SafeValue(issue.ReviewType, "(未分类)"), 10), leftX + SummaryMargin, topY - 280d, 280d);
            DrawLeft(FitText(SafeValue(issue.RuleCode, "(无规则)"), 14), leftX + widths[0] + SummaryMargin, topY - 280d, 280d);
            DrawLeft(FitText(SafeValue(issue.Severity, "(未分级)"), 8), leftX + widths[0] + widths[1] + SummaryMargin, topY - 280d, 280d);
            // The width of the relation column comes from the shared SummaryRelationMaxChars
            // constant, not a literal, so the detailed row uses the same limit.
            DrawLeft(FitText(BuildIssuePairText(issue), SummaryRelationMaxChars), leftX + widths[0] + widths[1] + widths[2] + SummaryMargin, topY - 280d, 280d);
            DrawLeft(FitText(FormatIssueValue(issue), 18), leftX + widths[0] + widths[1] + widths[2] + widths[3] + SummaryMargin, topY - 280d, 280d);
        }

        /// <summary>
        /// Draws the subtotal row of the five-column issue table. The block count and the total
        /// count sit in separate label and value cells.
        /// </summary>
        private void DrawSummaryIssueTotalRow(double leftX, double topY, int pageCount, int totalCount)
        {
            var widths = new[] { 1800d, 2600d, 1800d, 4200d, 3600d };
            DrawGridColumns(leftX, topY, SummaryRowHeight, widths);
            DrawLeft("本块小计", leftX + SummaryMargin, topY - 280d, 280d);
            DrawLeft(pageCount.ToString() + " 条", leftX + widths[0] + SummaryMargin, topY - 280d, 280d);
            DrawLeft("问题总数", leftX + widths[0] + widths[1] + SummaryMargin, topY - 280d, 280d);
            DrawLeft(totalCount.ToString() + " 条", leftX + widths[0] + widths[1] + widths[2] + SummaryMargin, topY - 280d, 280d);
        }

        /// <summary>
        /// Draws the header of the six-column issue table. The widths 1600+2200+1600+3400+2600+2600
        /// also total 14000, so the extra description column fits by narrowing the others.
        /// </summary>
        private void DrawSummaryIssueHeaderDetailed(double leftX, double topY)
        {
            var widths = new[] { 1600d, 2200d, 1600d, 3400d, 2600d, 2600d };
            DrawGridColumns(leftX, topY, SummaryHeaderHeight, widths);
            DrawCentered("类型", leftX + widths[0] / 2d, topY - 340d, 290d);
            DrawCentered("规则", leftX + widths[0] + widths[1] / 2d, topY - 340d, 290d);
            DrawCentered("等级", leftX + widths[0] + widths[1] + widths[2] / 2d, topY - 340d, 290d);
            DrawCentered("对象关系", leftX + widths[0] + widths[1] + widths[2] + widths[3] / 2d, topY - 340d, 290d);
            DrawCentered("实测/要求", leftX + widths[0] + widths[1] + widths[2] + widths[3] + widths[4] / 2d, topY - 340d, 290d);
            DrawCentered("说明", leftX + widths[0] + widths[1] + widths[2] + widths[3] + widths[4] + widths[5] / 2d, topY - 340d, 290d);
        }

        /// <summary>
        /// Draws one issue in the six-column layout. The first five cells match
        /// DrawSummaryIssueRow, and the sixth holds the description text capped at 16 characters.
        /// </summary>
        private void DrawSummaryIssueRowDetailed(double leftX, double topY, GeneralPlanReviewIssueRecord issue)
        {
            var widths = new[] { 1600d, 2200d, 1600d, 3400d, 2600d, 2600d };
            DrawGridColumns(leftX, topY, SummaryRowHeight, widths);
            DrawLeft(FitText(SafeValue(issue.ReviewType, "(未分类)"), 10), leftX + SummaryMargin, topY - 280d, 280d);
            DrawLeft(FitText(SafeValue(issue.RuleCode, "(无规则)"), 14), leftX + widths[0] + SummaryMargin, topY - 280d, 280d);
            DrawLeft(FitText(SafeValue(issue.Severity, "(未分级)"), 8), leftX + widths[0] + widths[1] + SummaryMargin, topY - 280d, 280d);
            DrawLeft(FitText(BuildIssuePairText(issue), SummaryRelationMaxChars), leftX + widths[0] + widths[1] + widths[2] + SummaryMargin, topY - 280d, 280d);
            DrawLeft(FitText(FormatIssueValue(issue), 18), leftX + widths[0] + widths[1] + widths[2] + widths[3] + SummaryMargin, topY - 280d, 280d);
            DrawLeft(FitText(BuildIssueDescriptionText(issue), 16), leftX + widths[0] + widths[1] + widths[2] + widths[3] + widths[4] + SummaryMargin, topY - 280d, 280d);
        }

        /// <summary>
        /// Draws the subtotal row of the six-column issue table. It repeats the block and total
        /// counts in the last column as a "current / total" pair.
        /// </summary>
        private void DrawSummaryIssueTotalRowDetailed(double leftX, double topY, int pageCount, int totalCount)
        {
            var widths = new[] { 1600d, 2200d, 1600d, 3400d, 2600d, 2600d };
            DrawGridColumns(leftX, topY, SummaryRowHeight, widths);
            DrawLeft("本块小计", leftX + SummaryMargin, topY - 280d, 280d);
            DrawLeft(pageCount.ToString() + " 条", leftX + widths[0] + SummaryMargin, topY - 280d, 280d);
            DrawLeft("问题总数", leftX + widths[0] + widths[1] + SummaryMargin, topY - 280d, 280d);
            DrawLeft(totalCount.ToString() + " 条", leftX + widths[0] + widths[1] + widths[2] + SummaryMargin, topY - 280d, 280d);
            DrawLeft("当前页 " + pageCount.ToString() + " / 总共 " + totalCount.ToString(), leftX + widths[0] + widths[1] + widths[2] + widths[3] + SummaryMargin, topY - 280d, 280d);
        }

        /// <summary>
        /// Draws a fixed 1240-high box with a title, a rule at SummaryHeaderHeight below the top,
        /// and one line of record, group and object counts.
        /// </summary>
        private void DrawFinalSummaryBlock(double leftX, double currentTop, int recordCount, int groupCount, int objectCount, int issueCount)
        {
            double height = 1240d;
            DrawBox(leftX, currentTop, SummaryWidth, height);
            // The title is centred at leftX + 7000, which is half of the 14000 total that the grid
            // widths in this file add up to.
            DrawCentered("成果统计", leftX + 7000d, currentTop - 340d, 420d);
            DrawHorizontalLine(leftX, currentTop - SummaryHeaderHeight, SummaryWidth);
            DrawLeft("标记记录 " + recordCount.ToString() + " 条    分组结果 " + groupCount.ToString() + " 组    汇总对象 " + objectCount.ToString() + " 个", leftX + SummaryMargin, currentTop - SummaryHeaderHeight - 280d, SummaryTextHeight);
        }

        /// <summary>
        /// Builds the same box as DrawFinalSummaryBlock. Its single text line adds the adjacency
        /// count, the compliant, warning and missing counts from adjacencyStatistics, and the issue
        /// count.
        /// </summary>
        private void DrawFinalSummaryBlockDetailed(
            double leftX,
            double currentTop,
            int recordCount,
            int groupCount,
            int objectCount,
            int issueCount,
            int adjacencyCount,
            DirectionalAdjacencyStatistics adjacencyStatistics)
        {
            double height = 1240d;
            DrawBox(leftX, currentTop, SummaryWidth, height);
            DrawCentered("成果统计", leftX + 7000d, currentTop - 340d, 420d);
            DrawHorizontalLine(leftX, currentTop - SummaryHeaderHeight, SummaryWidth);
            // The text is not passed through FitText, so the length of this line is not capped.
            DrawLeft(
                "标记记录 " + recordCount.ToString() + " 条   分组结果 " + groupCount.ToString() + " 组   汇总对象 " + objectCount.ToString() + " 个   四向相邻 " + adjacencyCount.ToString() + " 项   合规 " + adjacencyStatistics.CompliantCount.ToString() + " / 不足 " + adjacencyStatistics.WarningCount.ToString() + " / 缺项 " + adjacencyStatistics.MissingCount.ToString() + "   审查问题 " + issueCount.ToString() + " 条",
                leftX + SummaryMargin,
                currentTop - SummaryHeaderHeight - 280d,
                SummaryTextHeight);
        }

        /// <summary>
        /// Draws the footer box with the same geometry as the statistics block. Its text line holds
        /// the current local time, the host platform and the key returned by BuildDrawingKey.
        /// </summary>
        private void DrawSummaryFooterBlock(double leftX, double currentTop)
        {
            double height = 1240d;
            DrawBox(leftX, currentTop, SummaryWidth, height);
            DrawCentered("成果尾注", leftX + 7000d, currentTop - 340d, 420d);
            DrawHorizontalLine(leftX, currentTop - SummaryHeaderHeight, SummaryWidth);
            // DateTime.Now is read at draw time, so each run stamps the moment of drawing in local
            // time.
            DrawLeft("生成时间 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "    宿主 " + _environment.Platform.ToString() + "    图纸键 " + BuildDrawingKey(), leftX + SummaryMargin, currentTop - SummaryHeaderHeight - 280d, SummaryTextHeight);
        }

        /// <summary>
        /// Draws a closed rectangle from four corners, starting at the top-left and running
        /// clockwise. It extends downward by height from topY.
        /// </summary>
        private void DrawBox(double leftX, double topY, double width, double height)
        {
            _environment.DraftingService.DrawPolyline(
                new[]
                {
                    new CadPoint(leftX, topY),
                    new CadPoint(leftX + width, topY),
                    new CadPoint(leftX + width, topY - height),
                    new CadPoint(leftX, topY - height)
                },
                true,
                SummaryLayerName,
                2);
        }

        /// <summary>
        /// Draws an open two-point polyline from leftX to leftX + width at a fixed y.
        /// </summary>
        private void DrawHorizontalLine(double leftX, double y, double width)
        {
            _environment.DraftingService.DrawPolyline(
                new[] { new CadPoint(leftX, y), new CadPoint(leftX + width, y) },
                false,
                SummaryLayerName,
                2);
        }

        /// <summary>
        /// Draws an open two-point polyline from topY down to topY - height at a fixed x.
        /// </summary>
        private void DrawVerticalLine(double x, double topY, double height)
        {
            _environment.DraftingService.DrawPolyline(
                new[] { new CadPoint(x, topY), new CadPoint(x, topY - height) },
                false,
                SummaryLayerName,
                2);
        }

        /// <summary>
        /// Draws only the row's bottom rule, spanning SummaryWidth, and the dividers between
        /// columns. The top edge and the outer sides are not drawn here, so the rule above the row
        /// or an enclosing box must supply them. For example, widths {2500, 4100, 2200, 1600, 3600}
        /// give dividers at leftX + 2500, 6600, 8800 and 10400. A list with fewer than two widths
        /// draws only the horizontal rule.
        /// </summary>
        private void DrawGridColumns(double leftX, double topY, double height, IReadOnlyList<double> widths)
        {
            DrawHorizontalLine(leftX, topY - height, SummaryWidth);
            double currentX = leftX;
            for (var i = 0; i < widths.Count - 1; i++)
            {
                currentX += widths[i];
                DrawVerticalLine(currentX, topY, height);
            }
        }

        /// <summary>
        /// Draws text centred on (x, y) on the summary layer.
        /// </summary>
        private void DrawCentered(string text, double x, double y, double height)
        {
            _environment.DraftingService.DrawText(text, new CadPoint(x, y), height, SummaryLayerName, 2, CadTextAlignment.Center);
        }

        /// <summary>
        /// Draws text left-aligned at (x, y) on the summary layer.
        /// </summary>
        private void DrawLeft(string text, double x, double y, double height)
        {
            _environment.DraftingService.DrawText(text, new CadPoint(x, y), height, SummaryLayerName, 2, CadTextAlignment.Left);
        }

        /// <summary>
        /// Returns an empty string for null, blank or non-positive limits. Otherwise it trims the
        /// text and, if the text is still too long, keeps maxChars - 1 characters and adds "…" so
        /// the result has exactly maxChars characters. For example, "ABCDEFGH" with a limit of 5
        /// gives "ABCD…". A limit of 1 returns only the first character, with no ellipsis. Length
        /// is counted in UTF-16 code units.
        /// </summary>
        private static string FitText(string text, int maxChars)
        {
            if (string.IsNullOrWhiteSpace(text) || maxChars <= 0)
            {
                return string.Empty;
            }

            var normalized = text.Trim();
            if (normalized.Length <= maxChars)
            {
                return normalized;
            }

            return maxChars <= 1 ? normalized.Substring(0, 1) : normalized.Substring(0, maxChars - 1) + "…";
        }

        /// <summary>
        /// Splits items into consecutive pages of the given size, and each page is copied into a
        /// new list. The last page may be shorter; for example, 7 items with size 3 give pages of
        /// 3, 3 and 1. Null input, empty input or a size of zero or less returns an empty list.
        /// </summary>
        private static IReadOnlyList<IReadOnlyList<T>> Chunk<T>(IReadOnlyList<T> items, int size)
        {
            var pages = new List<IReadOnlyList<T>>();
            if (items == null || items.Count == 0 || size <= 0)
            {
                return pages;
            }

            for (var i = 0; i < items.Count; i += size)
            {
                pages.Add(items.Skip(i).Take(size).ToList());
            }

            return pages;
        }

        /// <summary>
        /// Holds the data for one aggregated group: a count, the layer, category and entity type,
        /// and lists of sample names and handles. The strings and lists start empty, not null.
        /// </summary>
        private sealed class GeneralPlanMarkedEntityGroup
        {
            public int Count { get; set; }
            public string LayerName { get; set; } = string.Empty;
            public string Category { get; set; } = string.Empty;
            public string EntityType { get; set; } = string.Empty;
            public List<string> SampleNames { get; set; } = new List<string>();
            public List<string> Handles { get; set; } = new List<string>();
        }

        /// <summary>
        /// Holds the text for the four directions of one source entity.
        /// </summary>
        private sealed class DirectionalAdjacencySummary
        {
            public string SourceHandle { get; set; } = string.Empty;
            public string SourceName { get; set; } = string.Empty;
            public string SourceLayer { get; set; } = string.Empty;
            public string LeftText { get; set; } = string.Empty;
            public string RightText { get; set; } = string.Empty;
            public string TopText { get; set; } = string.Empty;
            public string BottomText { get; set; } = string.Empty;
        }

        /// <summary>
        /// Extends the per-direction text with separate retreat and fire text for each of the four
        /// directions.
        /// </summary>
        private sealed class DirectionalAdjacencyDetail
        {
            public string SourceHandle { get; set; } = string.Empty;
            public string SourceName { get; set; } = string.Empty;
            public string SourceLayer { get; set; } = string.Empty;
            public string LeftText { get; set; } = string.Empty;
            public string RightText { get; set; } = string.Empty;
            public string TopText { get; set; } = string.Empty;
            public string BottomText { get; set; } = string.Empty;
            public string LeftRetreatText { get; set; } = string.Empty;
            public string RightRetreatText { get; set; } = string.Empty;
            public string TopRetreatText { get; set; } = string.Empty;
            public string BottomRetreatText { get; set; } = string.Empty;
            public string LeftFireText { get; set; } = string.Empty;
            public string RightFireText { get; set; } = string.Empty;
            public string TopFireText { get; set; } = string.Empty;
            public string BottomFireText { get; set; } = string.Empty;
        }

        /// <summary>
        /// Holds integer counters that all start at zero. DrawFinalSummaryBlockDetailed reads the
        /// compliant, warning and missing counts from it.
        /// </summary>
        private sealed class DirectionalAdjacencyStatistics
        {
            public int SourceCount { get; set; }
            public int DirectionCount { get; set; }
            public int CompliantCount { get; set; }
            public int WarningCount { get; set; }
            public int MissingCount { get; set; }
            public int RetreatCount { get; set; }
            public int FireCount { get; set; }
        }

        /// <summary>
        /// Unlike the other data classes here, its string properties have no initializer and stay
        /// null until they are set.
        /// </summary>
        private sealed class DirectionalPair
        {
            public string Direction { get; set; }
            public GeneralPlanMarkedEntityRecord Target { get; set; }
            public double DistanceMeters { get; set; }
            public double FaceGapMeters { get; set; }
            public double OverlapMeters { get; set; }
            public string SourceKey { get; set; }
            public string TargetKey { get; set; }
        }

        private sealed class DirectionalFaceCandidate
        {
            public string Direction { get; set; }
            public double FaceGap { get; set; }
            public double Overlap { get; set; }
            public double SecondaryGap { get; set; }
        }

        /// <summary>
        /// Holds an axis-aligned box with computed centre coordinates.
        /// </summary>
        private sealed class GeneralPlanBoundingBox
        {
            public double MinX { get; set; }
            public double MinY { get; set; }
            public double MaxX { get; set; }
            public double MaxY { get; set; }

            /// <summary>
            /// Each centre is the midpoint of its axis. For example, MinX 4 and MaxX 10 give
            /// CenterX 7.
            /// </summary>
            public double CenterX => (MinX + MaxX) / 2d;
            public double CenterY => (MinY + MaxY) / 2d;

            /// <summary>
            /// Orders each pair of coordinates so that Min is never greater than Max, even if the
            /// record stores them swapped. For example, MinX 10 and MaxX 4 become MinX 4 and MaxX
            /// 10.
            /// </summary>
            public static GeneralPlanBoundingBox From(GeneralPlanMarkedEntityRecord record)
            {
                return new GeneralPlanBoundingBox
                {
                    MinX = Math.Min(record.MinX, record.MaxX),
                    MinY = Math.Min(record.MinY, record.MaxY),
                    MaxX = Math.Max(record.MinX, record.MaxX),
                    MaxY = Math.Max(record.MinY, record.MaxY)
                };
            }
        }

        /// <summary>
        /// Holds the geometry and text lines of one laid-out note. Its two lists start empty.
        /// </summary>
        private sealed class FireNoteLayout
        {
            public CadPoint Center { get; set; }
            public GeneralPlanBoundingBox Bounds { get; set; }
            public double LineHeight { get; set; }
            public double Padding { get; set; }
            public CadPoint DimensionTextPoint { get; set; }
            public List<string> Lines { get; set; } = new List<string>();
            public List<double> LineTextHeights { get; set; } = new List<double>();
        }

        /// <summary>
        /// Collects layer-name lists and a standard layer count. Each list starts empty.
        /// </summary>
        private sealed class GeneralPlanLayerDiagnostics
        {
            public int StandardLayerCount { get; set; }
            public List<string> ExistingStandardLayers { get; set; } = new List<string>();
            public List<string> UsedStandardLayers { get; set; } = new List<string>();
            public List<string> MissingStandardLayers { get; set; } = new List<string>();
            public List<string> EmptyStandardLayers { get; set; } = new List<string>();
            public List<string> OffOrFrozenOrLockedLayers { get; set; } = new List<string>();
            public List<string> NonStandardUsedLayers { get; set; } = new List<string>();

            /// <summary>
            /// Returns true if the count is positive or any list has entries, so a newly
            /// constructed instance reports false.
            /// </summary>
            public bool HasContent
            {
                get
                {
                    return StandardLayerCount > 0 ||
                        ExistingStandardLayers.Count > 0 ||
                        UsedStandardLayers.Count > 0 ||
                        MissingStandardLayers.Count > 0 ||
                        EmptyStandardLayers.Count > 0 ||
                        OffOrFrozenOrLockedLayers.Count > 0 ||
                        NonStandardUsedLayers.Count > 0;
                }
            }
        }
    }
}
