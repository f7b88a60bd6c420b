/*
 * Measures distances between marked drawing entities and turns them into checklist rows and review
 * issue records. Records are sorted into fire sources, road targets and boundary (retreat) targets
 * by keywords in their layer names, and can be enriched with building-entry data that is looked up
 * by normalized display name. Fire rows come from the standard rule manager, which returns
 * required distances for each pair of rule profiles; setback rows compare each building's nearest
 * control object in each of four directions with per-direction meter limits from the options.
 * MergeDistanceChecklistItems puts the two row lists into one numbered list, and
 * BuildLegacyFireIssues turns the non-compliant rows into warning issues. The entry lookup from
 * BuildDistanceReviewEntryLookup should be built first and passed to both builders.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System;
using System.Linq;
using Bribevo.Core.Standards;

namespace Bribevo.Core.GeneralPlan
{
    public sealed partial class SmartGeneralPlanHostCommandService
    {
        /// <summary>
        /// Builds fire-distance rows in two passes: every unordered pair of fire sources, then
        /// every fire source against every road or boundary target. Each pair produces one row per
        /// rule that ResolveFireDistanceRules returns, so a pair can give zero or several rows.
        /// Sequence numbers are local to this list.
        /// </summary>
        private List<GeneralPlanFireChecklistItem> BuildDatabaseFireChecklistItems(
            IReadOnlyList<GeneralPlanMarkedEntityRecord> records,
            GeneralPlanDistanceReviewOptions options,
            IReadOnlyDictionary<string, GeneralPlanBuildingEntryRecord> entryLookup)
        {
            // Null records and records without extents are dropped once here, so every later
            // filter and distance call works on measurable records only.
            var rawRecords = (records ?? Array.Empty<GeneralPlanMarkedEntityRecord>())
                .Where(item => item != null && HasRecordExtents(item))
                .ToList();
            // Fire sources are all measurable records that are neither road nor boundary layers,
            // so structures count as sources too. This list and targetRecords never overlap.
            var sourceCandidates = rawRecords
                .Where(item => IsDistanceReviewFireSource(item, entryLookup))
                .ToList();
            // Road and boundary records are only ever the second object of a pair. Two of them are
            // never measured against each other.
            var targetRecords = rawRecords
                .Where(item => IsDistanceReviewRetreatTarget(item) || IsDistanceReviewRoadTarget(item))
                .ToList();
            // Computed once from the whole record set. Every raw distance is multiplied by it, so
            // both ActualDistance and the compliance test are in meters.
            var unitScale = ResolveDrawingUnitToMeterFactor(rawRecords);
            var items = new List<GeneralPlanFireChecklistItem>();
            // Shared by both passes, so the numbering of the second pass continues from the first.
            var sequence = 1;

            // Starting targetIndex at sourceIndex + 1 visits each unordered pair once and never
            // pairs a record with itself. For example, 4 sources give 6 pairs.
            for (var sourceIndex = 0; sourceIndex < sourceCandidates.Count; sourceIndex++)
            {
                for (var targetIndex = sourceIndex + 1; targetIndex < sourceCandidates.Count; targetIndex++)
                {
                    var sourceRecord = sourceCandidates[sourceIndex];
                    var targetRecord = sourceCandidates[targetIndex];
                    // Measures in drawing units and then converts, so with a factor of 0.001 a raw
                    // distance of 12000 becomes 12 m.
                    var actualDistance = CalculateRecordDistance(sourceRecord, targetRecord) * unitScale;
                    var sourceProfile = BuildDistanceReviewRuleProfile(sourceRecord, entryLookup);
                    var targetProfile = BuildDistanceReviewRuleProfile(targetRecord, entryLookup);
                    // The rule profiles carry subject kind, formal type, fire category, resistance
                    // level and height class. The rule manager matches on these together with the
                    // selected standard ids, which are null when no options are given.
                    var matches = _standardRuleManagerService.ResolveFireDistanceRules(
                        sourceProfile,
                        targetProfile,
                        options?.SelectedStandardIds);

                    foreach (var match in matches)
                    {
                        // Compliance uses the unrounded distance plus a tolerance of 0.0001. An
                        // actual distance of 11.99995 against a required 12 therefore passes,
                        // because 11.99995 + 0.0001 >= 12, while the stored ActualDistance is
                        // rounded to 3 decimals.
                        items.Add(new GeneralPlanFireChecklistItem
                        {
                            SequenceNumber = sequence++,
                            ReviewType = "Fire",
                            RuleCode = SafeValue(match.RuleCode, "FIRE-RULE"),
                            StandardName = SafeValue(match.StandardName, match.StandardCode),
                            ClauseNumber = match.ClauseNumber ?? string.Empty,
                            ClauseContent = match.ClauseContent ?? string.Empty,
                            RuleText = SafeValue(match.RuleText, match.ClauseContent),
                            ObjectAName = SafeValue(sourceRecord.DisplayName, sourceRecord.LayerName),
                            ObjectBName = SafeValue(targetRecord.DisplayName, targetRecord.LayerName),
                            ActualDistance = Math.Round(actualDistance, 3),
                            RequiredDistance = match.RequiredDistance,
                            IsCompliant = actualDistance + 0.0001 >= match.RequiredDistance,
                            SourceHandle = sourceRecord.EntityHandle ?? string.Empty,
                            SourceLayer = sourceRecord.LayerName ?? string.Empty,
                            TargetLayer = targetRecord.LayerName ?? string.Empty,
                            TargetHandle = targetRecord.EntityHandle ?? string.Empty,
                            DirectionLabel = ResolveRelativeDirectionLabel(sourceRecord, targetRecord)
                        });
                    }
                }
            }

            // Second pass: each source against each road or boundary target. The rows it builds
            // have the same shape as the rows of the first pass.
            foreach (var sourceRecord in sourceCandidates)
            {
                foreach (var targetRecord in targetRecords)
                {
                    // Skips a pair when the two handles are equal, ignoring case. This includes
                    // the case where both handles are null, because string.Equals treats two nulls
                    // as equal.
                    if (targetRecord == null ||
                        string.Equals(sourceRecord.EntityHandle, targetRecord.EntityHandle, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var actualDistance = CalculateRecordDistance(sourceRecord, targetRecord) * unitScale;
                    var sourceProfile = BuildDistanceReviewRuleProfile(sourceRecord, entryLookup);
                    var targetProfile = BuildDistanceReviewRuleProfile(targetRecord, entryLookup);
                    var matches = _standardRuleManagerService.ResolveFireDistanceRules(
                        sourceProfile,
                        targetProfile,
                        options?.SelectedStandardIds);

                    foreach (var match in matches)
                    {
                        items.Add(new GeneralPlanFireChecklistItem
                        {
                            SequenceNumber = sequence++,
                            ReviewType = "Fire",
                            RuleCode = SafeValue(match.RuleCode, "FIRE-RULE"),
                            StandardName = SafeValue(match.StandardName, match.StandardCode),
                            ClauseNumber = match.ClauseNumber ?? string.Empty,
                            ClauseContent = match.ClauseContent ?? string.Empty,
                            RuleText = SafeValue(match.RuleText, match.ClauseContent),
                            ObjectAName = SafeValue(sourceRecord.DisplayName, sourceRecord.LayerName),
                            ObjectBName = SafeValue(targetRecord.DisplayName, targetRecord.LayerName),
                            ActualDistance = Math.Round(actualDistance, 3),
                            RequiredDistance = match.RequiredDistance,
                            IsCompliant = actualDistance + 0.0001 >= match.RequiredDistance,
                            SourceHandle = sourceRecord.EntityHandle ?? string.Empty,
                            SourceLayer = sourceRecord.LayerName ?? string.Empty,
                            TargetLayer = targetRecord.LayerName ?? string.Empty,
                            TargetHandle = targetRecord.EntityHandle ?? string.Empty,
                            DirectionLabel = ResolveRelativeDirectionLabel(sourceRecord, targetRecord)
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Builds setback rows. For each building it finds the nearest control object in each
        /// direction and compares that distance with the limit for that side. Only records whose
        /// subject kind resolves to BUILD take part, so structures such as tanks or pools get no
        /// setback rows.
        /// </summary>
        private List<GeneralPlanFireChecklistItem> BuildDirectionalSetbackChecklistItems(
            IReadOnlyList<GeneralPlanMarkedEntityRecord> records,
            GeneralPlanDistanceReviewOptions options,
            IReadOnlyDictionary<string, GeneralPlanBuildingEntryRecord> entryLookup)
        {
            var rawRecords = (records ?? Array.Empty<GeneralPlanMarkedEntityRecord>())
                .Where(item => item != null && HasRecordExtents(item))
                .ToList();
            // Uses the stricter building filter, not IsDistanceReviewFireSource, so a record needs
            // a building formal type as well as a non-control layer.
            var buildings = rawRecords
                .Where(item => IsDistanceReviewBuildingSource(item, entryLookup))
                .ToList();
            var targets = rawRecords
                .Where(item => IsDistanceReviewRetreatTarget(item) || IsDistanceReviewRoadTarget(item))
                .ToList();
            var unitScale = ResolveDrawingUnitToMeterFactor(rawRecords);
            var items = new List<GeneralPlanFireChecklistItem>();
            // With no buildings or no targets there is nothing to measure, so an empty list is
            // returned before any direction search runs.
            if (buildings.Count == 0 || targets.Count == 0)
            {
                return items;
            }

            var sequence = 1;
            foreach (var building in buildings)
            {
                // The returned dictionary is read through the keys Right, Bottom, Left and Top
                // below. Its distances are already in meters, because unitScale is passed in.
                var directionalPairs = FindNearestByDirection(building, targets, unitScale);
                // The side keys map to the option limits in this order: Right to east, Bottom to
                // south, Left to west, Top to north. Because the calls run in this order, each
                // building's rows are numbered east, south, west, north. When options is null
                // every limit is 0, so no rows are added.
                AppendDirectionalSetbackChecklistItem(items, directionalPairs, building, "Right", options?.RetreatEastMeters ?? 0d, "东侧", ref sequence);
                AppendDirectionalSetbackChecklistItem(items, directionalPairs, building, "Bottom", options?.RetreatSouthMeters ?? 0d, "南侧", ref sequence);
                AppendDirectionalSetbackChecklistItem(items, directionalPairs, building, "Left", options?.RetreatWestMeters ?? 0d, "西侧", ref sequence);
                AppendDirectionalSetbackChecklistItem(items, directionalPairs, building, "Top", options?.RetreatNorthMeters ?? 0d, "北侧", ref sequence);
            }

            return items;
        }

        /// <summary>
        /// Adds at most one setback row for one side of one building. It advances the caller's
        /// sequence only when a row is actually added.
        /// </summary>
        private static void AppendDirectionalSetbackChecklistItem(
            ICollection<GeneralPlanFireChecklistItem> items,
            IReadOnlyDictionary<string, DirectionalPair> directionalPairs,
            GeneralPlanMarkedEntityRecord source,
            string direction,
            double requiredMeters,
            string directionLabel,
            ref int sequence)
        {
            // A limit of 0 or below turns the check for that side off. A side that has no
            // configured limit therefore yields no row, not a row that passes.
            if (items == null || directionalPairs == null || source == null || requiredMeters <= 0d)
            {
                return;
            }

            // No row is added when no target was found on that side.
            if (!directionalPairs.TryGetValue(direction, out var pair) || pair?.Target == null)
            {
                return;
            }

            // The target's layer kind, for example REDLINE or ROAD_EDGE, goes into RuleCode and
            // chooses the label used in the clause and rule text.
            var targetKind = ResolveDistanceReviewLayerKind(pair.Target.LayerName);
            var targetLabel = ResolveDistanceReviewTargetLabel(pair.Target, targetKind);
            // Unlike the fire rows, compliance here is tested on the rounded distance. For
            // example, 4.9996 rounds to 5.000 and passes a 5 m limit.
            var actualDistance = Math.Round(pair.DistanceMeters, 3);
            // RuleCode takes a form such as RETREAT-REDLINE-RIGHT. The limit is printed with
            // format 0.###, so 6 prints as 6 and 6.25 prints as 6.25.
            items.Add(new GeneralPlanFireChecklistItem
            {
                SequenceNumber = sequence++,
                ReviewType = "Retreat",
                RuleCode = "RETREAT-" + targetKind + "-" + direction.ToUpperInvariant(),
                StandardName = "控制对象间距",
                ClauseNumber = directionLabel,
                ClauseContent = "建筑" + directionLabel + "至" + targetLabel + "距离",
                RuleText = "建筑" + directionLabel + "至" + targetLabel + "最小控制距离 " + requiredMeters.ToString("0.###") + "m",
                ObjectAName = SafeValue(source.DisplayName, source.LayerName),
                ObjectBName = SafeValue(pair.Target.DisplayName, targetLabel),
                ActualDistance = actualDistance,
                RequiredDistance = requiredMeters,
                IsCompliant = actualDistance + 0.0001 >= requiredMeters,
                SourceHandle = source.EntityHandle ?? string.Empty,
                SourceLayer = source.LayerName ?? string.Empty,
                TargetHandle = pair.Target.EntityHandle ?? string.Empty,
                TargetLayer = pair.Target.LayerName ?? string.Empty,
                DirectionLabel = directionLabel
            });
        }

        /// <summary>
        /// Concatenates the fire rows and then the control rows, drops nulls and renumbers from 1.
        /// The item instances are changed in place, so the input lists also show the new numbers.
        /// </summary>
        private static List<GeneralPlanFireChecklistItem> MergeDistanceChecklistItems(
            IReadOnlyList<GeneralPlanFireChecklistItem> fireChecklist,
            IReadOnlyList<GeneralPlanFireChecklistItem> controlChecklist)
        {
            var sequence = 1;
            return (fireChecklist ?? Array.Empty<GeneralPlanFireChecklistItem>())
                .Concat(controlChecklist ?? Array.Empty<GeneralPlanFireChecklistItem>())
                .Where(item => item != null)
                .Select(item =>
                {
                    // Runs lazily inside Select. The numbers are assigned only when ToList
                    // enumerates, in concatenation order.
                    item.SequenceNumber = sequence++;
                    return item;
                })
                .ToList();
        }

        /// <summary>
        /// Turns each non-compliant checklist row into a warning issue with the category
        /// DistanceBelowLimit. Retreat rows are included and are also labeled with the review type
        /// Fire.
        /// </summary>
        private static List<GeneralPlanReviewIssueRecord> BuildLegacyFireIssues(
            IReadOnlyList<GeneralPlanFireChecklistItem> checklist,
            string drawingKey)
        {
            return (checklist ?? Array.Empty<GeneralPlanFireChecklistItem>())
                .Where(item => item != null && !item.IsCompliant)
                .Select(item => new GeneralPlanReviewIssueRecord
                {
                    DrawingKey = drawingKey ?? string.Empty,
                    ReviewType = "Fire",
                    RuleCode = item.RuleCode ?? string.Empty,
                    Severity = "Warning",
                    IssueCategory = "DistanceBelowLimit",
                    Description = item.RuleText ?? string.Empty,
                    SourceName = item.ObjectAName ?? string.Empty,
                    SourceLayer = item.SourceLayer ?? string.Empty,
                    SourceHandle = item.SourceHandle ?? string.Empty,
                    TargetName = item.ObjectBName ?? string.Empty,
                    TargetLayer = item.TargetLayer ?? string.Empty,
                    TargetHandle = item.TargetHandle ?? string.Empty,
                    MeasuredValue = item.ActualDistance,
                    RequiredValue = item.RequiredDistance,
                    Unit = "m",
                    RecordedAt = DateTime.Now
                })
                .ToList();
        }

        /// <summary>
        /// Keys the building entries of a drawing by normalized building name, ignoring case. When
        /// several entries normalize to the same name, the one with the latest UpdatedAt wins; on
        /// equal UpdatedAt the stable sort keeps the entry that was loaded first.
        /// </summary>
        private Dictionary<string, GeneralPlanBuildingEntryRecord> BuildDistanceReviewEntryLookup(string drawingKey)
        {
            return _buildingEntryStore.LoadByDrawing(drawingKey)
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.BuildingName))
                .GroupBy(item => NormalizeBuildingName(item.BuildingName), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.OrderByDescending(item => item.UpdatedAt).First(),
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the profile that the rule manager matches against. A record with no matching
        /// entry gets height 0, floor count 0 and empty fire fields, and its formal type is then
        /// inferred from layer and name.
        /// </summary>
        private SmartGeneralPlanDistanceRuleProfile BuildDistanceReviewRuleProfile(
            GeneralPlanMarkedEntityRecord record,
            IReadOnlyDictionary<string, GeneralPlanBuildingEntryRecord> entryLookup)
        {
            TryGetDistanceReviewEntry(record, entryLookup, out var entry);
            // Uses the larger of H1 and H2. For example, H1 = 18 and H2 = 26 give 26, which puts
            // the record in the high-rise class because it exceeds 24.
            var heightMeters = Math.Max(entry?.H2 ?? 0d, entry?.H1 ?? 0d);
            // The entry that has already been found is passed in so the formal type does not
            // repeat the lookup. SubjectKind below is still resolved through its own lookup.
            var formalObjectType = ResolveDistanceReviewFormalObjectType(record, entryLookup, entry);
            return new SmartGeneralPlanDistanceRuleProfile
            {
                DisplayName = SafeValue(record?.DisplayName, record?.LayerName),
                LayerName = record?.LayerName ?? string.Empty,
                SubjectKind = ResolveDistanceReviewSubjectKind(record, entryLookup),
                FormalObjectType = formalObjectType,
                FireCategory = entry?.FireCategory ?? string.Empty,
                FireResistanceLevel = entry?.FireResistanceLevel ?? string.Empty,
                HeightCategory = ResolveDistanceReviewFormalHeightCategory(record, entry, formalObjectType, heightMeters),
                HeightMeters = heightMeters,
                FloorCount = entry?.FloorCount ?? 0
            };
        }

        /// <summary>
        /// Accepts any measurable record that is not on a road or boundary layer, whatever its
        /// subject kind.
        /// </summary>
        private static bool IsDistanceReviewFireSource(
            GeneralPlanMarkedEntityRecord record,
            IReadOnlyDictionary<string, GeneralPlanBuildingEntryRecord> entryLookup)
        {
            return HasRecordExtents(record)
                   && !IsDistanceReviewRetreatTarget(record)
                   && !IsDistanceReviewRoadTarget(record);
        }

        /// <summary>
        /// A building source needs a non-control layer and also a formal type that maps to BUILD,
        /// from the entry if found and otherwise from layer and name.
        /// </summary>
        private static bool IsDistanceReviewBuildingSource(
            GeneralPlanMarkedEntityRecord record,
            IReadOnlyDictionary<string, GeneralPlanBuildingEntryRecord> entryLookup)
        {
            if (!HasRecordExtents(record) || IsDistanceReviewRetreatTarget(record) || IsDistanceReviewRoadTarget(record))
            {
                return false;
            }

            return string.Equals(ResolveDistanceReviewSubjectKind(record, entryLookup), "BUILD", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The mirror of IsDistanceReviewBuildingSource: accepts non-control records whose formal
        /// type maps to STRUCT.
        /// </summary>
        private static bool IsDistanceReviewStructureSource(
            GeneralPlanMarkedEntityRecord record,
            IReadOnlyDictionary<string, GeneralPlanBuildingEntryRecord> entryLookup)
        {
            if (!HasRecordExtents(record) || IsDistanceReviewRetreatTarget(record) || IsDistanceReviewRoadTarget(record))
            {
                return false;
            }

            return string.Equals(ResolveDistanceReviewSubjectKind(record, entryLookup), "STRUCT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Subject kind is derived from the formal object type. A null record gives OBJECT, which
        /// is neither BUILD nor STRUCT.
        /// </summary>
        private static string ResolveDistanceReviewSubjectKind(
            GeneralPlanMarkedEntityRecord record,
            IReadOnlyDictionary<string, GeneralPlanBuildingEntryRecord> entryLookup)
        {
            if (record == null)
            {
                return "OBJECT";
            }

            var formalType = ResolveDistanceReviewFormalObjectType(record, entryLookup, null);
            return ResolveDistanceReviewSubjectKindFromFormalType(formalType);
        }

        /// <summary>
        /// Matches a record to an entry only through its normalized display name; the layer name
        /// plays no part. It returns false for a null record, an empty lookup or a blank key.
        /// </summary>
        private static bool TryGetDistanceReviewEntry(
            GeneralPlanMarkedEntityRecord record,
            IReadOnlyDictionary<string, GeneralPlanBuildingEntryRecord> entryLookup,
            out GeneralPlanBuildingEntryRecord entry)
        {
            entry = null;
            if (record == null || entryLookup == null || entryLookup.Count == 0)
            {
                return false;
            }

            // Must be normalized with the same function that keyed the lookup, or the names would
            // never match.
            var key = NormalizeBuildingName(record.DisplayName ?? string.Empty);
            return !string.IsNullOrWhiteSpace(key)
                   && entryLookup.TryGetValue(key, out entry)
                   && entry != null;
        }

        /// <summary>
        /// Decides the subject kind from keywords in the entry's name and fire category, joined
        /// with a separator so that a keyword cannot span the two fields. A null entry counts as a
        /// building.
        /// </summary>
        private static string ResolveDistanceReviewSubjectKindFromEntry(GeneralPlanBuildingEntryRecord entry)
        {
            if (entry == null)
            {
                return "BUILD";
            }

            var structSignals = (entry.BuildingName ?? string.Empty) + "|" + (entry.FireCategory ?? string.Empty);
            var upper = structSignals.ToUpperInvariant();
            return ContainsAny(upper, new[] { "液体罐", "储罐", "罐区", "堆场", "水池", "烟囱", "管廊", "栈桥", "塔", "构筑" })
                ? "STRUCT"
                : "BUILD";
        }

        /// <summary>
        /// Maps the formal types for tanks, yards, pools, pipe racks, walls, roads and red lines to
        /// STRUCT. Every other type, including an empty one, maps to BUILD.
        /// </summary>
        private static string ResolveDistanceReviewSubjectKindFromFormalType(string formalType)
        {
            switch ((formalType ?? string.Empty).Trim())
            {
                case "液体罐":
                case "固体堆场":
                case "水池":
                case "管廊":
                case "围墙":
                case "道路":
                case "红线":
                    return "STRUCT";
                default:
                    return "BUILD";
            }
        }

        /// <summary>
        /// Prefers entry data and falls back to layer and name keywords. The type from the entry is
        /// never blank for a non-null entry, so the fallback runs only when no entry matches.
        /// </summary>
        private static string ResolveDistanceReviewFormalObjectType(
            GeneralPlanMarkedEntityRecord record,
            IReadOnlyDictionary<string, GeneralPlanBuildingEntryRecord> entryLookup,
            GeneralPlanBuildingEntryRecord existingEntry)
        {
            var entry = existingEntry;
            if (entry == null)
            {
                TryGetDistanceReviewEntry(record, entryLookup, out entry);
            }

            if (entry != null)
            {
                var entryResolvedType = ResolveDistanceReviewFormalObjectTypeFromEntry(entry);
                if (!string.IsNullOrWhiteSpace(entryResolvedType))
                {
                    return entryResolvedType;
                }
            }

            return ResolveDistanceReviewFormalObjectTypeFromLayerOrName(record?.LayerName, record?.DisplayName);
        }

        /// <summary>
        /// The keyword groups are checked in a fixed order and the first hit wins. A name that
        /// matches both a tank keyword and a warehouse keyword therefore resolves to the tank type.
        /// Reordering the groups changes the classification.
        /// </summary>
        private static string ResolveDistanceReviewFormalObjectTypeFromEntry(GeneralPlanBuildingEntryRecord entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }

            var text = entry.BuildingName ?? string.Empty;
            var category = entry.FireCategory ?? string.Empty;
            var combined = (text + "|" + category).ToUpperInvariant();
            if (ContainsAny(combined, new[] { "液体罐", "储罐", "罐区", "酒精罐", "煤气柜" }))
            {
                return "液体罐";
            }

            if (ContainsAny(combined, new[] { "堆场", "固体堆场" }))
            {
                return "固体堆场";
            }

            if (ContainsAny(combined, new[] { "水池", "事故池", "消防水池", "污水池" }))
            {
                return "水池";
            }

            if (ContainsAny(combined, new[] { "管廊", "栈桥", "管架" }))
            {
                return "管廊";
            }

            if (ContainsAny(combined, new[] { "仓库", "库棚" }))
            {
                return "仓库";
            }

            if (ContainsAny(combined, new[] { "厂房", "车间", "生产设施" }))
            {
                return "车间";
            }

            if (ContainsAny(combined, new[] { "研发楼", "办公楼", "住宅", "宿舍", "门卫", "民用建筑", "公共建筑" }))
            {
                return "民用建筑";
            }

            if (ContainsAny(combined, new[] { "配电", "变电", "控制室", "控制楼", "泵房", "泵棚", "公用工程" }))
            {
                return "公用工程";
            }

            // Used only when no keyword matched. The first two leading digits of the building name
            // choose the type, so a name starting 1005 gives code 10 and the workshop type.
            switch (ExtractLeadingBuildingCode(text))
            {
                case "10":
                    return "车间";
                case "20":
                    return "仓库";
                case "30":
                    return "公用工程";
                case "40":
                    return "民用建筑";
                default:
                    // Names without a usable code fall back to the structure-keyword test. A hit
                    // gives the utility type; anything else gives the civil-building type.
                    return string.Equals(ResolveDistanceReviewSubjectKindFromEntry(entry), "STRUCT", StringComparison.OrdinalIgnoreCase)
                        ? "公用工程"
                        : "民用建筑";
            }
        }

        /// <summary>
        /// Resolves a formal type for records without entry data. Road, red-line and wall layer
        /// kinds decide the type at once; otherwise the keywords are matched on the layer name and
        /// display name together.
        /// </summary>
        private static string ResolveDistanceReviewFormalObjectTypeFromLayerOrName(string layerName, string displayName)
        {
            var layerKind = ResolveDistanceReviewLayerKind(layerName);
            switch (layerKind)
            {
                case "ROAD_CENTER":
                case "ROAD_EDGE":
                case "ROAD":
                    return "道路";
                case "REDLINE":
                case "SITE_BOUNDARY":
                    return "红线";
                case "FENCE_WALL":
                    return "围墙";
            }

            // Latin keywords in these lists are written in uppercase to match the uppercased text.
            // Because the display name is included, a record on a building layer can still resolve
            // to a road or wall type through its name.
            var combined = ((layerName ?? string.Empty) + "|" + (displayName ?? string.Empty)).ToUpperInvariant();
            if (ContainsAny(combined, new[] { "道路中线", "道路中心线", "道路边线", "道路", "ROAD" }))
            {
                return "道路";
            }

            if (ContainsAny(combined, new[] { "用地红线", "红线", "BOUNDARY", "用地边界", "用地界线", "用地界限" }))
            {
                return "红线";
            }

            if (ContainsAny(combined, new[] { "围墙", "围栏", "实体墙", "WALL", "FENCE" }))
            {
                return "围墙";
            }

            if (ContainsAny(combined, new[] { "液体罐", "储罐", "罐区", "酒精罐", "煤气柜", "TANK" }))
            {
                return "液体罐";
            }

            if (ContainsAny(combined, new[] { "堆场", "固体堆场" }))
            {
                return "固体堆场";
            }

            if (ContainsAny(combined, new[] { "水池", "事故池", "消防水池", "污水池" }))
            {
                return "水池";
            }

            if (ContainsAny(combined, new[] { "管廊", "栈桥", "管架" }))
            {
                return "管廊";
            }

            if (ContainsAny(combined, new[] { "仓库", "库棚" }))
            {
                return "仓库";
            }

            if (ContainsAny(combined, new[] { "厂房", "车间", "生产设施" }))
            {
                return "车间";
            }

            if (ContainsAny(combined, new[] { "研发楼", "办公楼", "住宅", "宿舍", "门卫", "民用建筑", "公共建筑" }))
            {
                return "民用建筑";
            }

            if (ContainsAny(combined, new[] { "配电", "变电", "控制室", "控制楼", "泵房", "泵棚", "公用工程" }))
            {
                return "公用工程";
            }

            // The last fallback reads the layer kind. A STRUCT layer such as a tower gives the
            // utility type, and everything else gives the civil-building type.
            return string.Equals(layerKind, "STRUCT", StringComparison.OrdinalIgnoreCase)
                ? "公用工程"
                : "民用建筑";
        }

        /// <summary>
        /// A high-rise keyword or a height above 24 m wins first: exactly 24 m is not high-rise,
        /// 24.5 m is. Only civil buildings get a storey class after that; for every other type the
        /// result is empty.
        /// </summary>
        private static string ResolveDistanceReviewFormalHeightCategory(
            GeneralPlanMarkedEntityRecord record,
            GeneralPlanBuildingEntryRecord entry,
            string formalObjectType,
            double heightMeters)
        {
            var combined = ((record?.DisplayName ?? string.Empty) + "|" + (record?.LayerName ?? string.Empty)).ToUpperInvariant();
            if (ContainsAny(combined, new[] { "高层" }) || heightMeters > 24d)
            {
                return "高层";
            }

            if (string.Equals(formalObjectType, "民用建筑", StringComparison.OrdinalIgnoreCase))
            {
                // A floor count of 0 or 1 gives the single-storey class, and that includes records
                // without an entry, whose count is 0. Only counts above 1 reach the multi-storey
                // branch.
                if ((entry?.FloorCount ?? 0) <= 1 || ContainsAny(combined, new[] { "单层" }))
                {
                    return "单层";
                }

                if ((entry?.FloorCount ?? 0) > 1 || ContainsAny(combined, new[] { "多层" }))
                {
                    return "多层";
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first two of the digits that lead the trimmed text, or an empty string when
        /// fewer than two lead it. For example, " 205 store" gives 20 and "5#" gives an empty
        /// string.
        /// </summary>
        private static string ExtractLeadingBuildingCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var digits = new string(value.Trim().TakeWhile(char.IsDigit).ToArray());
            if (digits.Length < 2)
            {
                return string.Empty;
            }

            return digits.Substring(0, 2);
        }

        /// <summary>
        /// Classifies by layer name alone, and the order of the tests matters. The specific
        /// road-center and road-edge keywords are checked before the generic road keyword, and
        /// red-line keywords before boundary keywords. A layer that matches none of them is BUILD.
        /// </summary>
        private static string ResolveDistanceReviewLayerKind(string layerName)
        {
            var upper = (layerName ?? string.Empty).ToUpperInvariant();
            if (ContainsAny(upper, new[] { "道路中线", "道路中心线", "路中线", "ROAD_CENTER" }))
            {
                return "ROAD_CENTER";
            }

            if (ContainsAny(upper, new[] { "道路边线", "道路边界", "路边线", "ROAD_EDGE" }))
            {
                return "ROAD_EDGE";
            }

            if (ContainsAny(upper, new[] { "道路", "ROAD" }))
            {
                return "ROAD";
            }

            // Setback and retreat-line keywords also map to REDLINE here, so those layers count as
            // retreat targets.
            if (ContainsAny(upper, new[] { "用地红线", "红线", "征地红线", "规划红线", "退界线", "退让线", "用地线", "边界红线", "REDLINE" }))
            {
                return "REDLINE";
            }

            if (ContainsAny(upper, new[] { "厂界", "用地界限", "用地界线", "用地边界", "边界线", "基地边界", "场地边界", "BOUNDARY" }))
            {
                return "SITE_BOUNDARY";
            }

            if (ContainsAny(upper, new[] { "围墙", "围栏", "实体墙", "WALL", "FENCE" }))
            {
                return "FENCE_WALL";
            }

            // Structure layers stay sources, not targets. Their kind is used later by the
            // formal-type fallback.
            if (ContainsAny(upper, new[] { "储罐", "罐区", "液体罐", "堆场", "水池", "烟囱", "管廊", "栈桥", "塔", "TANK" }))
            {
                return "STRUCT";
            }

            return "BUILD";
        }

        /// <summary>
        /// Red-line, site-boundary and fence layers are retreat targets; a null record has an empty
        /// layer name and resolves to BUILD.
        /// </summary>
        private static bool IsDistanceReviewRetreatTarget(GeneralPlanMarkedEntityRecord record)
        {
            var upper = ResolveDistanceReviewLayerKind(record?.LayerName);
            return string.Equals(upper, "REDLINE", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(upper, "SITE_BOUNDARY", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(upper, "FENCE_WALL", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Road-center, road-edge and generic road layers are road targets.
        /// </summary>
        private static bool IsDistanceReviewRoadTarget(GeneralPlanMarkedEntityRecord record)
        {
            var upper = ResolveDistanceReviewLayerKind(record?.LayerName);
            return string.Equals(upper, "ROAD_EDGE", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(upper, "ROAD", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(upper, "ROAD_CENTER", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for the union of the retreat kinds and the road kinds, that is the six control
        /// kinds.
        /// </summary>
        private static bool IsDistanceReviewControlLayerKind(string kind)
        {
            return string.Equals(kind, "REDLINE", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(kind, "SITE_BOUNDARY", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(kind, "FENCE_WALL", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(kind, "ROAD_EDGE", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(kind, "ROAD", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(kind, "ROAD_CENTER", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the semantic label for a kind. When that label is blank or just repeats the kind
        /// code, it uses the layer name, and falls back to a generic label when the layer name
        /// gives nothing.
        /// </summary>
        private static string ResolveDistanceReviewLayerDisplayName(string layerName, string kind)
        {
            var semantic = ResolveSpatialKindLabel(kind);
            if (!string.IsNullOrWhiteSpace(semantic) &&
                !string.Equals(semantic, kind, StringComparison.OrdinalIgnoreCase))
            {
                return semantic;
            }

            return SafeValue(layerName, "控制对象");
        }
    }
}
