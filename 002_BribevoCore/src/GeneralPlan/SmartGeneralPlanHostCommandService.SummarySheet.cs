/*
 * Writes the general-plan audit text to disk and draws a summary sheet of stacked boxes into the
 * drawing. The two export methods wrap the same caller-supplied text in a header of drawing
 * metadata and write it as UTF-8 under the runtime data directory. One uses a timestamped name per
 * call; the other uses a fixed per-drawing name that is rewritten each time. DrawSummarySheet
 * stacks boxes downward from the insertion point: title, metadata and project blocks, then
 * optional sections, then closing blocks. The section methods take the current top edge and return
 * the next one, so the running currentTop is the only layout state passed between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;

namespace Bribevo.Core.GeneralPlan
{
    /// <summary>
    /// 智慧总图宿主命令服务。
    /// </summary>
    public sealed partial class SmartGeneralPlanHostCommandService
    {
        /// <summary>
        /// Builds a new archive file for each call and returns its full path. The file holds a
        /// metadata header, a separator line and then the caller's text unchanged.
        /// </summary>
        private string ExportAuditArchiveInternal(string text)
        {
            // A null drawing name becomes "MODEL" before the extension is stripped. An empty name
            // yields an empty string here and so takes the generic file name below.
            string rawName = Path.GetFileNameWithoutExtension(this._environment.CurrentDrawingName ?? "MODEL");
            string safeName = SmartGeneralPlanHostCommandService.SanitizeFileName(rawName);
            // The timestamp has one-second resolution. Two exports of the same drawing within one
            // second get the same name, and the second write replaces the first.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // If sanitizing leaves only whitespace or nothing, a drawing-independent name is used.
            // For example, a drawing "A.dwg" exported at 09:30:05 gives a name like
            // "A_generalplan_audit_20240101_093005.txt" if SanitizeFileName keeps "A".
            string fileName = string.IsNullOrWhiteSpace(safeName)
                ? "generalplan-audit-" + timestamp + ".txt"
                : safeName + "_generalplan_audit_" + timestamp + ".txt";
            // The runtime data directory comes from the printing configuration catalog. The target
            // is not created or checked here, so a failure surfaces from File.WriteAllText.
            string dir = SmartPrintConfigurationCatalog.GetRuntimeDataDirectory();
            string archivePath = Path.Combine(dir, fileName);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("智慧总图审查归档文件");
            // DateTime.Now is read again here, so near a second boundary this header time can
            // differ from the timestamp in the file name.
            stringBuilder.AppendLine("生成时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            stringBuilder.AppendLine("宿主平台: " + this._environment.Platform.ToString());
            stringBuilder.AppendLine("图纸名称: " + SmartGeneralPlanHostCommandService.SafeValue(this._environment.CurrentDrawingName, "MODEL"));
            stringBuilder.AppendLine("图纸路径: " + SmartGeneralPlanHostCommandService.SafeValue(this._environment.CurrentDrawingPath, "(未获取)"));
            // The drawing key is computed fresh from the current environment at export time.
            // Nothing is cached between calls.
            stringBuilder.AppendLine("图纸键: " + this.BuildDrawingKey());
            // The separator marks where the metadata ends and the caller-supplied text begins.
            stringBuilder.AppendLine("========================================");
            stringBuilder.AppendLine(text);
            // File.WriteAllText replaces any existing file of that name. Encoding.UTF8 writes a
            // byte-order mark, which lets the Chinese text be read correctly by editors that check
            // for one.
            File.WriteAllText(archivePath, stringBuilder.ToString(), Encoding.UTF8);
            return archivePath;
        }

        /// <summary>
        /// Same header and layout as ExportAuditArchiveInternal, but the name has no timestamp.
        /// Each call overwrites one "latest" file per drawing name instead of adding a new file.
        /// </summary>
        private string ExportLatestAuditArchiveInternal(string text)
        {
            string rawName = Path.GetFileNameWithoutExtension(this._environment.CurrentDrawingName ?? "MODEL");
            string safeName = SmartGeneralPlanHostCommandService.SanitizeFileName(rawName);
            // The fixed suffix means all drawings whose sanitized name is empty share the single
            // generic "latest" file.
            string fileName = string.IsNullOrWhiteSpace(safeName)
                ? "generalplan_audit_latest.txt"
                : safeName + "_generalplan_audit_latest.txt";
            string dir = SmartPrintConfigurationCatalog.GetRuntimeDataDirectory();
            string archivePath = Path.Combine(dir, fileName);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("智慧总图最新审查归档");
            stringBuilder.AppendLine("刷新时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            stringBuilder.AppendLine("宿主平台: " + this._environment.Platform.ToString());
            stringBuilder.AppendLine("图纸名称: " + SmartGeneralPlanHostCommandService.SafeValue(this._environment.CurrentDrawingName, "MODEL"));
            stringBuilder.AppendLine("图纸路径: " + SmartGeneralPlanHostCommandService.SafeValue(this._environment.CurrentDrawingPath, "(未获取)"));
            stringBuilder.AppendLine("图纸键: " + this.BuildDrawingKey());
            stringBuilder.AppendLine("========================================");
            stringBuilder.AppendLine(text);
            // The returned path is the same on every call for a given drawing name, so callers can
            // reopen it after each refresh.
            File.WriteAllText(archivePath, stringBuilder.ToString(), Encoding.UTF8);
            return archivePath;
        }

        /// <summary>
        /// Draws the whole summary sheet with insertionPoint as the top-left corner. Y decreases as
        /// sections are added, and each box is placed under the previous one.
        /// </summary>
        private void DrawSummarySheet(CadPoint insertionPoint, GeneralPlanPreferenceRecord preference, IReadOnlyList<GeneralPlanMarkedEntityRecord> records, IReadOnlyList<GeneralPlanBatchGroupRecord> groups, GeneralPlanLayerDiagnostics diagnostics, IReadOnlyList<GeneralPlanReviewIssueRecord> issues)
        {
            // All adjacency data is derived from the review issues before any drawing starts. The
            // unfiltered summaries, the "Retreat" and "Fire" filtered summaries and the statistics
            // decide which optional sections appear.
            IReadOnlyList<DirectionalAdjacencySummary> adjacencySummaries = BuildDirectionalAdjacencySummaries(issues);
            IReadOnlyList<DirectionalAdjacencySummary> retreatSummaries = BuildDirectionalAdjacencySummariesByReviewType(issues, "Retreat");
            IReadOnlyList<DirectionalAdjacencySummary> fireSummaries = BuildDirectionalAdjacencySummariesByReviewType(issues, "Fire");
            // Per-building details combine the three summary lists, so they must be built after
            // all three exist.
            IReadOnlyList<DirectionalAdjacencyDetail> adjacencyDetails = BuildDirectionalAdjacencyDetails(adjacencySummaries, retreatSummaries, fireSummaries);
            DirectionalAdjacencyStatistics adjacencyStatistics = BuildDirectionalAdjacencyStatistics(issues);
            // currentTop is the running top edge. Each block is drawn with its top here and then
            // moves it down by the block height plus a gap.
            double currentTop = insertionPoint.Y;
            string title = SafeValue(_environment.CurrentDrawingName, "MODEL");
            string path = SafeValue(_environment.CurrentDrawingPath, "(未获取)");
            string platform = _environment.Platform.ToString();
            string generatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // The title box is 1000 units tall, but the next step moves down 1220, leaving a
            // 220-unit gap instead of SummarySectionGap.
            DrawBox(insertionPoint.X, currentTop, SummaryWidth, 1000.0);
            DrawCentered("智慧总图汇总", insertionPoint.X + 7000.0, currentTop - 500.0, SummaryTitleHeight);
            currentTop -= 1220.0;

            // Metadata block: a header band of SummaryHeaderHeight, then two rows split into left
            // and right halves by the vertical line at X + 7000. The 7000 offset is also the
            // centre used for section titles.
            double metaBlockHeight = 1800.0;
            DrawBox(insertionPoint.X, currentTop, SummaryWidth, metaBlockHeight);
            DrawCentered("成果信息", insertionPoint.X + 7000.0, currentTop - 340.0, 420.0);
            DrawHorizontalLine(insertionPoint.X, currentTop - SummaryHeaderHeight, SummaryWidth);
            DrawVerticalLine(insertionPoint.X + 7000.0, currentTop - SummaryHeaderHeight, metaBlockHeight - SummaryHeaderHeight);
            DrawHorizontalLine(insertionPoint.X, currentTop - SummaryHeaderHeight - SummaryRowHeight, SummaryWidth);
            // Text baselines sit 280 below each row's top. The left column starts at SummaryMargin
            // and the right column at 7000 + SummaryMargin.
            DrawLeft("生成时间: " + FitText(generatedAt, SummaryInfoMaxChars), insertionPoint.X + SummaryMargin, currentTop - SummaryHeaderHeight - 280.0, SummaryTextHeight);
            DrawLeft("宿主平台: " + FitText(platform, SummaryInfoMaxChars), insertionPoint.X + 7000.0 + SummaryMargin, currentTop - SummaryHeaderHeight - 280.0, SummaryTextHeight);
            DrawLeft("图纸名称: " + FitText(title, SummaryInfoMaxChars), insertionPoint.X + SummaryMargin, currentTop - SummaryHeaderHeight - SummaryRowHeight - 280.0, SummaryTextHeight);
            DrawLeft("图纸路径: " + FitText(path, SummaryInfoMaxChars), insertionPoint.X + 7000.0 + SummaryMargin, currentTop - SummaryHeaderHeight - SummaryRowHeight - 280.0, SummaryTextHeight);
            // Advances past the block and the standard gap, so the next block's top lies at
            // currentTop - 1800 - SummarySectionGap.
            currentTop -= metaBlockHeight + SummarySectionGap;

            // The project block is taller than the metadata block because it holds a third row.
            // That row starts 1120 below the header band, where the extra horizontal line is
            // drawn.
            double projectBlockHeight = 2360.0;
            DrawBox(insertionPoint.X, currentTop, SummaryWidth, projectBlockHeight);
            DrawCentered("项目概况", insertionPoint.X + 7000.0, currentTop - 340.0, 420.0);
            DrawHorizontalLine(insertionPoint.X, currentTop - SummaryHeaderHeight, SummaryWidth);
            DrawVerticalLine(insertionPoint.X + 7000.0, currentTop - SummaryHeaderHeight, projectBlockHeight - SummaryHeaderHeight);
            DrawHorizontalLine(insertionPoint.X, currentTop - SummaryHeaderHeight - SummaryRowHeight, SummaryWidth);
            DrawHorizontalLine(insertionPoint.X, currentTop - SummaryHeaderHeight - 1120.0, SummaryWidth);
            DrawLeft("项目名称: " + FitText(SafeValue(preference.ProjectName, "(未填写)"), SummaryInfoMaxChars), insertionPoint.X + SummaryMargin, currentTop - SummaryHeaderHeight - 280.0, SummaryTextHeight);
            // When no project key is stored, the drawing key is passed as the SafeValue fallback,
            // so this cell still shows an identifier.
            DrawLeft("项目键: " + FitText(SafeValue(preference.ProjectKey, BuildDrawingKey()), SummaryInfoMaxChars), insertionPoint.X + 7000.0 + SummaryMargin, currentTop - SummaryHeaderHeight - 280.0, SummaryTextHeight);
            DrawLeft("文字图层: " + FitText(SafeValue(preference.PreferredTextLayer, "(未提取)"), SummaryInfoMaxChars), insertionPoint.X + SummaryMargin, currentTop - SummaryHeaderHeight - SummaryRowHeight - 280.0, SummaryTextHeight);
            DrawLeft("规范摘要: " + FitText(SafeValue(preference.StandardSummary, "(未填写)"), SummaryInfoMaxChars), insertionPoint.X + 7000.0 + SummaryMargin, currentTop - SummaryHeaderHeight - SummaryRowHeight - 280.0, SummaryTextHeight);
            DrawLeft("标记记录: " + records.Count + " 条", insertionPoint.X + SummaryMargin, currentTop - SummaryHeaderHeight - 1120.0 - 280.0, SummaryTextHeight);
            // The object count is the sum of Count across all groups. The same sum is recomputed
            // later for the final summary block.
            DrawLeft("分组结果: " + groups.Count + " 组 / 对象 " + groups.Sum((GeneralPlanBatchGroupRecord item) => item.Count) + " 个", insertionPoint.X + 7000.0 + SummaryMargin, currentTop - SummaryHeaderHeight - 1120.0 - 280.0, SummaryTextHeight);
            currentTop -= projectBlockHeight + SummarySectionGap;

            // Optional sections follow in a fixed order, and each is skipped entirely when it has
            // nothing to show. Each updates currentTop so later sections move up to fill the
            // space.
            if (diagnostics.HasContent)
            {
                currentTop = DrawLayerDiagnosticBlock(insertionPoint.X, currentTop, diagnostics);
            }

            // The statistics block is gated on adjacencySummaries rather than on the statistics
            // object. With no unfiltered summaries it is omitted even though the statistics were
            // computed from the issues.
            if (adjacencySummaries.Count > 0)
            {
                currentTop = DrawAdjacencyStatisticBlock(insertionPoint.X, currentTop, adjacencyStatistics);
            }

            // One method draws all three adjacency tables; only the list and the block title
            // differ. Retreat and fire pairings appear only when issues of those review types
            // produced summaries.
            if (adjacencySummaries.Count > 0)
            {
                currentTop = DrawDirectionalAdjacencyBlocks(insertionPoint.X, currentTop, adjacencySummaries, "四向相邻关系");
            }

            if (retreatSummaries.Count > 0)
            {
                currentTop = DrawDirectionalAdjacencyBlocks(insertionPoint.X, currentTop, retreatSummaries, "退界逐面配对");
            }

            if (fireSummaries.Count > 0)
            {
                currentTop = DrawDirectionalAdjacencyBlocks(insertionPoint.X, currentTop, fireSummaries, "消防逐面配对");
            }

            if (adjacencyDetails.Count > 0)
            {
                currentTop = DrawDirectionalAdjacencyDetailBlocks(insertionPoint.X, currentTop, adjacencyDetails);
            }

            // Issues, records and groups are each split into pages of up to ten rows by the block
            // methods below.
            if (issues.Count > 0)
            {
                currentTop = DrawIssueBlocks(insertionPoint.X, currentTop, issues);
            }

            if (records.Count > 0)
            {
                currentTop = DrawRecordBlocks(insertionPoint.X, currentTop, records);
            }

            if (groups.Count > 0)
            {
                currentTop = DrawGroupBlocks(insertionPoint.X, currentTop, groups);
            }

            // The final block receives only counts and the statistics, not the lists. Its height
            // is not returned, so the fixed 1460 step that follows must match what it draws.
            DrawFinalSummaryBlockDetailed(insertionPoint.X, currentTop, records.Count, groups.Count, groups.Sum((GeneralPlanBatchGroupRecord item) => item.Count), issues.Count, adjacencySummaries.Count, adjacencyStatistics);
            currentTop -= 1460.0;
            // The footer is drawn last, at the top edge left after the fixed step.
            DrawSummaryFooterBlock(insertionPoint.X, currentTop);
        }

        /// <summary>
        /// Draws a fixed-height diagnostics box with four rows of two cells and returns the top
        /// edge for the next section.
        /// </summary>
        private double DrawLayerDiagnosticBlock(double leftX, double currentTop, GeneralPlanLayerDiagnostics diagnostics)
        {
            double blockHeight = 2920.0;
            DrawBox(leftX, currentTop, SummaryWidth, blockHeight);
            DrawCentered("图层诊断", leftX + 7000.0, currentTop - 340.0, 420.0);
            DrawHorizontalLine(leftX, currentTop - SummaryHeaderHeight, SummaryWidth);
            DrawHorizontalLine(leftX, currentTop - SummaryHeaderHeight - SummaryRowHeight, SummaryWidth);
            // Rows after the first two are positioned by absolute offsets 1120 and 1680 below the
            // header band, not by multiples of SummaryRowHeight.
            DrawHorizontalLine(leftX, currentTop - SummaryHeaderHeight - 1120.0, SummaryWidth);
            DrawHorizontalLine(leftX, currentTop - SummaryHeaderHeight - 1680.0, SummaryWidth);
            DrawVerticalLine(leftX + 7000.0, currentTop - SummaryHeaderHeight, blockHeight - SummaryHeaderHeight);
            // The left cell compares the configured standard layer count with how many of those
            // layers exist in the drawing.
            DrawLeft("标准图层: " + diagnostics.StandardLayerCount + " / 已建 " + diagnostics.ExistingStandardLayers.Count, leftX + SummaryMargin, currentTop - SummaryHeaderHeight - 280.0, SummaryTextHeight);
            DrawLeft("已用 " + diagnostics.UsedStandardLayers.Count + " / 缺失 " + diagnostics.MissingStandardLayers.Count, leftX + 7000.0 + SummaryMargin, currentTop - SummaryHeaderHeight - 280.0, SummaryTextHeight);
            DrawLeft("空图层: " + diagnostics.EmptyStandardLayers.Count, leftX + SummaryMargin, currentTop - SummaryHeaderHeight - SummaryRowHeight - 280.0, SummaryTextHeight);
            DrawLeft("关闭/冻结/锁定: " + diagnostics.OffOrFrozenOrLockedLayers.Count, leftX + 7000.0 + SummaryMargin, currentTop - SummaryHeaderHeight - SummaryRowHeight - 280.0, SummaryTextHeight);
            // Each list cell joins at most four layer names with "、" before FitText. A list of six
            // missing layers shows only the first four, with no marker for the rest.
            DrawLeft("缺失: " + FitText(string.Join("、", diagnostics.MissingStandardLayers.Take(4)), SummaryInfoMaxChars), leftX + SummaryMargin, currentTop - SummaryHeaderHeight - 1120.0 - 280.0, SummaryTextHeight);
            DrawLeft("空置: " + FitText(string.Join("、", diagnostics.EmptyStandardLayers.Take(4)), SummaryInfoMaxChars), leftX + 7000.0 + SummaryMargin, currentTop - SummaryHeaderHeight - 1120.0 - 280.0, SummaryTextHeight);
            DrawLeft("已用标准: " + FitText(string.Join("、", diagnostics.UsedStandardLayers.Take(4)), SummaryInfoMaxChars), leftX + SummaryMargin, currentTop - SummaryHeaderHeight - 1680.0 - 280.0, SummaryTextHeight);
            DrawLeft("非标准已用: " + FitText(string.Join("、", diagnostics.NonStandardUsedLayers.Take(4)), SummaryInfoMaxChars), leftX + 7000.0 + SummaryMargin, currentTop - SummaryHeaderHeight - 1680.0 - 280.0, SummaryTextHeight);
            // The returned top includes the section gap, as in every other block method here.
            return currentTop - blockHeight - SummarySectionGap;
        }

        /// <summary>
        /// Draws counts from the adjacency statistics in two rows of two cells inside a fixed
        /// 1800-unit box.
        /// </summary>
        private double DrawAdjacencyStatisticBlock(double leftX, double currentTop, DirectionalAdjacencyStatistics statistics)
        {
            double blockHeight = 1800.0;
            DrawBox(leftX, currentTop, SummaryWidth, blockHeight);
            DrawCentered("四向相邻统计", leftX + 7000.0, currentTop - 340.0, 420.0);
            DrawHorizontalLine(leftX, currentTop - SummaryHeaderHeight, SummaryWidth);
            DrawHorizontalLine(leftX, currentTop - SummaryHeaderHeight - SummaryRowHeight, SummaryWidth);
            DrawVerticalLine(leftX + 7000.0, currentTop - SummaryHeaderHeight, blockHeight - SummaryHeaderHeight);
            DrawLeft("对象 " + statistics.SourceCount + " 项 / 方向 " + statistics.DirectionCount + " 项", leftX + SummaryMargin, currentTop - SummaryHeaderHeight - 280.0, SummaryTextHeight);
            DrawLeft("退界 " + statistics.RetreatCount + " 项 / 消防 " + statistics.FireCount + " 项", leftX + 7000.0 + SummaryMargin, currentTop - SummaryHeaderHeight - 280.0, SummaryTextHeight);
            DrawLeft("合规 " + statistics.CompliantCount + " 项 / 不足 " + statistics.WarningCount + " 项", leftX + SummaryMargin, currentTop - SummaryHeaderHeight - SummaryRowHeight - 280.0, SummaryTextHeight);
            DrawLeft("缺项 " + statistics.MissingCount + " 项", leftX + 7000.0 + SummaryMargin, currentTop - SummaryHeaderHeight - SummaryRowHeight - 280.0, SummaryTextHeight);
            return currentTop - blockHeight - SummarySectionGap;
        }

        /// <summary>
        /// Draws marked records as a sequence of boxes of up to ten rows each, and returns the top
        /// edge below the last box.
        /// </summary>
        private double DrawRecordBlocks(double leftX, double currentTop, IReadOnlyList<GeneralPlanMarkedEntityRecord> records)
        {
            int pageIndex = 0;
            // Chunk is given a page size of ten. The caller only invokes this method with a
            // non-empty list, so at least one page is expected.
            IReadOnlyList<IReadOnlyList<GeneralPlanMarkedEntityRecord>> pageChunks = Chunk(records, 10);
            int pageTotal = pageChunks.Count;

            foreach (IReadOnlyList<GeneralPlanMarkedEntityRecord> chunk in pageChunks)
            {
                pageIndex++;
                // Block height covers the title and header space (1360) plus one row per item plus
                // one total row. A full page of 10 records takes 1360 + 11 × SummaryRowHeight.
                double blockHeight = 1360.0 + (chunk.Count + 1) * SummaryRowHeight;
                DrawBox(leftX, currentTop, SummaryWidth, blockHeight);
                // The page label shows this page's position and the page count, for example
                // "第2段/共3段" for 25 records split 10/10/5.
                string sectionTitle = "标记记录 第" + pageIndex + "段/共" + pageTotal + "段";
                DrawCentered(sectionTitle, leftX + 7000.0, currentTop - 340.0, 420.0);

                // The header grid hangs below the title band, and data rows start one header
                // height lower still.
                double innerTop = currentTop - SummaryHeaderHeight;
                DrawHorizontalLine(leftX, innerTop, SummaryWidth);
                DrawSummaryRecordHeader(leftX, innerTop);

                double rowTop = innerTop - SummaryHeaderHeight;
                foreach (GeneralPlanMarkedEntityRecord item in chunk)
                {
                    DrawSummaryRecordRow(leftX, rowTop, item);
                    rowTop -= SummaryRowHeight;
                }

                // After the loop, rowTop sits directly under the last data row, which is where the
                // total row goes. It shows this page's count next to the overall count.
                DrawSummaryRecordTotalRow(leftX, rowTop, chunk.Count, records.Count);
                // Moving down by the computed block height keeps the next page's box flush with
                // this one plus the section gap.
                currentTop -= blockHeight + SummarySectionGap;
            }

            return currentTop;
        }

        /// <summary>
        /// Same paging layout as DrawRecordBlocks, applied to batch conversion groups.
        /// </summary>
        private double DrawGroupBlocks(double leftX, double currentTop, IReadOnlyList<GeneralPlanBatchGroupRecord> groups)
        {
            int pageIndex = 0;
            IReadOnlyList<IReadOnlyList<GeneralPlanBatchGroupRecord>> pageChunks = Chunk(groups, 10);
            int pageTotal = pageChunks.Count;

            foreach (IReadOnlyList<GeneralPlanBatchGroupRecord> chunk in pageChunks)
            {
                pageIndex++;
                double blockHeight = 1360.0 + (chunk.Count + 1) * SummaryRowHeight;
                DrawBox(leftX, currentTop, SummaryWidth, blockHeight);
                string sectionTitle = "批量转换分组 第" + pageIndex + "段/共" + pageTotal + "段";
                DrawCentered(sectionTitle, leftX + 7000.0, currentTop - 340.0, 420.0);

                double innerTop = currentTop - SummaryHeaderHeight;
                DrawHorizontalLine(leftX, innerTop, SummaryWidth);
                DrawSummaryGroupHeader(leftX, innerTop);

                double rowTop = innerTop - SummaryHeaderHeight;
                foreach (GeneralPlanBatchGroupRecord item in chunk)
                {
                    DrawSummaryGroupRow(leftX, rowTop, item);
                    rowTop -= SummaryRowHeight;
                }

                // The total row shows both the number of groups and the summed object counts, each
                // for this page and for the whole list.
                DrawSummaryGroupTotalRow(leftX, rowTop, chunk.Count, groups.Count, chunk.Sum((GeneralPlanBatchGroupRecord item) => item.Count), groups.Sum((GeneralPlanBatchGroupRecord item) => item.Count));
                currentTop -= blockHeight + SummarySectionGap;
            }

            return currentTop;
        }

        /// <summary>
        /// Same paging layout for review issues, using the detailed issue header, row and total
        /// helpers. The label counts blocks (块) rather than segments (段).
        /// </summary>
        private double DrawIssueBlocks(double leftX, double currentTop, IReadOnlyList<GeneralPlanReviewIssueRecord> issues)
        {
            int pageIndex = 0;
            IReadOnlyList<IReadOnlyList<GeneralPlanReviewIssueRecord>> pageChunks = Chunk(issues, 10);
            int pageTotal = pageChunks.Count;

            foreach (IReadOnlyList<GeneralPlanReviewIssueRecord> chunk in pageChunks)
            {
                pageIndex++;
                double blockHeight = 1360.0 + (chunk.Count + 1) * SummaryRowHeight;
                DrawBox(leftX, currentTop, SummaryWidth, blockHeight);
                string sectionTitle = "审查问题 第" + pageIndex + "块/共" + pageTotal + "块";
                DrawCentered(sectionTitle, leftX + 7000.0, currentTop - 340.0, 420.0);

                double innerTop = currentTop - SummaryHeaderHeight;
                DrawHorizontalLine(leftX, innerTop, SummaryWidth);
                DrawSummaryIssueHeaderDetailed(leftX, innerTop);

                double rowTop = innerTop - SummaryHeaderHeight;
                foreach (GeneralPlanReviewIssueRecord item in chunk)
                {
                    DrawSummaryIssueRowDetailed(leftX, rowTop, item);
                    rowTop -= SummaryRowHeight;
                }

                DrawSummaryIssueTotalRowDetailed(leftX, rowTop, chunk.Count, issues.Count);
                currentTop -= blockHeight + SummarySectionGap;
            }

            return currentTop;
        }

        /// <summary>
        /// Shared by the combined, retreat and fire adjacency tables; blockTitle is the only thing
        /// that tells them apart on the sheet.
        /// </summary>
        private double DrawDirectionalAdjacencyBlocks(double leftX, double currentTop, IReadOnlyList<DirectionalAdjacencySummary> summaries, string blockTitle)
        {
            int pageIndex = 0;
            IReadOnlyList<IReadOnlyList<DirectionalAdjacencySummary>> pageChunks = Chunk(summaries, 10);
            int pageTotal = pageChunks.Count;

            foreach (IReadOnlyList<DirectionalAdjacencySummary> chunk in pageChunks)
            {
                pageIndex++;
                double blockHeight = 1360.0 + (chunk.Count + 1) * SummaryRowHeight;
                DrawBox(leftX, currentTop, SummaryWidth, blockHeight);
                // "四向相邻关系" is passed as the SafeValue fallback, so a missing caller title produces
                // the combined table's heading.
                string sectionTitle = SafeValue(blockTitle, "四向相邻关系") + " 第" + pageIndex + "块/共" + pageTotal + "块";
                DrawCentered(sectionTitle, leftX + 7000.0, currentTop - 340.0, 420.0);

                double innerTop = currentTop - SummaryHeaderHeight;
                DrawHorizontalLine(leftX, innerTop, SummaryWidth);
                DrawDirectionalAdjacencyHeader(leftX, innerTop);

                double rowTop = innerTop - SummaryHeaderHeight;
                foreach (DirectionalAdjacencySummary item in chunk)
                {
                    DrawDirectionalAdjacencyRow(leftX, rowTop, item);
                    rowTop -= SummaryRowHeight;
                }

                DrawDirectionalAdjacencyTotalRow(leftX, rowTop, chunk.Count, summaries.Count);
                currentTop -= blockHeight + SummarySectionGap;
            }

            return currentTop;
        }

        /// <summary>
        /// Unlike the other paged sections, this draws one fixed-size box per building without
        /// Chunk. The page total is simply the number of details.
        /// </summary>
        private double DrawDirectionalAdjacencyDetailBlocks(double leftX, double currentTop, IReadOnlyList<DirectionalAdjacencyDetail> details)
        {
            int pageIndex = 0;
            foreach (DirectionalAdjacencyDetail detail in details)
            {
                pageIndex++;
                // 3600 units hold the title, the header and exactly four direction rows. Adding a
                // row here means raising this height as well.
                double blockHeight = 3600.0;
                DrawBox(leftX, currentTop, SummaryWidth, blockHeight);
                string sectionTitle = "每栋楼完整相邻关系 第" + pageIndex + "块/共" + details.Count + "块";
                DrawCentered(sectionTitle, leftX + 7000.0, currentTop - 340.0, 420.0);

                double innerTop = currentTop - SummaryHeaderHeight;
                DrawHorizontalLine(leftX, innerTop, SummaryWidth);
                // The header takes the detail so it can print the building's name and layer inside
                // the header band.
                DrawDirectionalAdjacencyDetailHeader(leftX, innerTop, detail);

                double rowTop = innerTop - SummaryHeaderHeight;
                // Rows go left, right, top, bottom. Each row carries the combined, retreat and
                // fire text for that side of the building.
                DrawDirectionalAdjacencyDetailRow(leftX, rowTop, "左侧", detail.LeftText, detail.LeftRetreatText, detail.LeftFireText);
                rowTop -= SummaryRowHeight;
                DrawDirectionalAdjacencyDetailRow(leftX, rowTop, "右侧", detail.RightText, detail.RightRetreatText, detail.RightFireText);
                rowTop -= SummaryRowHeight;
                DrawDirectionalAdjacencyDetailRow(leftX, rowTop, "上侧", detail.TopText, detail.TopRetreatText, detail.TopFireText);
                rowTop -= SummaryRowHeight;
                DrawDirectionalAdjacencyDetailRow(leftX, rowTop, "下侧", detail.BottomText, detail.BottomRetreatText, detail.BottomFireText);

                currentTop -= blockHeight + SummarySectionGap;
            }

            return currentTop;
        }

        /// <summary>
        /// The grid's four column widths sum to 14000, the full width that the 7000 title-centre
        /// offset splits in half.
        /// </summary>
        private void DrawDirectionalAdjacencyDetailHeader(double leftX, double topY, DirectionalAdjacencyDetail detail)
        {
            double[] columnWidths = new double[] { 1400.0, 4200.0, 4200.0, 4200.0 };
            DrawGridColumns(leftX, topY, SummaryHeaderHeight, columnWidths);
            // Each label is centred at the sum of the preceding widths plus half its own. The
            // third column centre is 1400 + 4200 + 2100 = 7700.
            DrawCentered("方向", leftX + columnWidths[0] / 2.0, topY - 340.0, 290.0);
            DrawCentered("综合相邻", leftX + columnWidths[0] + columnWidths[1] / 2.0, topY - 340.0, 290.0);
            DrawCentered("退界逐面", leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] / 2.0, topY - 340.0, 290.0);
            DrawCentered("消防逐面", leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] + columnWidths[3] / 2.0, topY - 340.0, 290.0);
            // The building line is placed 120 above the bottom of the header band at a smaller
            // height of 240. FitText is given a limit of 52 for this line. The source name has the
            // layer as its SafeValue fallback, and the layer has "(未命名)" as its fallback.
            DrawLeft(FitText("对象: " + SafeValue(detail.SourceName, detail.SourceLayer) + " / 图层: " + SafeValue(detail.SourceLayer, "(未命名)"), 52), leftX + SummaryMargin, topY - SummaryHeaderHeight + 120.0, 240.0);
        }

        /// <summary>
        /// The column widths must match DrawDirectionalAdjacencyDetailHeader so the row cells line
        /// up under the header.
        /// </summary>
        private void DrawDirectionalAdjacencyDetailRow(double leftX, double topY, string directionLabel, string allText, string retreatText, string fireText)
        {
            double[] columnWidths = new double[] { 1400.0, 4200.0, 4200.0, 4200.0 };
            DrawGridColumns(leftX, topY, SummaryRowHeight, columnWidths);
            DrawCentered(directionLabel, leftX + columnWidths[0] / 2.0, topY - 280.0, 280.0);
            // Each text cell uses "未输出" as the SafeValue fallback and SummaryAdjacencyDetailChars
            // as the FitText limit, at text height 260.
            DrawLeft(FitText(SafeValue(allText, "未输出"), SummaryAdjacencyDetailChars), leftX + columnWidths[0] + SummaryMargin, topY - 280.0, 260.0);
            DrawLeft(FitText(SafeValue(retreatText, "未输出"), SummaryAdjacencyDetailChars), leftX + columnWidths[0] + columnWidths[1] + SummaryMargin, topY - 280.0, 260.0);
            DrawLeft(FitText(SafeValue(fireText, "未输出"), SummaryAdjacencyDetailChars), leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] + SummaryMargin, topY - 280.0, 260.0);
        }

        /// <summary>
        /// Five columns: 2400 for the building, then 2900 for each of the four directions,
        /// totalling 14000.
        /// </summary>
        private void DrawDirectionalAdjacencyHeader(double leftX, double topY)
        {
            double[] columnWidths = new double[] { 2400.0, 2900.0, 2900.0, 2900.0, 2900.0 };
            DrawGridColumns(leftX, topY, SummaryHeaderHeight, columnWidths);
            DrawCentered("建筑/构筑", leftX + columnWidths[0] / 2.0, topY - 340.0, 290.0);
            DrawCentered("左侧", leftX + columnWidths[0] + columnWidths[1] / 2.0, topY - 340.0, 290.0);
            DrawCentered("右侧", leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] / 2.0, topY - 340.0, 290.0);
            DrawCentered("上侧", leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] + columnWidths[3] / 2.0, topY - 340.0, 290.0);
            DrawCentered("下侧", leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] + columnWidths[3] + columnWidths[4] / 2.0, topY - 340.0, 290.0);
        }

        /// <summary>
        /// Shares its widths with DrawDirectionalAdjacencyHeader and
        /// DrawDirectionalAdjacencyTotalRow. All three must be changed together to keep the grid
        /// aligned.
        /// </summary>
        private void DrawDirectionalAdjacencyRow(double leftX, double topY, DirectionalAdjacencySummary summary)
        {
            double[] columnWidths = new double[] { 2400.0, 2900.0, 2900.0, 2900.0, 2900.0 };
            DrawGridColumns(leftX, topY, SummaryRowHeight, columnWidths);
            // The building name has the source layer as its SafeValue fallback and a FitText limit
            // of 12. Direction cells use a limit of 14 and "未输出" as the fallback.
            DrawLeft(FitText(SafeValue(summary.SourceName, summary.SourceLayer), 12), leftX + SummaryMargin, topY - 280.0, 280.0);
            DrawLeft(FitText(SafeValue(summary.LeftText, "未输出"), 14), leftX + columnWidths[0] + SummaryMargin, topY - 280.0, 280.0);
            DrawLeft(FitText(SafeValue(summary.RightText, "未输出"), 14), leftX + columnWidths[0] + columnWidths[1] + SummaryMargin, topY - 280.0, 280.0);
            DrawLeft(FitText(SafeValue(summary.TopText, "未输出"), 14), leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] + SummaryMargin, topY - 280.0, 280.0);
            DrawLeft(FitText(SafeValue(summary.BottomText, "未输出"), 14), leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] + columnWidths[3] + SummaryMargin, topY - 280.0, 280.0);
        }

        /// <summary>
        /// Labels and values sit in alternating cells: page subtotal, its count, a fixed "四向相邻"
        /// tag, "累计总数" and the list's total count.
        /// </summary>
        private void DrawDirectionalAdjacencyTotalRow(double leftX, double topY, int pageCount, int totalCount)
        {
            double[] columnWidths = new double[] { 2400.0, 2900.0, 2900.0, 2900.0, 2900.0 };
            DrawGridColumns(leftX, topY, SummaryRowHeight, columnWidths);
            DrawLeft("本块小计", leftX + SummaryMargin, topY - 280.0, 280.0);
            DrawLeft(pageCount + " 项", leftX + columnWidths[0] + SummaryMargin, topY - 280.0, 280.0);
            DrawLeft("四向相邻", leftX + columnWidths[0] + columnWidths[1] + SummaryMargin, topY - 280.0, 280.0);
            DrawLeft("累计总数", leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] + SummaryMargin, topY - 280.0, 280.0);
            DrawLeft(totalCount + " 项", leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] + columnWidths[3] + SummaryMargin, topY - 280.0, 280.0);
        }
        /// <summary>
        /// Four columns of 3000, 2400, 5000 and 3600, totalling 14000. The widest column is for the
        /// layer name.
        /// </summary>
        private void DrawSummaryRecordHeader(double leftX, double topY)
        {
            double[] columnWidths = new double[] { 3000.0, 2400.0, 5000.0, 3600.0 };
            DrawGridColumns(leftX, topY, SummaryHeaderHeight, columnWidths);
            DrawCentered("建筑/构筑", leftX + columnWidths[0] / 2.0, topY - 340.0, 290.0);
            // The category heading uses SummaryTextHeight, while the other headings here use 290.
            DrawCentered("类别", leftX + columnWidths[0] + columnWidths[1] / 2.0, topY - 340.0, SummaryTextHeight);
            DrawCentered("所属图层", leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] / 2.0, topY - 340.0, 290.0);
            DrawCentered("对象句柄", leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] + columnWidths[3] / 2.0, topY - 340.0, 290.0);
        }

        /// <summary>
        /// Must keep the header's column widths. Display name, category and layer go to FitText
        /// directly, and only the entity handle gets a fallback ("(无)").
        /// </summary>
        private void DrawSummaryRecordRow(double leftX, double topY, GeneralPlanMarkedEntityRecord record)
        {
            double[] columnWidths = new double[] { 3000.0, 2400.0, 5000.0, 3600.0 };
            DrawGridColumns(leftX, topY, SummaryRowHeight, columnWidths);
            // FitText limits are 12 for the name, 10 for the category, 18 for the layer and 12 for
            // the handle, following each column's width.
            DrawLeft(FitText(record.DisplayName, 12), leftX + SummaryMargin, topY - 280.0, 280.0);
            DrawLeft(FitText(record.Category, 10), leftX + columnWidths[0] + SummaryMargin, topY - 280.0, 280.0);
            DrawLeft(FitText(record.LayerName, 18), leftX + columnWidths[0] + columnWidths[1] + SummaryMargin, topY - 280.0, 280.0);
            DrawLeft(FitText(SafeValue(record.EntityHandle, "(无)"), 12), leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] + SummaryMargin, topY - 280.0, 280.0);
        }

        /// <summary>
        /// Repeats the record grid so the subtotal and overall count sit in the same columns as the
        /// data above.
        /// </summary>
        private void DrawSummaryRecordTotalRow(double leftX, double topY, int pageCount, int totalCount)
        {
            double[] columnWidths = new double[] { 3000.0, 2400.0, 5000.0, 3600.0 };
            DrawGridColumns(leftX, topY, SummaryRowHeight, columnWidths);
            DrawLeft("本块小计", leftX + SummaryMargin, topY - 280.0, 280.0);
            DrawLeft(pageCount + " 条", leftX + columnWidths[0] + SummaryMargin, topY - 280.0, 280.0);
            DrawLeft("累计总数", leftX + columnWidths[0] + columnWidths[1] + SummaryMargin, topY - 280.0, 280.0);
            DrawLeft(totalCount + " 条", leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] + SummaryMargin, topY - 280.0, 280.0);
        }

        private void DrawSummaryGroupHeader(double leftX, double topY)
        {
            // Five columns of 2500, 4100, 2200, 1600 and 3600, totalling 14000. The narrow fourth
            // column holds the count.
            double[] columnWidths = new double[] { 2500.0, 4100.0, 2200.0, 1600.0, 3600.0 };
            DrawGridColumns(leftX, topY, SummaryHeaderHeight, columnWidths);
            DrawCentered("分组类别", leftX + columnWidths[0] / 2.0, topY - 340.0, 290.0);
            DrawCentered("所属图层", leftX + columnWidths[0] + columnWidths[1] / 2.0, topY - 340.0, 290.0);
            DrawCentered("对象类型", leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] / 2.0, topY - 340.0, 290.0);
            // The count heading uses SummaryTextHeight, while the other headings here use 290.
            DrawCentered("数量", leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] + columnWidths[3] / 2.0, topY - 340.0, SummaryTextHeight);
            DrawCentered("样本名称", leftX + columnWidths[0] + columnWidths[1] + columnWidths[2] + columnWidths[3] + columnWidths[4] / 2.0, topY - 340.0, 290.0);
        }
    }
}
