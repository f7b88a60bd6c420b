/*
 * Runs the site-plan review workflows: summary export and insertion, a retreat check, and a
 * combined distance review started from a dialog. In the combined path, the dialog's chosen
 * standards and four retreat distances are saved to the preference first. The review then loads
 * records, draws a guide outline, builds retreat issues and checklist items, and rewrites the
 * drawing's issue list. Each review writes issues through `_reviewIssueStore` by replacing its own
 * review types and keeping the rest. All user output goes through `_environment` services. One
 * checklist window is kept in `_fireChecklistDialog` and reused across runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Standards;
using Bribevo.Core.Ui;

namespace Bribevo.Core.GeneralPlan
{
    public sealed partial class SmartGeneralPlanHostCommandService
    {
        /// <summary>
        /// Draws one table row left to right: each width gives a closed rectangle from top down to
        /// top - rowHeight, with its text centred inside and passed through FitText with 18. The
        /// loop is driven by widths.Count, so texts needs at least that many entries; a null entry
        /// draws as empty text. Example: left 0 and widths [10, 20] give cells 0–10 and 10–30, with
        /// text centres at x 5 and 20.
        /// </summary>
        private void DrawSimpleTableRow(
            double left,
            double top,
            double rowHeight,
            IReadOnlyList<double> widths,
            IReadOnlyList<string> texts,
            string layerName,
            short colorIndex,
            double textHeight)
        {
            var currentX = left;
            for (var index = 0; index < widths.Count; index++)
            {
                var nextX = currentX + widths[index];
                _environment.DraftingService.DrawPolyline(
                    new[]
                    {
                        new CadPoint(currentX, top),
                        new CadPoint(nextX, top),
                        new CadPoint(nextX, top - rowHeight),
                        new CadPoint(currentX, top - rowHeight)
                    },
                    true,
                    layerName,
                    colorIndex);
                _environment.DraftingService.DrawText(
                    FitText(texts[index] ?? string.Empty, 18),
                    new CadPoint((currentX + nextX) / 2d, top - rowHeight / 2d),
                    textHeight,
                    layerName,
                    colorIndex,
                    CadTextAlignment.Center);
                // Moving the start to the previous cell's right edge makes adjacent cells share a
                // border instead of leaving gaps.
                currentX = nextX;
            }
        }

        private static string FormatAreaCell(double value)
        {
            // Any value at or below 0.0001, negatives included, gives an empty cell; otherwise at
            // most two decimals are kept, so 12.345 shows as "12.35" and 3 shows as "3".
            return value <= 0.0001d ? string.Empty : value.ToString("0.##");
        }

        public void RunSummaryWorkflow()
        {
            // An empty or whitespace summary stops the workflow before any file is exported.
            var summary = BuildSummaryTextFinal();
            if (string.IsNullOrWhiteSpace(summary))
            {
                _environment.MessageService.WriteMessage("当前图纸暂无可汇总的总图数据，无法执行总审工作流。");
                return;
            }

            // All three exports get the same summary text, and their returned paths are echoed
            // below. They run before the prompt, so the files exist even when the user skips
            // insertion.
            var summaryFile = ExportSummaryReportInternal(summary);
            var archiveFile = ExportAuditArchiveInternal(summary);
            var latestFile = ExportLatestAuditArchiveInternal(summary);
            var output = new StringBuilder();
            output.AppendLine("智慧总图结果工作流已完成:");
            output.AppendLine("- 已生成总图汇总");
            output.AppendLine("- 已导出汇总文件: " + summaryFile);
            output.AppendLine("- 已归档审查文件: " + archiveFile);
            output.AppendLine("- 已刷新最新归档: " + latestFile);
            output.AppendLine();
            output.AppendLine(summary);
            _environment.MessageService.WriteMessage(output.ToString());

            var confirm = _environment.InputService.PromptForString("是否继续插入总图汇总到图中? 输入 Y 确认，其它任意键跳过 <N>:");
            // Only "Y" in any case, after trimming, continues. Null, empty or any other reply
            // skips insertion, which matches the <N> default shown in the prompt.
            if (!string.Equals(confirm?.Trim(), "Y", StringComparison.OrdinalIgnoreCase))
            {
                _environment.MessageService.WriteMessage("已跳过总图汇总插入。");
                return;
            }

            InsertSummaryIntoDrawing();
        }


        /// <summary>
        /// Retreat-only check: it uses the canonical marked records and the legacy issue builder,
        /// and it takes no directional distances from the dialog.
        /// </summary>
        public void RunRetreatReview()
        {
            var drawingKey = BuildDrawingKey();
            var records = LoadCanonicalMarkedRecords(drawingKey, true);
            if (records.Count == 0)
            {
                _environment.MessageService.WriteMessage("当前图纸暂无标记汇总后的建筑物/构筑物记录，无法执行退距检查。");
                return;
            }

            var entryLookup = BuildDistanceReviewEntryLookup(drawingKey);
            var issueRecords = BuildLegacyRetreatIssues(records, drawingKey, entryLookup);
            // Existing issues of every other review type are kept, and old Retreat issues are
            // dropped before the new ones are added. ReplaceDrawingIssues receives the whole list,
            // so rerunning the check does not pile up duplicates.
            var issues = _reviewIssueStore.LoadByDrawing(drawingKey)
                .Where(item => !string.Equals(item.ReviewType, "Retreat", StringComparison.OrdinalIgnoreCase))
                .ToList();
            issues.AddRange(issueRecords);
            _reviewIssueStore.ReplaceDrawingIssues(drawingKey, issues);

            // Each count is a separate pass with its own predicate, so nothing here makes these
            // four totals add up to records.Count.
            var buildingCount = records.Count(item => IsDistanceReviewBuildingSource(item, entryLookup));
            var structureCount = records.Count(item => IsDistanceReviewStructureSource(item, entryLookup));
            var retreatTargetCount = records.Count(IsDistanceReviewRetreatTarget);
            var roadCount = records.Count(IsDistanceReviewRoadTarget);
            // Only Warning issues count as violations; issues of any other severity are still
            // stored above but are not counted here.
            var warningCount = issueRecords.Count(item => string.Equals(item.Severity, "Warning", StringComparison.OrdinalIgnoreCase));
            var output = new StringBuilder();
            output.AppendLine("退距检查完成:");
            output.AppendLine("- 建筑主体: " + buildingCount + " 个");
            output.AppendLine("- 构筑物: " + structureCount + " 个");
            output.AppendLine("- 红线/边界对象: " + retreatTargetCount + " 个");
            output.AppendLine("- 道路对象: " + roadCount + " 个");
            output.AppendLine("- 违规问题: " + warningCount + " 条");
            if (warningCount == 0)
            {
                output.AppendLine("- 本次未发现退距违规。");
            }

            _environment.MessageService.WriteMessage(output.ToString());
        }

        public void ShowDistanceReviewDialog()
        {
            // With no selectable standards, the dialog is never opened and no preference is read
            // or written.
            var standards = LoadDistanceReviewStandards();
            if (standards.Count == 0)
            {
                _environment.MessageService.WriteMessage("未读取到 SiteDb.db 中的项目规范清单。");
                return;
            }

            var preference = LoadPreference();
            var options = BuildDistanceReviewOptions(preference);
            // The preference record is passed on to SaveDistanceReviewOptions, which writes to it
            // without a null check, so it must be non-null when the user confirms.
            using (var dialog = new SmartGeneralPlanDistanceReviewDialog(standards, options))
            {
                // Cancelling, or confirming without a result, leaves the stored preference
                // untouched.
                if (dialog.ShowDialog() != DialogResult.OK || dialog.Result == null)
                {
                    _environment.MessageService.WriteMessage("总图距离核查已取消。");
                    return;
                }

                var result = dialog.Result;
                // Options are saved before the review runs, so they persist even when the review
                // then finds no records.
                SaveDistanceReviewOptions(preference, result);
                RunCombinedDistanceReview(result);
            }
        }

        /// <summary>
        /// Writes only the summary file. Unlike RunSummaryWorkflow, it creates no archives and does
        /// not prompt for insertion.
        /// </summary>
        public void ExportSummaryReport()
        {
            var summary = BuildSummaryTextFinal();
            if (string.IsNullOrWhiteSpace(summary))
            {
                _environment.MessageService.WriteMessage("当前图纸暂无可导出的总图汇总数据。");
                return;
            }

            var output = ExportSummaryReportInternal(summary);
            _environment.MessageService.WriteMessage("智慧总图汇总已导出: " + output);
        }

        private void RunCombinedDistanceReview(GeneralPlanDistanceReviewOptions options)
        {
            var drawingKey = BuildDrawingKey();
            // The record set comes from BuildDistanceReviewRuntimeRecords, not the canonical
            // loader used by RunRetreatReview.
            var records = BuildDistanceReviewRuntimeRecords(drawingKey);
            if (records.Count == 0)
            {
                _environment.MessageService.WriteMessage("当前图纸暂无标记汇总后的建筑物/构筑物记录，无法执行距离核查。");
                return;
            }

            var entryLookup = BuildDistanceReviewEntryLookup(drawingKey);
            // The guide outline is drawn whenever records exist, before any issue is built. Its
            // returned status text is reported below rather than raised as an error.
            var guideResult = DrawRetreatGuideLine(records, options);
            var retreatIssueRecords = BuildDirectionalRetreatIssues(records, drawingKey, options, entryLookup);
            var checklistItems = BuildDatabaseFireChecklistItems(records, options, entryLookup);
            var setbackChecklistItems = BuildDirectionalSetbackChecklistItems(records, options, entryLookup);
            var mergedChecklistItems = MergeDistanceChecklistItems(checklistItems, setbackChecklistItems);
            // Fire issues are derived only from the fire checklist, while the merged list shown to
            // the user also includes setback items.
            var fireIssueRecords = BuildLegacyFireIssues(checklistItems, drawingKey);

            // Both Retreat and Fire issues are removed and then replaced by this run's results,
            // while issues of all other review types remain.
            var mergedIssues = _reviewIssueStore.LoadByDrawing(drawingKey)
                .Where(item => !string.Equals(item.ReviewType, "Retreat", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(item.ReviewType, "Fire", StringComparison.OrdinalIgnoreCase))
                .ToList();
            mergedIssues.AddRange(retreatIssueRecords);
            mergedIssues.AddRange(fireIssueRecords);
            _reviewIssueStore.ReplaceDrawingIssues(drawingKey, mergedIssues);

            var output = new StringBuilder();
            var buildingCount = records.Count(item => IsDistanceReviewBuildingSource(item, entryLookup));
            var structureCount = records.Count(item => IsDistanceReviewStructureSource(item, entryLookup));
            // Retreat and road targets are counted together here, whereas RunRetreatReview reports
            // them as separate lines.
            var retreatTargetCount = records.Count(item => IsDistanceReviewRetreatTarget(item) || IsDistanceReviewRoadTarget(item));

            output.AppendLine("总图距离核查完成:");
            output.AppendLine("- 项目规范: " + string.Join("；", options.SelectedStandardLabels));
            // Each distance uses "0.##", so 5 prints as "5" and 7.5 as "7.5".
            output.AppendLine("- 东/南/西/北退红线: " + options.RetreatEastMeters.ToString("0.##") + " / " + options.RetreatSouthMeters.ToString("0.##") + " / " + options.RetreatWestMeters.ToString("0.##") + " / " + options.RetreatNorthMeters.ToString("0.##") + " m");
            output.AppendLine("- 当前识别对象: 建筑 " + buildingCount + " 个，构筑物 " + structureCount + " 个，红线/围墙/道路 " + retreatTargetCount + " 个");
            output.AppendLine("- 退红线违规: " + retreatIssueRecords.Count(item => string.Equals(item.Severity, "Warning", StringComparison.OrdinalIgnoreCase)) + " 条");
            output.AppendLine("- 防火间距违规: " + fireIssueRecords.Count(item => string.Equals(item.Severity, "Warning", StringComparison.OrdinalIgnoreCase)) + " 条");
            output.AppendLine("- 检查清单: 防火间距 " + checklistItems.Count + " 条，控制对象 " + setbackChecklistItems.Count + " 条");
            if (!string.IsNullOrWhiteSpace(guideResult))
            {
                output.AppendLine("- 退让线: " + guideResult);
            }

            _environment.MessageService.WriteMessage(output.ToString());
            // When both checklists are empty, the summary is already written; a diagnostic hint
            // follows and the checklist window is not opened.
            if (mergedChecklistItems.Count == 0)
            {
                _environment.MessageService.WriteMessage(
                    "当前未生成防火间距/控制对象清单。已识别对象存在，但未命中所选规范或未形成可核查控制关系，请检查："
                    + "1. 建筑物录入中的火灾危险类别/耐火等级是否已录入；"
                    + "2. 选中的规范是否包含该对象组合；"
                    + "3. 对象图层或名称是否已纳入标准图层映射；"
                    + "4. 红线/围墙/道路是否已正确标记到标准图层。 当前识别到建筑 "
                    + buildingCount
                    + " 个，构筑物 "
                    + structureCount
                    + " 个。");
                return;
            }

            ShowFireChecklist(mergedChecklistItems);
        }

        private void ShowFireChecklist(IReadOnlyList<GeneralPlanFireChecklistItem> items)
        {
            if (items == null || items.Count == 0)
            {
                _environment.MessageService.WriteMessage("当前图纸未生成防火间距检查结果。");
                return;
            }

            // One modeless window is reused. It is recreated only when it was never made or has
            // been disposed, for example after the user closed it, and it is wired to
            // MarkFireChecklistItems.
            if (_fireChecklistDialog == null || _fireChecklistDialog.IsDisposed)
            {
                _fireChecklistDialog = new SmartGeneralPlanFireChecklistDialog(MarkFireChecklistItems);
            }

            // LoadItems runs before Show, so a window that is already open is refreshed in place
            // and then brought forward.
            _fireChecklistDialog.LoadItems(items);
            if (!_fireChecklistDialog.Visible)
            {
                _fireChecklistDialog.Show();
            }

            _fireChecklistDialog.BringToFront();
            _fireChecklistDialog.Focus();
        }

        private List<SmartStandardSelectionItem> LoadDistanceReviewStandards()
        {
            return _standardRuleManagerService.GetDistanceReviewSelectionItems().ToList();
        }

        private static GeneralPlanDistanceReviewOptions BuildDistanceReviewOptions(GeneralPlanPreferenceRecord preference)
        {
            // A null preference yields an empty selection and zero distances in all four
            // directions.
            var storedIds = preference?.DistanceReviewStandardIds ?? string.Empty;
            return new GeneralPlanDistanceReviewOptions
            {
                SelectedStandardIds = storedIds
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(item => item.Trim())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                RetreatEastMeters = preference?.DistanceReviewRetreatEast ?? 0d,
                RetreatSouthMeters = preference?.DistanceReviewRetreatSouth ?? 0d,
                RetreatWestMeters = preference?.DistanceReviewRetreatWest ?? 0d,
                RetreatNorthMeters = preference?.DistanceReviewRetreatNorth ?? 0d
            };
        }

        private void SaveDistanceReviewOptions(GeneralPlanPreferenceRecord preference, GeneralPlanDistanceReviewOptions options)
        {
            // IDs are joined with ';' to match the parse in BuildDistanceReviewOptions, and a null
            // list is stored as an empty string.
            preference.DistanceReviewStandardIds = string.Join(";", options.SelectedStandardIds ?? new List<string>());
            preference.DistanceReviewRetreatEast = options.RetreatEastMeters;
            preference.DistanceReviewRetreatSouth = options.RetreatSouthMeters;
            preference.DistanceReviewRetreatWest = options.RetreatWestMeters;
            preference.DistanceReviewRetreatNorth = options.RetreatNorthMeters;
            // Labels are joined with the full-width "；", the same separator the review summary
            // uses when listing standards.
            preference.StandardSummary = string.Join("；", options.SelectedStandardLabels ?? new List<string>());
            preference.UpdatedAt = DateTime.Now;
            _preferenceStore.Save(preference);
        }
        /// <summary>
        /// Builds directional setback issues. Records that are null or lack extents are ignored,
        /// only building sources are checked, and red lines and roads together form the targets.
        /// For each building, FindNearestByDirection returns the nearest target per side, and each
        /// side is compared with its own required distance.
        /// </summary>
        private static List<GeneralPlanReviewIssueRecord> BuildDirectionalRetreatIssues(
            IReadOnlyList<GeneralPlanMarkedEntityRecord> records,
            string drawingKey,
            GeneralPlanDistanceReviewOptions options,
            IReadOnlyDictionary<string, GeneralPlanBuildingEntryRecord> entryLookup)
        {
            var normalized = (records ?? Array.Empty<GeneralPlanMarkedEntityRecord>())
                .Where(item => item != null && HasRecordExtents(item))
                .ToList();
            var sources = normalized.Where(item => IsDistanceReviewBuildingSource(item, entryLookup)).ToList();
            var retreatTargets = normalized.Where(item => IsDistanceReviewRetreatTarget(item) || IsDistanceReviewRoadTarget(item)).ToList();
            // The unit factor comes from the same filtered record set that is measured, so
            // distances and the required metres share one unit basis.
            var unitFactor = ResolveDrawingUnitToMeterFactor(normalized);
            var issues = new List<GeneralPlanReviewIssueRecord>();
            if (sources.Count == 0 || retreatTargets.Count == 0)
            {
                return issues;
            }

            foreach (var source in sources)
            {
                var directionalPairs = FindNearestByDirection(source, retreatTargets, unitFactor);
                // Side keys map drawing directions to compass labels: "Right" is east, "Bottom"
                // south, "Left" west and "Top" north, so the drawing's +X axis is treated as east.
                AppendDirectionalRetreatIssue(issues, directionalPairs, source, drawingKey, "Right", options?.RetreatEastMeters ?? 0d, "东侧", "RETREAT-BUILD-REDLINE-EAST");
                AppendDirectionalRetreatIssue(issues, directionalPairs, source, drawingKey, "Bottom", options?.RetreatSouthMeters ?? 0d, "南侧", "RETREAT-BUILD-REDLINE-SOUTH");
                AppendDirectionalRetreatIssue(issues, directionalPairs, source, drawingKey, "Left", options?.RetreatWestMeters ?? 0d, "西侧", "RETREAT-BUILD-REDLINE-WEST");
                AppendDirectionalRetreatIssue(issues, directionalPairs, source, drawingKey, "Top", options?.RetreatNorthMeters ?? 0d, "北侧", "RETREAT-BUILD-REDLINE-NORTH");
            }

            return issues;
        }

        /// <summary>
        /// Returns a status string instead of failing. The checks run in order: missing input, no
        /// red lines, all distances zero, invalid merged extent, then insets that cross. Only when
        /// all of these pass is an outline drawn.
        /// </summary>
        private string DrawRetreatGuideLine(
            IReadOnlyList<GeneralPlanMarkedEntityRecord> records,
            GeneralPlanDistanceReviewOptions options)
        {
            if (records == null || options == null)
            {
                return "未生成";
            }

            var redLines = records.Where(item => item != null && HasRecordExtents(item) && IsDistanceReviewRetreatTarget(item)).ToList();
            if (redLines.Count == 0)
            {
                return "未识别到红线对象";
            }
            // Only when all four sides are zero is nothing drawn. If some sides are zero, those
            // edges stay on the merged red-line boundary.
            if (options.RetreatEastMeters <= 0d && options.RetreatSouthMeters <= 0d && options.RetreatWestMeters <= 0d && options.RetreatNorthMeters <= 0d)
            {
                return "四向退距均为 0，未生成";
            }

            // All red lines are merged into one enclosing box, so the outline is an inset
            // rectangle rather than a copy of the red-line shape.
            var merged = MergeBoundingBoxes(redLines.Select(GeneralPlanBoundingBox.From));
            if (merged == null)
            {
                return "红线范围无效";
            }

            var unitFactor = ResolveDrawingUnitToMeterFactor(records.Where(HasRecordExtents).ToList());
            // The factor is taken as metres per drawing unit, so its reciprocal converts metres to
            // drawing units. A non-positive factor falls back to 1. Example: factor 0.001 turns 5
            // m into 5000 units, so MaxX 100000 gives rightX 95000.
            var unitsPerMeter = unitFactor > 0d ? 1d / unitFactor : 1d;
            var eastDistance = options.RetreatEastMeters * unitsPerMeter;
            var southDistance = options.RetreatSouthMeters * unitsPerMeter;
            var westDistance = options.RetreatWestMeters * unitsPerMeter;
            var northDistance = options.RetreatNorthMeters * unitsPerMeter;
            var leftX = merged.MinX + westDistance;
            var bottomY = merged.MinY + southDistance;
            var rightX = merged.MaxX - eastDistance;
            var topY = merged.MaxY - northDistance;

            // If the opposite insets meet or cross, no rectangle is drawn.
            if (rightX <= leftX || topY <= bottomY)
            {
                return "输入退距过大，未形成有效退让线";
            }

            // The layer is ensured before drawing so the polyline has its target layer. Both the
            // layer and the polyline use colour index 1.
            _environment.LayerService.EnsureLayer(new CadLayerDefinition(RetreatGuideLayerName, 1));
            _environment.DraftingService.DrawPolyline(
                new[]
                {
                    new CadPoint(leftX, bottomY),
                    new CadPoint(rightX, bottomY),
                    new CadPoint(rightX, topY),
                    new CadPoint(leftX, topY)
                },
                true,
                RetreatGuideLayerName,
                1);

            return "已生成到图层 " + RetreatGuideLayerName;
        }

        /// <summary>
        /// Returns the smallest axis-aligned box covering every non-null box, or null if there are
        /// none. Example: (0,0)-(10,5) and (8,-2)-(20,4) merge to (0,-2)-(20,5).
        /// </summary>
        private static GeneralPlanBoundingBox MergeBoundingBoxes(IEnumerable<GeneralPlanBoundingBox> boxes)
        {
            var items = (boxes ?? Enumerable.Empty<GeneralPlanBoundingBox>())
                .Where(item => item != null)
                .ToList();
            if (items.Count == 0)
            {
                return null;
            }

            return new GeneralPlanBoundingBox
            {
                MinX = items.Min(item => item.MinX),
                MinY = items.Min(item => item.MinY),
                MaxX = items.Max(item => item.MaxX),
                MaxY = items.Max(item => item.MaxY)
            };
        }
        /// <summary>
        /// Adds at most one Warning issue for one side of one building. It skips the side when the
        /// required distance is zero or less, when no pair exists for that side, or when the pair
        /// has no target.
        /// </summary>
        private static void AppendDirectionalRetreatIssue(
            ICollection<GeneralPlanReviewIssueRecord> issues,
            IReadOnlyDictionary<string, DirectionalPair> directionalPairs,
            GeneralPlanMarkedEntityRecord source,
            string drawingKey,
            string direction,
            double requiredMeters,
            string directionLabel,
            string ruleCode)
        {
            if (issues == null || directionalPairs == null || source == null || requiredMeters <= 0d)
            {
                return;
            }

            if (!directionalPairs.TryGetValue(direction, out var directional) || directional?.Target == null)
            {
                return;
            }

            // The 0.0001 tolerance counts values a hair short as compliant. For 5 m required,
            // 4.99995 passes (4.99995 + 0.0001 ≥ 5), while 4.9 becomes an issue.
            if (directional.DistanceMeters + 0.0001d >= requiredMeters)
            {
                return;
            }

            // Null strings become empty. The measured value is rounded to three decimals, while
            // the required value is stored as given. Source and target names come from SafeValue
            // over each record's display and layer names.
            issues.Add(new GeneralPlanReviewIssueRecord
            {
                DrawingKey = drawingKey ?? string.Empty,
                ReviewType = "Retreat",
                RuleCode = ruleCode ?? string.Empty,
                Severity = "Warning",
                IssueCategory = "DistanceBelowLimit",
                Description = "建筑" + directionLabel + "控制线/道路距离",
                SourceName = SafeValue(source.DisplayName, source.LayerName),
                SourceLayer = source.LayerName ?? string.Empty,
                SourceHandle = source.EntityHandle ?? string.Empty,
                TargetName = SafeValue(directional.Target.DisplayName, directional.Target.LayerName),
                TargetLayer = directional.Target.LayerName ?? string.Empty,
                TargetHandle = directional.Target.EntityHandle ?? string.Empty,
                MeasuredValue = Math.Round(directional.DistanceMeters, 3),
                RequiredValue = requiredMeters,
                Unit = "m",
                RecordedAt = DateTime.Now
            });
        }
    }
}
