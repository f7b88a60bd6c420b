/*
 * Turns marked general-plan CAD entities into review issue records about the spacing between them.
 * The directional path works out which side of a source's bounding box a target lies on and ranks
 * candidate pairs for that side. It then looks up a required spacing from the retreat or fire
 * table by resolved kind and builds an issue whose severity depends on whether the measured gap
 * falls short. The legacy retreat path keeps records with valid extents, splits them into building
 * and structure sources and redline and road targets, and checks each source against its nearest
 * target with fixed limits. It then removes duplicates by issue key and sorts the result.
 * Distances come from outline segments when available, else from bounding boxes, and are scaled to
 * metres by a drawing unit factor; comparisons share a 0.0001 tolerance so near-equal doubles do
 * not flip results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.GeneralPlan
{
    public sealed partial class SmartGeneralPlanHostCommandService
    {
        /// <summary>
        /// Measures one source-target pair for directional ranking. Returns null when
        /// ResolveDirectionalFace reports no side with an empty string, which happens when the
        /// boxes overlap on both axes. DistanceMeters is the outline distance, while FaceGapMeters
        /// and OverlapMeters come from the chosen box face; those two are clamped at zero before
        /// the unit factor converts drawing units to metres.
        /// </summary>
        private static DirectionalPair CreateDirectionalPair(
            GeneralPlanMarkedEntityRecord source,
            GeneralPlanBoundingBox sourceBox,
            GeneralPlanMarkedEntityRecord target,
            GeneralPlanBoundingBox targetBox,
            double unitFactor)
        {
            var direction = ResolveDirectionalFace(sourceBox, targetBox, out var faceGap, out var overlap);
            if (string.IsNullOrWhiteSpace(direction))
            {
                return null;
            }

            return new DirectionalPair
            {
                Direction = direction,
                Target = target,
                DistanceMeters = CalculateRecordDistance(source, target) * unitFactor,
                FaceGapMeters = Math.Max(faceGap, 0d) * unitFactor,
                OverlapMeters = Math.Max(overlap, 0d) * unitFactor,
                SourceKey = SafeValue(source.EntityHandle, SafeValue(source.DisplayName, source.LayerName)),
                TargetKey = SafeValue(target.EntityHandle, SafeValue(target.DisplayName, target.LayerName))
            };
        }

        /// <summary>
        /// Ranks two pairs found for the same direction: a null candidate does not win, and a
        /// non-null candidate beats a null existing pair. The criteria run in this order: any
        /// overlap beats none, then the smaller face gap, then the larger overlap, then the smaller
        /// outline distance, and last the target key that sorts first ignoring case. Each numeric
        /// step treats differences within 0.0001 as ties and passes to the next criterion.
        /// </summary>
        private static bool IsBetterDirectionalPair(DirectionalPair candidate, DirectionalPair existing)
        {
            if (candidate == null)
            {
                return false;
            }

            if (existing == null)
            {
                return true;
            }

            // Overlap presence is decided first, so a pair whose boxes share a span along the
            // facing edge beats a nearer pair that only meets diagonally. Example: overlap 2 m
            // with gap 8 m wins over overlap 0 with gap 1 m.
            var candidateHasOverlap = candidate.OverlapMeters > 0.0001d;
            var existingHasOverlap = existing.OverlapMeters > 0.0001d;
            if (candidateHasOverlap != existingHasOverlap)
            {
                return candidateHasOverlap;
            }

            // Example: gaps 3.00005 and 3.0 differ by less than 0.0001, so neither branch returns
            // and overlap decides.
            if (candidate.FaceGapMeters + 0.0001d < existing.FaceGapMeters)
            {
                return true;
            }

            if (existing.FaceGapMeters + 0.0001d < candidate.FaceGapMeters)
            {
                return false;
            }

            if (candidate.OverlapMeters > existing.OverlapMeters + 0.0001d)
            {
                return true;
            }

            if (existing.OverlapMeters > candidate.OverlapMeters + 0.0001d)
            {
                return false;
            }

            if (candidate.DistanceMeters + 0.0001d < existing.DistanceMeters)
            {
                return true;
            }

            if (existing.DistanceMeters + 0.0001d < candidate.DistanceMeters)
            {
                return false;
            }

            // The final tie-break removes dependence on input order when keys differ, and equal
            // keys keep the existing pair. A null key compares lower than any string.
            return string.Compare(candidate.TargetKey, existing.TargetKey, StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Builds a directional issue for one pair. The required spacing comes from
        /// ResolveRequiredDistance, which splits on the same target-kind test used here for the
        /// review family. direction must be non-null because it is upper-cased for the rule code.
        /// </summary>
        private static GeneralPlanReviewIssueRecord CreateDirectionalDistanceIssue(
            GeneralPlanMarkedEntityRecord source,
            GeneralPlanMarkedEntityRecord target,
            string drawingKey,
            string direction,
            double measuredMeters)
        {
            var sourceKind = ResolveSpatialKindRefined(source);
            var targetKind = ResolveSpatialKindRefined(target);
            var requiredMeters = ResolveRequiredDistance(source, target);
            // The review family is decided by the target kind alone: retreat-target kinds give
            // Retreat and others give Fire.
            var reviewType = IsRetreatTargetKind(targetKind) ? "Retreat" : "Fire";
            // A shortfall beyond the 0.0001 tolerance makes the issue a Warning in category
            // DistanceBelowLimit; otherwise it is recorded as Info in DirectionalNearest. Example:
            // measured 4.5 m against a required 5 m gives Warning, and measured 6 m gives Info.
            // The check uses the unrounded value, while MeasuredValue is rounded to three
            // decimals.
            var issueCategory = measuredMeters + 0.0001d < requiredMeters ? "DistanceBelowLimit" : "DirectionalNearest";
            var severity = measuredMeters + 0.0001d < requiredMeters ? "Warning" : "Info";
            // The rule code joins the family, both resolved kinds and the upper-cased direction.
            // Example: a Fire pair with kinds WORKSHOP and WAREHOUSE on the Left face gives
            // FIRE-WORKSHOP-WAREHOUSE-LEFT.
            var ruleCode = (reviewType == "Retreat" ? "RETREAT" : "FIRE") + "-" + sourceKind + "-" + targetKind + "-" + direction.ToUpperInvariant();
            var description = BuildDirectionalRuleDescription(direction, sourceKind, targetKind, requiredMeters, reviewType);

            return new GeneralPlanReviewIssueRecord
            {
                DrawingKey = drawingKey ?? string.Empty,
                ReviewType = reviewType,
                RuleCode = ruleCode,
                Severity = severity,
                IssueCategory = issueCategory,
                Description = description,
                SourceName = SafeValue(source.DisplayName, source.LayerName),
                SourceLayer = source.LayerName ?? string.Empty,
                SourceHandle = source.EntityHandle ?? string.Empty,
                TargetName = SafeValue(target.DisplayName, SafeValue(target.LayerName, ResolveSpatialKindLabel(targetKind))),
                TargetLayer = target.LayerName ?? string.Empty,
                TargetHandle = target.EntityHandle ?? string.Empty,
                MeasuredValue = Math.Round(measuredMeters, 3),
                RequiredValue = requiredMeters,
                Unit = "m",
                RecordedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Issue for a marked entity that lacks usable geometry. It is a Warning with zero measured
        /// and required values and no target handle, and its target name asks the user to re-mark
        /// the entity.
        /// </summary>
        private static GeneralPlanReviewIssueRecord CreateGeometryMissingIssue(
            GeneralPlanMarkedEntityRecord record,
            string drawingKey)
        {
            return new GeneralPlanReviewIssueRecord
            {
                DrawingKey = drawingKey ?? string.Empty,
                ReviewType = "Geometry",
                RuleCode = "GEOMETRY-MISSING",
                Severity = "Warning",
                IssueCategory = "ExtentMissing",
                Description = "标记缺少CAD几何范围，请重新标记该图元",
                SourceName = SafeValue(record.DisplayName, record.LayerName),
                SourceLayer = record.LayerName ?? string.Empty,
                SourceHandle = record.EntityHandle ?? string.Empty,
                TargetName = "重新标记",
                TargetLayer = record.LayerName ?? string.Empty,
                TargetHandle = string.Empty,
                MeasuredValue = 0d,
                RequiredValue = 0d,
                Unit = "m",
                RecordedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Overload without a target kind, which makes the rule code use GENERAL in the target-kind
        /// position.
        /// </summary>
        private static GeneralPlanReviewIssueRecord CreateCoverageMissingIssue(
            GeneralPlanMarkedEntityRecord source,
            string drawingKey,
            string direction,
            string reviewType)
        {
            return CreateCoverageMissingIssue(source, drawingKey, direction, reviewType, string.Empty);
        }

        /// <summary>
        /// Info issue recording that no neighbour of the expected family was found on one side of
        /// the source. Measured and required values are zero, and no target layer or handle is set.
        /// </summary>
        private static GeneralPlanReviewIssueRecord CreateCoverageMissingIssue(
            GeneralPlanMarkedEntityRecord source,
            string drawingKey,
            string direction,
            string reviewType,
            string targetKind)
        {
            var sourceKind = ResolveSpatialKindRefined(source);
            // Any review type other than Retreat, compared ignoring case, is treated as Fire; null
            // counts as Fire too.
            var normalizedReviewType = string.Equals(reviewType, "Retreat", StringComparison.OrdinalIgnoreCase) ? "Retreat" : "Fire";
            // For Retreat, the target label comes from the kind when one is given and from a
            // generic retreat-control text otherwise. Fire uses a generic adjacent-object text.
            // The label uses targetKind as passed, not upper-cased.
            var coverageLabel = normalizedReviewType == "Retreat"
                ? (!string.IsNullOrWhiteSpace(targetKind) ? ResolveSpatialKindLabel(targetKind) : "退界控制对象")
                : "消防相邻对象";
            // Example: reviewType "retreat" with a blank targetKind and direction Top gives the
            // rule code RETREAT-COVERAGE-MISSING-<sourceKind>-GENERAL-TOP.
            var normalizedTargetKind = string.IsNullOrWhiteSpace(targetKind) ? "GENERAL" : targetKind.ToUpperInvariant();

            return new GeneralPlanReviewIssueRecord
            {
                DrawingKey = drawingKey ?? string.Empty,
                ReviewType = normalizedReviewType,
                RuleCode = normalizedReviewType.ToUpperInvariant() + "-COVERAGE-MISSING-" + sourceKind + "-" + normalizedTargetKind + "-" + direction.ToUpperInvariant(),
                Severity = "Info",
                IssueCategory = "DirectionalCoverage",
                Description = BuildCoverageMissingDescription(direction, sourceKind, normalizedTargetKind, normalizedReviewType),
                SourceName = SafeValue(source.DisplayName, source.LayerName),
                SourceLayer = source.LayerName ?? string.Empty,
                SourceHandle = source.EntityHandle ?? string.Empty,
                TargetName = coverageLabel,
                TargetLayer = string.Empty,
                TargetHandle = string.Empty,
                MeasuredValue = 0d,
                RequiredValue = 0d,
                Unit = "m",
                RecordedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Identity used for de-duplication: drawing, review type, rule code, both handles and
        /// description, joined with a bar. Severity, category, names and values are left out, so
        /// two issues that differ only in measured value collapse to one. A null issue gives an
        /// empty key.
        /// </summary>
        private static string BuildIssueKey(GeneralPlanReviewIssueRecord issue)
        {
            if (issue == null)
            {
                return string.Empty;
            }

            return string.Join(
                "|",
                issue.DrawingKey ?? string.Empty,
                issue.ReviewType ?? string.Empty,
                issue.RuleCode ?? string.Empty,
                issue.SourceHandle ?? string.Empty,
                issue.TargetHandle ?? string.Empty,
                issue.Description ?? string.Empty);
        }

        /// <summary>
        /// True when both corner points exist and the box is not inverted. Zero width or height
        /// counts as valid, so a point-like entity passes.
        /// </summary>
        private static bool HasSelectedEntityExtents(CadSelectedEntityInfo entityInfo)
        {
            return entityInfo?.MinPoint != null
                && entityInfo.MaxPoint != null
                && entityInfo.MaxPoint.X >= entityInfo.MinPoint.X
                && entityInfo.MaxPoint.Y >= entityInfo.MinPoint.Y;
        }

        /// <summary>
        /// Same check for a stored record, which must also have its HasExtents flag set.
        /// </summary>
        private static bool HasRecordExtents(GeneralPlanMarkedEntityRecord record)
        {
            return record != null
                && record.HasExtents
                && record.MaxX >= record.MinX
                && record.MaxY >= record.MinY;
        }

        /// <summary>
        /// Review sources are non-null records whose resolved kind is not a retreat target kind.
        /// </summary>
        private static bool IsReviewSource(GeneralPlanMarkedEntityRecord record)
        {
            return record != null && !IsBoundaryOrRoad(record);
        }

        private static bool IsBoundaryOrRoad(GeneralPlanMarkedEntityRecord record)
        {
            return IsRetreatTargetKind(ResolveSpatialKindRefined(record));
        }

        private static string NormalizeKind(GeneralPlanMarkedEntityRecord record)
        {
            return ResolveSpatialKindRefined(record);
        }

        /// <summary>
        /// Uses the retreat table when the target resolves to a retreat target kind and the fire
        /// table otherwise. The source kind only picks the value within the chosen table.
        /// </summary>
        private static double ResolveRequiredDistance(
            GeneralPlanMarkedEntityRecord source,
            GeneralPlanMarkedEntityRecord target)
        {
            var sourceKind = ResolveSpatialKindRefined(source);
            var targetKind = ResolveSpatialKindRefined(target);

            if (IsRetreatTargetKind(targetKind))
            {
                return ResolveRetreatRequiredDistance(sourceKind, targetKind);
            }

            return ResolveFireRequiredDistance(sourceKind, targetKind);
        }

        /// <summary>
        /// Legacy retreat review with a fixed limit per pairing: buildings need 5 m from a redline
        /// and 6 m from a road, and structures need 4 m from either. Results are de-duplicated by
        /// BuildIssueKey ignoring case, then sorted by rule code, source name and target name.
        /// </summary>
        private List<GeneralPlanReviewIssueRecord> BuildLegacyRetreatIssues(
            IReadOnlyList<GeneralPlanMarkedEntityRecord> records,
            string drawingKey,
            IReadOnlyDictionary<string, GeneralPlanBuildingEntryRecord> entryLookup)
        {
            // A null list is treated as empty, and records without valid extents are dropped
            // before classification. The unit factor and the four category lists are therefore
            // built from the same filtered set.
            var source = (records ?? Array.Empty<GeneralPlanMarkedEntityRecord>())
                .Where(item => item != null && HasRecordExtents(item))
                .ToList();

            // The unit factor is derived from the filtered records and scales each distance so
            // that the limits are compared in metres.
            var unitFactor = ResolveDrawingUnitToMeterFactor(source);

            // Each list is filtered independently from the same set, so one record can fall into
            // more than one list. Only the source lists consult the entry lookup.
            var buildingSources = source.Where(item => IsDistanceReviewBuildingSource(item, entryLookup)).ToList();
            var structureSources = source.Where(item => IsDistanceReviewStructureSource(item, entryLookup)).ToList();
            var redlineTargets = source.Where(IsDistanceReviewRetreatTarget).ToList();
            var roadTargets = source.Where(IsDistanceReviewRoadTarget).ToList();

            var results = new List<GeneralPlanReviewIssueRecord>();
            results.AddRange(BuildLegacyRetreatPairIssues(buildingSources, redlineTargets, drawingKey, unitFactor, 5d, "RETREAT-BUILD-REDLINE", "建筑退红线"));
            results.AddRange(BuildLegacyRetreatPairIssues(buildingSources, roadTargets, drawingKey, unitFactor, 6d, "RETREAT-BUILD-ROAD", "建筑退道路"));
            results.AddRange(BuildLegacyRetreatPairIssues(structureSources, redlineTargets, drawingKey, unitFactor, 4d, "RETREAT-STRUCT-REDLINE", "构筑物退红线"));
            results.AddRange(BuildLegacyRetreatPairIssues(structureSources, roadTargets, drawingKey, unitFactor, 4d, "RETREAT-STRUCT-ROAD", "构筑物退道路"));

            // The first issue per key wins, so when two pair checks produce the same key, the
            // issue from the earlier call is kept.
            return results
                .GroupBy(BuildIssueKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => item.RuleCode, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.SourceName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.TargetName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Each source is compared only with its single nearest target by outline distance. At
        /// most one issue is produced per source per call, and only when that nearest gap falls
        /// below the limit.
        /// </summary>
        private static List<GeneralPlanReviewIssueRecord> BuildLegacyRetreatPairIssues(
            IReadOnlyList<GeneralPlanMarkedEntityRecord> sources,
            IReadOnlyList<GeneralPlanMarkedEntityRecord> targets,
            string drawingKey,
            double unitFactor,
            double requiredMeters,
            string ruleCode,
            string description)
        {
            var results = new List<GeneralPlanReviewIssueRecord>();
            if (sources == null || targets == null || sources.Count == 0 || targets.Count == 0)
            {
                return results;
            }

            foreach (var source in sources)
            {
                GeneralPlanMarkedEntityRecord nearestTarget = null;
                // Starts at double.MaxValue so that the first finite gap becomes the nearest.
                var nearestGap = double.MaxValue;

                foreach (var target in targets)
                {
                    var gap = CalculateRecordDistance(source, target) * unitFactor;
                    // A target replaces the current nearest only when it is closer by more than
                    // 0.0001, so near-ties keep the earlier target. Example: gaps 3.0, 3.00005 and
                    // 2.0 first pick 3.0, skip 3.00005, then switch to 2.0.
                    if (gap + 0.0001d >= nearestGap)
                    {
                        continue;
                    }

                    nearestGap = gap;
                    nearestTarget = target;
                }

                // The gap is already in metres here. Example: a nearest gap of 2.0 m against a 5 m
                // limit gives an issue, but 4.99995 m does not, because adding the tolerance
                // reaches the limit.
                if (nearestTarget == null || nearestGap + 0.0001d >= requiredMeters)
                {
                    continue;
                }

                results.Add(new GeneralPlanReviewIssueRecord
                {
                    DrawingKey = drawingKey ?? string.Empty,
                    ReviewType = "Retreat",
                    RuleCode = ruleCode ?? string.Empty,
                    Severity = "Warning",
                    IssueCategory = "DistanceBelowLimit",
                    Description = description ?? string.Empty,
                    SourceName = SafeValue(source.DisplayName, source.LayerName),
                    SourceLayer = source.LayerName ?? string.Empty,
                    SourceHandle = source.EntityHandle ?? string.Empty,
                    TargetName = SafeValue(nearestTarget.DisplayName, nearestTarget.LayerName),
                    TargetLayer = nearestTarget.LayerName ?? string.Empty,
                    TargetHandle = nearestTarget.EntityHandle ?? string.Empty,
                    MeasuredValue = Math.Round(nearestGap, 3),
                    RequiredValue = requiredMeters,
                    Unit = "m",
                    RecordedAt = DateTime.Now
                });
            }

            return results;
        }

        private static bool IsLegacyBuildingSource(GeneralPlanMarkedEntityRecord record)
        {
            return IsDistanceReviewBuildingSource(record, null);
        }

        private static bool IsLegacyStructureSource(GeneralPlanMarkedEntityRecord record)
        {
            return IsDistanceReviewStructureSource(record, null);
        }

        /// <summary>
        /// Builds an upper-cased text from category, layer and normalized display name joined with
        /// bars. A null record or null fields become empty parts.
        /// </summary>
        private static string BuildLegacyReviewText(GeneralPlanMarkedEntityRecord record)
        {
            return ((record?.Category ?? string.Empty) + "|" + (record?.LayerName ?? string.Empty) + "|" + NormalizeBuildingName(record?.DisplayName ?? string.Empty)).ToUpperInvariant();
        }

        /// <summary>
        /// Blank text returns false before the keyword scan. Several entries are single characters,
        /// so the match is broad.
        /// </summary>
        private static bool ContainsExplicitStructureKeyword(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return ContainsAny(
                text,
                "构筑物",
                "水池",
                "液体罐",
                "储罐",
                "罐区",
                "塔",
                "烟囱",
                "栈桥",
                "管廊",
                "堆场",
                "料场",
                "架",
                "TANK");
        }

        /// <summary>
        /// Same shape as the structure check but with building keywords. Its short single-character
        /// entries let it match many names.
        /// </summary>
        private static bool ContainsBuildingKeyword(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return ContainsAny(
                text,
                "车间",
                "厂房",
                "仓库",
                "办公",
                "研发楼",
                "研发",
                "配电间",
                "控制室",
                "门卫",
                "泵房",
                "站房",
                "楼",
                "房",
                "间",
                "室",
                "民用建筑",
                "仓储");
        }

        /// <summary>
        /// Matches a normalized name that begins with 10, 20, 30 or 40 and is followed by at least
        /// one more digit. Example: 1012 and 2001 match, while 10 alone and 501 do not. 100 matches
        /// because 10 is followed by 0. Null text is treated as empty.
        /// </summary>
        private static bool HasLegacyBuildingNumberPrefix(string text)
        {
            return Regex.IsMatch(
                NormalizeBuildingName(text ?? string.Empty),
                @"^(10|20|30|40)\d+");
        }

        private static bool IsLegacyRedlineTarget(GeneralPlanMarkedEntityRecord record)
        {
            return IsDistanceReviewRetreatTarget(record);
        }

        private static bool IsLegacyRoadTarget(GeneralPlanMarkedEntityRecord record)
        {
            return IsDistanceReviewRoadTarget(record);
        }

        /// <summary>
        /// Retreat spacing in metres by target kind, with larger values for tanks. Examples: TANK
        /// to ROAD gives 12, WORKSHOP to REDLINE gives 5, any other source to SITE_BOUNDARY gives
        /// 3, and an unlisted target kind gives 5.
        /// </summary>
        private static double ResolveRetreatRequiredDistance(string sourceKind, string targetKind)
        {
            // The switch matches the target kind case-sensitively, while the source-kind
            // comparisons ignore case.
            switch (targetKind)
            {
                case "REDLINE":
                case "SITE_BOUNDARY":
                    if (string.Equals(sourceKind, "TANK", StringComparison.OrdinalIgnoreCase))
                    {
                        return 10d;
                    }

                    if (string.Equals(sourceKind, "WAREHOUSE", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(sourceKind, "WORKSHOP", StringComparison.OrdinalIgnoreCase))
                    {
                        return 5d;
                    }

                    return 3d;
                case "FENCE_WALL":
                    return string.Equals(sourceKind, "TANK", StringComparison.OrdinalIgnoreCase) ? 10d : 5d;
                case "ROAD_EDGE":
                    return string.Equals(sourceKind, "TANK", StringComparison.OrdinalIgnoreCase) ? 10d : 5d;
                case "ROAD_CENTER":
                case "ROAD":
                    return string.Equals(sourceKind, "TANK", StringComparison.OrdinalIgnoreCase) ? 12d : 7d;
                default:
                    return 5d;
            }
        }

        /// <summary>
        /// Fire spacing in metres. Every rule is written for both orders, so swapping source and
        /// target gives the same value.
        /// </summary>
        private static double ResolveFireRequiredDistance(string sourceKind, string targetKind)
        {
            // The tank checks run first: a tank paired with anything else gives 15, and two tanks
            // give 20, before any warehouse or workshop rule is reached.
            if (string.Equals(sourceKind, "TANK", StringComparison.OrdinalIgnoreCase)
                || string.Equals(targetKind, "TANK", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(sourceKind, "TANK", StringComparison.OrdinalIgnoreCase)
                       && string.Equals(targetKind, "TANK", StringComparison.OrdinalIgnoreCase)
                    ? 20d
                    : 15d;
            }

            if ((string.Equals(sourceKind, "WAREHOUSE", StringComparison.OrdinalIgnoreCase)
                 && string.Equals(targetKind, "WORKSHOP", StringComparison.OrdinalIgnoreCase))
                || (string.Equals(sourceKind, "WORKSHOP", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(targetKind, "WAREHOUSE", StringComparison.OrdinalIgnoreCase)))
            {
                return 15d;
            }

            if (string.Equals(sourceKind, "WAREHOUSE", StringComparison.OrdinalIgnoreCase)
                && string.Equals(targetKind, "WAREHOUSE", StringComparison.OrdinalIgnoreCase))
            {
                return 13d;
            }

            if (string.Equals(sourceKind, "WORKSHOP", StringComparison.OrdinalIgnoreCase)
                && string.Equals(targetKind, "WORKSHOP", StringComparison.OrdinalIgnoreCase))
            {
                return 10d;
            }

            if ((string.Equals(sourceKind, "WAREHOUSE", StringComparison.OrdinalIgnoreCase)
                 && string.Equals(targetKind, "BUILDING", StringComparison.OrdinalIgnoreCase))
                || (string.Equals(sourceKind, "BUILDING", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(targetKind, "WAREHOUSE", StringComparison.OrdinalIgnoreCase)))
            {
                return 12d;
            }

            if ((string.Equals(sourceKind, "WORKSHOP", StringComparison.OrdinalIgnoreCase)
                 && string.Equals(targetKind, "BUILDING", StringComparison.OrdinalIgnoreCase))
                || (string.Equals(sourceKind, "BUILDING", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(targetKind, "WORKSHOP", StringComparison.OrdinalIgnoreCase)))
            {
                return 10d;
            }

            if (string.Equals(sourceKind, "BUILDING", StringComparison.OrdinalIgnoreCase)
                && string.Equals(targetKind, "BUILDING", StringComparison.OrdinalIgnoreCase))
            {
                return 6d;
            }

            // Any pairing not listed above, including an unrecognised kind, falls back to 10.
            return 10d;
        }

        /// <summary>
        /// Finds the side of the source box that faces the target. A side qualifies when the target
        /// lies wholly beyond it, touching included, so a diagonal target qualifies on two sides
        /// and a target overlapping on both axes qualifies on none. Example: source (0,0)-(10,10)
        /// and target (15,2)-(25,8) give Right, with face gap 5 and overlap 6. When no side
        /// qualifies, the method returns an empty string and sets both outs to zero.
        /// </summary>
        private static string ResolveDirectionalFace(
            GeneralPlanBoundingBox source,
            GeneralPlanBoundingBox target,
            out double faceGap,
            out double overlap)
        {
            var candidates = new List<DirectionalFaceCandidate>();
            var xOverlap = CalculateAxisOverlap(source.MinX, source.MaxX, target.MinX, target.MaxX);
            var yOverlap = CalculateAxisOverlap(source.MinY, source.MaxY, target.MinY, target.MaxY);

            if (target.MaxX <= source.MinX)
            {
                candidates.Add(new DirectionalFaceCandidate
                {
                    Direction = "Left",
                    FaceGap = source.MinX - target.MaxX,
                    Overlap = yOverlap,
                    SecondaryGap = ResolveAxisGap(source.MinY, source.MaxY, target.MinY, target.MaxY)
                });
            }

            if (target.MinX >= source.MaxX)
            {
                candidates.Add(new DirectionalFaceCandidate
                {
                    Direction = "Right",
                    FaceGap = target.MinX - source.MaxX,
                    Overlap = yOverlap,
                    SecondaryGap = ResolveAxisGap(source.MinY, source.MaxY, target.MinY, target.MaxY)
                });
            }

            if (target.MaxY <= source.MinY)
            {
                candidates.Add(new DirectionalFaceCandidate
                {
                    Direction = "Bottom",
                    FaceGap = source.MinY - target.MaxY,
                    Overlap = xOverlap,
                    SecondaryGap = ResolveAxisGap(source.MinX, source.MaxX, target.MinX, target.MaxX)
                });
            }

            if (target.MinY >= source.MaxY)
            {
                candidates.Add(new DirectionalFaceCandidate
                {
                    Direction = "Top",
                    FaceGap = target.MinY - source.MaxY,
                    Overlap = xOverlap,
                    SecondaryGap = ResolveAxisGap(source.MinX, source.MaxX, target.MinX, target.MaxX)
                });
            }

            // Candidates rank by having overlap along the facing edge, then by smaller face gap,
            // smaller gap on the other axis and larger overlap. OrderBy is stable, so full ties
            // keep the insertion order Left, Right, Bottom, Top. Example: target (15,15)-(20,20)
            // from source (0,0)-(10,10) yields Right and Top, both with gap 5 and no overlap, and
            // Right wins.
            var selected = candidates
                .OrderByDescending(item => item.Overlap > 0.0001d)
                .ThenBy(item => item.FaceGap)
                .ThenBy(item => item.SecondaryGap)
                .ThenByDescending(item => item.Overlap)
                .FirstOrDefault();
            if (selected == null)
            {
                faceGap = 0d;
                overlap = 0d;
                return string.Empty;
            }

            faceGap = selected.FaceGap;
            overlap = selected.Overlap;
            return selected.Direction;
        }

        /// <summary>
        /// Length shared by two intervals, clamped at zero. Example: [0,10] and [5,20] give 5,
        /// while [0,10] and [12,20] give 0.
        /// </summary>
        private static double CalculateAxisOverlap(double min1, double max1, double min2, double max2)
        {
            return Math.Max(0d, Math.Min(max1, max2) - Math.Max(min1, min2));
        }

        /// <summary>
        /// Distance separating two intervals, which is zero when they overlap or touch. Example:
        /// [0,10] and [12,20] give 2.
        /// </summary>
        private static double ResolveAxisGap(double min1, double max1, double min2, double max2)
        {
            if (max2 < min1)
            {
                return min1 - max2;
            }

            if (min2 > max1)
            {
                return min2 - max1;
            }

            return 0d;
        }

        /// <summary>
        /// Outline-based distance in drawing units. If both records yield segments, the segment gap
        /// calculator measures them; if either yields none, the bounding-box gap is used instead.
        /// </summary>
        private static double CalculateRecordDistance(
            GeneralPlanMarkedEntityRecord source,
            GeneralPlanMarkedEntityRecord target)
        {
            var sourceOutline = GetClosedOutline(source);
            var targetOutline = GetClosedOutline(target);
            var sourceSegments = BuildSegmentCoordinateList(sourceOutline);
            var targetSegments = BuildSegmentCoordinateList(targetOutline);

            if (sourceSegments.Count > 0 && targetSegments.Count > 0)
            {
                return GeneralPlanSegmentGapCalculator.GetBuildingMinGap(sourceSegments, targetSegments);
            }

            return CalculateBoxDistance(
                GeneralPlanBoundingBox.From(source),
                GeneralPlanBoundingBox.From(target));
        }

        /// <summary>
        /// Same segment measure for raw point lists, but without a box fallback: it returns 0 when
        /// either list yields no segments.
        /// </summary>
        private static double CalculatePolylineDistance(
            IReadOnlyList<CadPoint> source,
            IReadOnlyList<CadPoint> target)
        {
            var sourceSegments = BuildSegmentCoordinateList(source);
            var targetSegments = BuildSegmentCoordinateList(target);
            if (sourceSegments.Count == 0 || targetSegments.Count == 0)
            {
                return 0d;
            }

            return GeneralPlanSegmentGapCalculator.GetBuildingMinGap(sourceSegments, targetSegments);
        }

        /// <summary>
        /// Euclidean gap between boxes, built from the per-axis separations clamped at zero.
        /// Example: (0,0)-(10,10) and (13,14)-(20,20) give dx 3, dy 4 and a distance of 5. Boxes
        /// that overlap on both axes give 0.
        /// </summary>
        private static double CalculateBoxDistance(
            GeneralPlanBoundingBox source,
            GeneralPlanBoundingBox target)
        {
            var dx = Math.Max(Math.Max(source.MinX - target.MaxX, target.MinX - source.MaxX), 0d);
            var dy = Math.Max(Math.Max(source.MinY - target.MaxY, target.MinY - source.MaxY), 0d);
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Uses the kind label when it is non-blank and differs from the kind code, ignoring case.
        /// Otherwise it uses the target layer name or a generic control-object text.
        /// </summary>
        private static string ResolveDistanceReviewTargetLabel(
            GeneralPlanMarkedEntityRecord target,
            string targetKind)
        {
            var label = ResolveSpatialKindLabel(targetKind);
            if (!string.IsNullOrWhiteSpace(label) && !string.Equals(label, targetKind, StringComparison.OrdinalIgnoreCase))
            {
                return label;
            }

            return SafeValue(target?.LayerName, "控制对象");
        }

        /// <summary>
        /// Turns the resolved face into a compass-side label, with Left as west, Right as east, Top
        /// as north and Bottom as south. Returns empty when either box is missing or no face
        /// qualifies.
        /// </summary>
        private static string ResolveRelativeDirectionLabel(
            GeneralPlanMarkedEntityRecord source,
            GeneralPlanMarkedEntityRecord target)
        {
            var sourceBox = GeneralPlanBoundingBox.From(source);
            var targetBox = GeneralPlanBoundingBox.From(target);
            if (sourceBox == null || targetBox == null)
            {
                return string.Empty;
            }

            var direction = ResolveDirectionalFace(sourceBox, targetBox, out _, out _);
            switch (direction)
            {
                case "Left":
                    return "西侧";
                case "Right":
                    return "东侧";
                case "Top":
                    return "北侧";
                case "Bottom":
                    return "南侧";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns the outline points, and for a closed outline whose end differs from its start it
        /// appends the start again. This lets segment building include the closing edge. Example:
        /// the four corners of a square become five points. Lists with fewer than two points are
        /// returned as they are.
        /// </summary>
        private static IReadOnlyList<CadPoint> GetClosedOutline(GeneralPlanMarkedEntityRecord record)
        {
            var result = CloneCadPoints(record?.OutlinePoints);
            if (result.Count < 2)
            {
                return result;
            }

            var first = result[0];
            var last = result[result.Count - 1];
            // Endpoints whose DistanceSquared does not exceed 0.0001 are treated as already
            // joined, so no duplicate point is added.
            if (record != null && record.IsClosedOutline && DistanceSquared(first, last) > 0.0001d)
            {
                result.Add(new CadPoint(first.X, first.Y));
            }

            return result;
        }
    }
}
