/*
 * Turns marked drawing entities into directional adjacency review issues, then condenses those
 * issues into per-source tables and counts. BuildGeometryReviewIssues looks at each review source
 * and finds the nearest target in each of four directions. It does this once for each retreat
 * target kind and once for all non-boundary targets, and emits a distance issue or a
 * coverage-missing issue for each pair. BuildDirectionalAdjacencySummariesByReviewType groups
 * those issues by a "handle|name|layer" source key and fills Left/Right/Top/Bottom cell text.
 * BuildDirectionalAdjacencyDetails joins three such summary lists on the same key shape, and
 * BuildDirectionalAdjacencyStatistics counts the issues by category and review type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribevo.Core.GeneralPlan
{
    public sealed partial class SmartGeneralPlanHostCommandService
    {
        /// <summary>
        /// Builds one summary per source from directional adjacency issues. A blank reviewType
        /// keeps every review type; otherwise only issues whose ReviewType matches
        /// case-insensitively are kept. Each direction cell starts as "未输出" and stays that way
        /// unless some issue resolves to that direction.
        /// </summary>
        private static IReadOnlyList<DirectionalAdjacencySummary> BuildDirectionalAdjacencySummariesByReviewType(
            IReadOnlyList<GeneralPlanReviewIssueRecord> issues,
            string reviewType)
        {
            var summaries = new List<DirectionalAdjacencySummary>();
            // Null or empty input gives an empty list, never null.
            if (issues == null || issues.Count == 0)
            {
                return summaries;
            }

            // The group key joins handle, name and layer with "|" through SafeValue, the same
            // shape that BuildAdjacencySourceKey produces. Grouping is case-insensitive, so two
            // issues whose fields differ only in letter case share one summary. The ordering here
            // affects only loop order, because the result is sorted again at the end by the
            // summary's own fields.
            var groupedIssues = issues
                .Where(item => IsDirectionalAdjacencyIssue(item) &&
                    (string.IsNullOrWhiteSpace(reviewType) || string.Equals(item.ReviewType, reviewType, StringComparison.OrdinalIgnoreCase)))
                .GroupBy(
                    item => string.Join("|", new[]
                    {
                        SafeValue(item.SourceHandle, string.Empty),
                        SafeValue(item.SourceName, string.Empty),
                        SafeValue(item.SourceLayer, string.Empty)
                    }),
                    StringComparer.OrdinalIgnoreCase)
                .OrderBy(item => item.FirstOrDefault()?.SourceName ?? item.Key, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.FirstOrDefault()?.SourceLayer ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.FirstOrDefault()?.SourceHandle ?? string.Empty, StringComparer.OrdinalIgnoreCase);

            foreach (var bucket in groupedIssues)
            {
                // All issues in a bucket share the key, so the first issue supplies the identity,
                // including its letter casing. SourceName is passed through SafeValue with the
                // layer as the second argument.
                var first = bucket.First();
                var summary = new DirectionalAdjacencySummary
                {
                    SourceHandle = first.SourceHandle ?? string.Empty,
                    SourceName = SafeValue(first.SourceName, first.SourceLayer),
                    SourceLayer = first.SourceLayer ?? string.Empty,
                    LeftText = "未输出",
                    RightText = "未输出",
                    TopText = "未输出",
                    BottomText = "未输出"
                };

                // With no review-type filter, Retreat and Fire results can share one cell, so each
                // text gets a "退:" or "消:" tag to tell them apart.
                var includeReviewTypeTag = string.IsNullOrWhiteSpace(reviewType);
                // Issues whose direction cannot be resolved (empty string) are dropped here, so
                // they never reach any cell.
                foreach (var directionBucket in bucket
                    .Select(item => new { Issue = item, Direction = ResolveIssueDirection(item) })
                    .Where(item => !string.IsNullOrWhiteSpace(item.Direction))
                    .GroupBy(item => item.Direction!, item => item.Issue, StringComparer.OrdinalIgnoreCase))
                {
                    // Inside one direction, texts are ordered by review type (Retreat 0, Fire 1,
                    // other 2), then by target kind rank, then by target name. They are formatted,
                    // de-duplicated case-insensitively and joined with " / ". For example, two
                    // Fire issues that both format to "合规:A(5/6m)" appear only once.
                    var joinedText = string.Join(" / ", directionBucket
                        .OrderBy(ResolveAdjacencyReviewSortKey)
                        .ThenBy(ResolveAdjacencyTargetSortKey)
                        .ThenBy(item => item.TargetName, StringComparer.OrdinalIgnoreCase)
                        .Select(item => BuildAdjacencyCellText(item, includeReviewTypeTag))
                        .Distinct(StringComparer.OrdinalIgnoreCase));

                    // Bucket keys can only be the four fixed strings ResolveIssueDirection
                    // returns, so every bucket matches one case.
                    switch (directionBucket.Key)
                    {
                        case "Left":
                            summary.LeftText = joinedText;
                            break;
                        case "Right":
                            summary.RightText = joinedText;
                            break;
                        case "Top":
                            summary.TopText = joinedText;
                            break;
                        case "Bottom":
                            summary.BottomText = joinedText;
                            break;
                    }
                }

                // A source gets a summary even when all its issues lacked a direction; such a
                // summary keeps four "未输出" cells.
                summaries.Add(summary);
            }

            // The final order uses the stored SourceName, which may be the SafeValue result rather
            // than the raw issue name.
            return summaries
                .OrderBy(item => item.SourceName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.SourceLayer, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.SourceHandle, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Merges the general, retreat and fire summary lists into one detail row per distinct
        /// source key found in any of them. A list with no matching summary for a source leaves
        /// that group's four cells as "未输出". Identity fields come from the first match found in the
        /// order adjacency, retreat, fire.
        /// </summary>
        private static IReadOnlyList<DirectionalAdjacencyDetail> BuildDirectionalAdjacencyDetails(
            IReadOnlyList<DirectionalAdjacencySummary> adjacencySummaries,
            IReadOnlyList<DirectionalAdjacencySummary> retreatAdjacencySummaries,
            IReadOnlyList<DirectionalAdjacencySummary> fireAdjacencySummaries)
        {
            var details = new List<DirectionalAdjacencyDetail>();
            // The case-insensitive set collapses a source that appears in several lists into one
            // row; null lists count as empty.
            var sourceKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in adjacencySummaries ?? Array.Empty<DirectionalAdjacencySummary>())
            {
                sourceKeys.Add(BuildAdjacencySourceKey(item?.SourceHandle, item?.SourceName, item?.SourceLayer));
            }

            foreach (var item in retreatAdjacencySummaries ?? Array.Empty<DirectionalAdjacencySummary>())
            {
                sourceKeys.Add(BuildAdjacencySourceKey(item?.SourceHandle, item?.SourceName, item?.SourceLayer));
            }

            foreach (var item in fireAdjacencySummaries ?? Array.Empty<DirectionalAdjacencySummary>())
            {
                sourceKeys.Add(BuildAdjacencySourceKey(item?.SourceHandle, item?.SourceName, item?.SourceLayer));
            }

            // Rows come out in key-string order, which starts with the handle, not in source-name
            // order.
            foreach (var sourceKey in sourceKeys.OrderBy(item => item, StringComparer.OrdinalIgnoreCase))
            {
                var adjacency = FindAdjacencySummaryByKey(adjacencySummaries, sourceKey);
                var retreat = FindAdjacencySummaryByKey(retreatAdjacencySummaries, sourceKey);
                var fire = FindAdjacencySummaryByKey(fireAdjacencySummaries, sourceKey);
                var baseline = adjacency ?? retreat ?? fire;
                // A key can fail to match in every list, for example when
                // FindAdjacencySummaryByKey rejects a blank key; such keys produce no row.
                if (baseline == null)
                {
                    continue;
                }

                details.Add(new DirectionalAdjacencyDetail
                {
                    SourceHandle = baseline.SourceHandle ?? string.Empty,
                    SourceName = SafeValue(baseline.SourceName, baseline.SourceLayer),
                    SourceLayer = baseline.SourceLayer ?? string.Empty,
                    LeftText = SafeValue(adjacency?.LeftText, "未输出"),
                    RightText = SafeValue(adjacency?.RightText, "未输出"),
                    TopText = SafeValue(adjacency?.TopText, "未输出"),
                    BottomText = SafeValue(adjacency?.BottomText, "未输出"),
                    LeftRetreatText = SafeValue(retreat?.LeftText, "未输出"),
                    RightRetreatText = SafeValue(retreat?.RightText, "未输出"),
                    TopRetreatText = SafeValue(retreat?.TopText, "未输出"),
                    BottomRetreatText = SafeValue(retreat?.BottomText, "未输出"),
                    LeftFireText = SafeValue(fire?.LeftText, "未输出"),
                    RightFireText = SafeValue(fire?.RightText, "未输出"),
                    TopFireText = SafeValue(fire?.TopText, "未输出"),
                    BottomFireText = SafeValue(fire?.BottomText, "未输出")
                });
            }

            return details;
        }

        /// <summary>
        /// Key format is "handle|name|layer", with each part passed through SafeValue with an empty
        /// fallback. It must stay in step with the grouping key in
        /// BuildDirectionalAdjacencySummariesByReviewType.
        /// </summary>
        private static string BuildAdjacencySourceKey(string? sourceHandle, string? sourceName, string? sourceLayer)
        {
            return string.Join("|", new[]
            {
                SafeValue(sourceHandle, string.Empty),
                SafeValue(sourceName, string.Empty),
                SafeValue(sourceLayer, string.Empty)
            });
        }

        /// <summary>
        /// Linear scan that rebuilds each item's key and returns the first case-insensitive match.
        /// A null list or a blank key returns null. Because it is called three times per source
        /// key, building details costs roughly sources × list length.
        /// </summary>
        private static DirectionalAdjacencySummary? FindAdjacencySummaryByKey(
            IReadOnlyList<DirectionalAdjacencySummary>? summaries,
            string? key)
        {
            if (summaries == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            return summaries.FirstOrDefault(item =>
                string.Equals(
                    BuildAdjacencySourceKey(item?.SourceHandle, item?.SourceName, item?.SourceLayer),
                    key,
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Ranks Retreat issues before Fire issues, and both before other review types. Null issues
        /// sort last.
        /// </summary>
        private static int ResolveAdjacencyReviewSortKey(GeneralPlanReviewIssueRecord? issue)
        {
            if (issue == null)
            {
                return int.MaxValue;
            }

            if (string.Equals(issue.ReviewType, "Retreat", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (string.Equals(issue.ReviewType, "Fire", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            return 2;
        }

        /// <summary>
        /// Ranks targets inside one direction cell. If TryExtractIssueKinds fails, the issue sorts
        /// last. Retreat issues use the retreat kind ranking. Other issues use fixed ranks TANK 1,
        /// WAREHOUSE 2, WORKSHOP 3 and BUILDING 4; any other kind, including a null one, gets 99.
        /// The string switch is exact and case-sensitive.
        /// </summary>
        private static int ResolveAdjacencyTargetSortKey(GeneralPlanReviewIssueRecord? issue)
        {
            if (!TryExtractIssueKinds(issue, out var _, out var targetKind))
            {
                return int.MaxValue;
            }

            if (string.Equals(issue?.ReviewType, "Retreat", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveRetreatKindSortKey(targetKind);
            }

            return (targetKind ?? string.Empty) switch
            {
                "TANK" => 1,
                "WAREHOUSE" => 2,
                "WORKSHOP" => 3,
                "BUILDING" => 4,
                _ => 99
            };
        }

        /// <summary>
        /// Counts all directional adjacency issues, whatever their review type.
        /// </summary>
        private static DirectionalAdjacencyStatistics BuildDirectionalAdjacencyStatistics(IReadOnlyList<GeneralPlanReviewIssueRecord> issues)
        {
            var stats = new DirectionalAdjacencyStatistics();
            if (issues == null || issues.Count == 0)
            {
                return stats;
            }

            var adjacencyIssues = issues.Where(IsDirectionalAdjacencyIssue).ToList();
            // Sources are counted by handle, with name and then layer passed to SafeValue as
            // fallbacks. This identity differs from the three-part summary key, so SourceCount
            // need not equal the number of summaries.
            stats.SourceCount = adjacencyIssues
                .Select(item => SafeValue(item.SourceHandle, SafeValue(item.SourceName, item.SourceLayer)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            // DirectionCount is the number of issues, not of distinct directions. Because the
            // filter admits only the three categories counted below, Compliant + Warning + Missing
            // always equals DirectionCount. Retreat + Fire can be smaller when other review types
            // are present.
            stats.DirectionCount = adjacencyIssues.Count;
            stats.CompliantCount = adjacencyIssues.Count(item => string.Equals(item.IssueCategory, "DirectionalNearest", StringComparison.OrdinalIgnoreCase));
            stats.WarningCount = adjacencyIssues.Count(item => string.Equals(item.IssueCategory, "DistanceBelowLimit", StringComparison.OrdinalIgnoreCase));
            stats.MissingCount = adjacencyIssues.Count(item => string.Equals(item.IssueCategory, "DirectionalCoverage", StringComparison.OrdinalIgnoreCase));
            stats.RetreatCount = adjacencyIssues.Count(item => string.Equals(item.ReviewType, "Retreat", StringComparison.OrdinalIgnoreCase));
            stats.FireCount = adjacencyIssues.Count(item => string.Equals(item.ReviewType, "Fire", StringComparison.OrdinalIgnoreCase));
            return stats;
        }

        /// <summary>
        /// Only the DirectionalNearest, DistanceBelowLimit and DirectionalCoverage categories count
        /// as directional adjacency; null issues do not count.
        /// </summary>
        private static bool IsDirectionalAdjacencyIssue(GeneralPlanReviewIssueRecord? issue)
        {
            if (issue == null)
            {
                return false;
            }

            return string.Equals(issue.IssueCategory, "DirectionalNearest", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(issue.IssueCategory, "DistanceBelowLimit", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(issue.IssueCategory, "DirectionalCoverage", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The rule-code suffix is checked first, then keywords in the description. The first match
        /// wins, so a rule code ending in "-LEFT" gives Left even if the description names another
        /// side. If nothing matches, the result is an empty string, and callers drop that issue
        /// from the direction cells.
        /// </summary>
        private static string ResolveIssueDirection(GeneralPlanReviewIssueRecord? issue)
        {
            var ruleCode = issue?.RuleCode ?? string.Empty;
            if (ruleCode.EndsWith("-LEFT", StringComparison.OrdinalIgnoreCase))
            {
                return "Left";
            }

            if (ruleCode.EndsWith("-RIGHT", StringComparison.OrdinalIgnoreCase))
            {
                return "Right";
            }

            if (ruleCode.EndsWith("-TOP", StringComparison.OrdinalIgnoreCase))
            {
                return "Top";
            }

            if (ruleCode.EndsWith("-BOTTOM", StringComparison.OrdinalIgnoreCase))
            {
                return "Bottom";
            }

            var description = issue?.Description ?? string.Empty;
            if (description.Contains("左侧"))
            {
                return "Left";
            }

            if (description.Contains("右侧"))
            {
                return "Right";
            }

            if (description.Contains("上侧"))
            {
                return "Top";
            }

            if (description.Contains("下侧"))
            {
                return "Bottom";
            }

            return string.Empty;
        }

        /// <summary>
        /// Formats one cell entry. Coverage issues become "缺项:" plus the target kind label for
        /// Retreat reviews, or "未找到" for other reviews. All other categories show "不足:" for
        /// DistanceBelowLimit and "合规:" otherwise, followed by measured/required metres. For
        /// example, measured 4.5 and required 6 give "(4.5/6m)". The numbers use the current
        /// culture's number format.
        /// </summary>
        private static string BuildAdjacencyCellText(
            GeneralPlanReviewIssueRecord? issue,
            bool includeReviewTypeTag = false)
        {
            if (issue == null)
            {
                return "未输出";
            }

            // The tag is added only when the caller asks for it, which happens when a summary
            // mixes review types.
            var reviewTag = includeReviewTypeTag
                ? string.Equals(issue.ReviewType, "Retreat", StringComparison.OrdinalIgnoreCase)
                    ? "退:"
                    : string.Equals(issue.ReviewType, "Fire", StringComparison.OrdinalIgnoreCase)
                        ? "消:"
                        : string.Empty
                : string.Empty;
            var isRetreatReview = string.Equals(issue.ReviewType, "Retreat", StringComparison.OrdinalIgnoreCase);

            if (string.Equals(issue.IssueCategory, "DirectionalCoverage", StringComparison.OrdinalIgnoreCase))
            {
                var missingTargetKind = isRetreatReview
                    ? SafeValue(ExtractTargetKindLabel(issue), "退界对象")
                    : "未找到";
                return reviewTag + "缺项:" + missingTargetKind;
            }

            var targetKindLabel = ExtractTargetKindLabel(issue);
            var targetName = SafeValue(issue.TargetName, targetKindLabel);
            var measuredText = issue.MeasuredValue.ToString("0.###") + "/" + issue.RequiredValue.ToString("0.###") + "m";
            var prefix = string.Equals(issue.IssueCategory, "DistanceBelowLimit", StringComparison.OrdinalIgnoreCase)
                ? "不足:"
                : "合规:";
            // Retreat entries name the target kind label, while the other review types name the
            // target itself.
            if (isRetreatReview)
            {
                return reviewTag + prefix + targetKindLabel + "(" + measuredText + ")";
            }

            return reviewTag + prefix + targetName + "(" + measuredText + ")";
        }

        /// <summary>
        /// Takes the trimmed text after the last "-&gt;" in the description; for example, "A-&gt;B"
        /// gives "B". The index check requires at least one character after the arrow. If nothing
        /// usable follows, the result is TargetName passed through SafeValue with "相邻对象".
        /// </summary>
        private static string ExtractTargetKindLabel(GeneralPlanReviewIssueRecord? issue)
        {
            var description = issue?.Description ?? string.Empty;
            var splitIndex = description.LastIndexOf("->", StringComparison.Ordinal);
            if (splitIndex >= 0 && splitIndex + 2 < description.Length)
            {
                var targetKind = description.Substring(splitIndex + 2).Trim();
                if (!string.IsNullOrWhiteSpace(targetKind))
                {
                    return targetKind;
                }
            }

            return SafeValue(issue?.TargetName, "相邻对象");
        }

        /// <summary>
        /// Records without a handle are ignored. Each usable record without extents gets one
        /// geometry-missing issue. Each review source with extents gets 4 × (retreat kinds + 1)
        /// issues. For example, with two retreat kinds a source yields 12 issues, one per direction
        /// for each kind plus one general issue per direction.
        /// </summary>
        private static IReadOnlyList<GeneralPlanReviewIssueRecord> BuildGeometryReviewIssues(
            IReadOnlyList<GeneralPlanMarkedEntityRecord> records,
            string drawingKey)
        {
            var issues = new List<GeneralPlanReviewIssueRecord>();
            if (records == null || records.Count == 0)
            {
                return issues;
            }

            var usableRecords = records
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.EntityHandle))
                .ToList();

            foreach (var record in usableRecords.Where(item => !HasRecordExtents(item)))
            {
                issues.Add(CreateGeometryMissingIssue(record, drawingKey));
            }

            // Sources are ordered by display name, so issues for one source stay together in that
            // order.
            var sourceRecords = usableRecords
                .Where(HasRecordExtents)
                .Where(IsReviewSource)
                .OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (sourceRecords.Count == 0)
            {
                return issues;
            }

            // Spatial records include the sources themselves; FindNearestByDirection skips the
            // source when it appears as its own target.
            var spatialRecords = usableRecords.Where(HasRecordExtents).ToList();
            var boundaryTargets = spatialRecords
                .Where(IsBoundaryOrRoad)
                .ToList();
            var generalizedTargets = spatialRecords
                .Where(item => !IsBoundaryOrRoad(item))
                .ToList();
            // Retreat kinds come only from boundary or road records, de-duplicated
            // case-insensitively and ranked with the retreat kind sort key. If there are no such
            // kinds, only the general Fire checks run.
            var retreatTargetKinds = boundaryTargets
                .Select(ResolveSpatialKindRefined)
                .Where(IsRetreatTargetKind)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(ResolveRetreatKindSortKey)
                .ToList();
            // One unit-to-metre factor is resolved from all spatial records and applied to every
            // distance.
            var unitFactor = ResolveDrawingUnitToMeterFactor(spatialRecords);
            var directions = new[] { "Left", "Right", "Top", "Bottom" };

            foreach (var source in sourceRecords)
            {
                var generalizedNearestByDirection = FindNearestByDirection(source, generalizedTargets, unitFactor);

                foreach (var direction in directions)
                {
                    foreach (var retreatKind in retreatTargetKinds)
                    {
                        var retreatTargets = boundaryTargets
                            .Where(item => string.Equals(ResolveSpatialKindRefined(item), retreatKind, StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        var retreatNearestByDirection = FindNearestByDirection(source, retreatTargets, unitFactor);
                        // When no target of this kind lies in this direction, the Retreat
                        // coverage-missing issue records the kind, so the cell can name what is
                        // missing.
                        if (retreatNearestByDirection.TryGetValue(direction, out var retreatPair))
                        {
                            issues.Add(CreateDirectionalDistanceIssue(
                                source,
                                retreatPair.Target,
                                drawingKey,
                                direction,
                                retreatPair.DistanceMeters));
                        }
                        else
                        {
                            issues.Add(CreateCoverageMissingIssue(
                                source,
                                drawingKey,
                                direction,
                                "Retreat",
                                retreatKind));
                        }
                    }

                    // Non-boundary targets feed the general check. When none lies in this
                    // direction, a coverage-missing issue is recorded under the "Fire" review
                    // type.
                    if (generalizedNearestByDirection.TryGetValue(direction, out var generalizedPair))
                    {
                        issues.Add(CreateDirectionalDistanceIssue(
                            source,
                            generalizedPair.Target,
                            drawingKey,
                            direction,
                            generalizedPair.DistanceMeters));
                    }
                    else
                    {
                        issues.Add(CreateCoverageMissingIssue(
                            source,
                            drawingKey,
                            direction,
                            "Fire"));
                    }
                }
            }

            return issues;
        }

        /// <summary>
        /// Keeps the best target per direction, as judged by IsBetterDirectionalPair, with
        /// case-insensitive direction keys. A target is skipped when it is the source itself,
        /// shares the source's handle, yields no pair, or yields a blank direction. A direction
        /// with no candidate is missing from the result, which the caller turns into a
        /// coverage-missing issue.
        /// </summary>
        private static Dictionary<string, DirectionalPair> FindNearestByDirection(
            GeneralPlanMarkedEntityRecord source,
            IReadOnlyList<GeneralPlanMarkedEntityRecord> targets,
            double unitFactor)
        {
            var result = new Dictionary<string, DirectionalPair>(StringComparer.OrdinalIgnoreCase);
            var sourceBox = GeneralPlanBoundingBox.From(source);

            foreach (var target in targets)
            {
                if (ReferenceEquals(source, target) ||
                    string.Equals(source.EntityHandle, target.EntityHandle, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var targetBox = GeneralPlanBoundingBox.From(target);
                var candidate = CreateDirectionalPair(source, sourceBox, target, targetBox, unitFactor);
                if (candidate == null || string.IsNullOrWhiteSpace(candidate.Direction))
                {
                    continue;
                }

                // The first candidate in a direction is always stored. Later ones replace it only
                // when IsBetterDirectionalPair prefers them, so ties keep whichever came first in
                // target order.
                if (!result.TryGetValue(candidate.Direction, out var existing) ||
                    IsBetterDirectionalPair(candidate, existing))
                {
                    result[candidate.Direction] = candidate;
                }
            }

            return result;
        }
    }
}
