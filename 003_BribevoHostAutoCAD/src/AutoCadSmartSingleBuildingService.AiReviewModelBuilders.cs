/*
 * Turns extracted CAD entities, user special definitions and local rule findings into the flat
 * model lists used for an AI review, and builds the room topology those models point to.
 * BuildAiReviewEnclosedRooms derives rooms through a chain of fallbacks, each tried only when the
 * earlier ones yielded no room. ApplyRoomAssignments then writes room fields onto the entities
 * themselves, so component models carry space_name and room_id only when it ran on the same
 * entities before they were built. Null input lists are treated as empty, and null elements are
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartSingleBuildingService
    {
        /// <summary>
        /// Copies each non-null room into a space model; every handle list is copied with ToList,
        /// and a null list becomes an empty one rather than null.
        /// </summary>
        private static List<AiReviewSpaceModel> BuildAiReviewSpaceModels(IReadOnlyList<AiReviewEnclosedRoom> rooms)
        {
            return (rooms ?? Array.Empty<AiReviewEnclosedRoom>())
                .Where(item => item != null)
                .Select(item => new AiReviewSpaceModel
                {
                    room_id = item.room_id,
                    space_name = item.space_name,
                    source = item.source,
                    geometry_state = item.geometry_state?.ToList() ?? new List<string>(),
                    bounds = item.bounds,
                    contained_handles = item.contained_handles?.ToList() ?? new List<string>(),
                    door_handles = item.door_handles?.ToList() ?? new List<string>(),
                    stair_handles = item.stair_handles?.ToList() ?? new List<string>(),
                    wall_handles = item.wall_handles?.ToList() ?? new List<string>(),
                    text_handles = item.text_handles?.ToList() ?? new List<string>(),
                    topology_state = item.topology_state,
                    note = item.note
                })
                .ToList();
        }

        /// <summary>
        /// Keeps at most the first 2000 non-null entities, in input order, so any entity beyond
        /// that is left out of the component list.
        /// </summary>
        private static List<AiReviewComponentModel> BuildAiReviewComponentModels(IReadOnlyList<AiReviewEntity> entities)
        {
            return (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => item != null)
                .Take(2000)
                .Select(BuildAiReviewComponentModel)
                .ToList();
        }

        /// <summary>
        /// Unlike the general builder, this one has no 2000 cap; the role match ignores case, and a
        /// null role matches only entities whose layer_role is also null.
        /// </summary>
        private static List<AiReviewComponentModel> BuildAiReviewComponentModelsByRole(IReadOnlyList<AiReviewEntity> entities, string role)
        {
            return (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => item != null && string.Equals(item.layer_role, role, StringComparison.OrdinalIgnoreCase))
                .Select(BuildAiReviewComponentModel)
                .ToList();
        }

        /// <summary>
        /// The bounds object is built fresh from the entity's MinX, MinY, MaxX and MaxY; space_name
        /// and room_id are filled only when ApplyRoomAssignments has run first.
        /// </summary>
        private static AiReviewComponentModel BuildAiReviewComponentModel(AiReviewEntity item)
        {
            return new AiReviewComponentModel
            {
                handle = item.Handle,
                role = item.layer_role,
                layer = item.Layer,
                entity_type = item.Type,
                space_name = item.space_name,
                room_id = item.room_id,
                semantic_space_confirmed = item.semantic_space_confirmed,
                dimension_judgement_allowed = item.dimension_judgement_allowed,
                geometry_state = item.geometry_state?.ToList() ?? new List<string>(),
                measured_metrics = item.measured_metrics,
                bounds = new AiReviewBounds { MinX = item.MinX, MinY = item.MinY, MaxX = item.MaxX, MaxY = item.MaxY },
                width = item.Width,
                height = item.Height,
                length = item.Length,
                area = item.Area,
                text = item.Text
            };
        }

        private static List<AiReviewEvacuationPathModel> BuildAiReviewEvacuationPathModels(IReadOnlyList<AiReviewEntity> entities)
        {
            // Only entities on EvacuationLayerName (any case) with a positive Length become paths.
            // The distance is Length divided by 1000 and rounded to three places, so a length of
            // 12345.6 gives 12.346.
            return (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => item != null && string.Equals(item.Layer, EvacuationLayerName, StringComparison.OrdinalIgnoreCase) && item.Length > 0)
                .Select(item => new AiReviewEvacuationPathModel
                {
                    handle = item.Handle,
                    layer = item.Layer,
                    entity_type = item.Type,
                    actual_distance_m = Math.Round(item.Length / 1000.0, 3),
                    bounds = new AiReviewBounds { MinX = item.MinX, MinY = item.MinY, MaxX = item.MaxX, MaxY = item.MaxY }
                })
                .ToList();
        }

        private static List<AiReviewFireWallModel> BuildAiReviewFireWallModels(IReadOnlyList<AiReviewSpecialDefinition> specialDefinitions)
        {
            // Fire walls are the special definitions whose DefinitionType is "防火墙". Numbering
            // counts only matches, so the third match is FW-3 even when other definitions come
            // before it.
            return (specialDefinitions ?? Array.Empty<AiReviewSpecialDefinition>())
                .Where(item => item != null && string.Equals(item.DefinitionType, "防火墙", StringComparison.OrdinalIgnoreCase))
                .Select((item, index) => new AiReviewFireWallModel
                {
                    id = "FW-" + (index + 1).ToString(CultureInfo.InvariantCulture),
                    name = string.IsNullOrWhiteSpace(item.Name) ? item.DefinitionType : item.Name,
                    handles = item.Handles?.ToList() ?? new List<string>(),
                    bounds = item.Bounds,
                    source = item.CaptureMode,
                    note = item.Note
                })
                .ToList();
        }

        /// <summary>
        /// Check IDs are numbered after nulls are dropped and padded to three digits: index 0 gives
        /// CHK-001, index 41 gives CHK-042, and index 1234 gives CHK-1235.
        /// </summary>
        private static List<AiReviewCheckItem> BuildAiReviewCheckItems(IReadOnlyList<AiReviewLocalRuleFinding> findings)
        {
            return (findings ?? Array.Empty<AiReviewLocalRuleFinding>())
                .Where(item => item != null)
                .Select((item, index) => new AiReviewCheckItem
                {
                    check_id = "CHK-" + (index + 1).ToString("000", CultureInfo.InvariantCulture),
                    category = item.category,
                    status = item.status,
                    component_type = item.component_type,
                    space_name = item.space_name,
                    handles = ParseCadHandles(item.handle),
                    actual = ExtractMeasuredPart(item.measured_value, "实测"),
                    required = ExtractMeasuredPart(item.measured_value, "规范"),
                    measured_value = item.measured_value,
                    standard_code = item.standard_code,
                    standard_content = item.standard_content,
                    message = item.problem,
                    objective_fact = item.objective_fact,
                    suggest = item.suggest,
                    source = item.source
                })
                .ToList();
        }

        /// <summary>
        /// Returns the text after "label=" in the first segment that starts with it. For example,
        /// "实测=1.2m；规范=1.4m" with label "规范" gives "1.4m". If either argument is blank or no
        /// segment matches, it returns an empty string.
        /// </summary>
        private static string ExtractMeasuredPart(string measuredValue, string label)
        {
            if (string.IsNullOrWhiteSpace(measuredValue) || string.IsNullOrWhiteSpace(label))
            {
                return string.Empty;
            }

            var prefix = label + "=";
            // Both the full-width and the ASCII semicolon separate segments, so mixed input still
            // splits.
            foreach (var part in measuredValue.Split(new[] { '；', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = part.Trim();
                // The prefix test ignores case and runs on the trimmed segment, so spaces before
                // the label do not stop a match.
                if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed.Substring(prefix.Length).Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Collects human-readable notes for the three inputs the review cannot check
        /// automatically. The list is empty when all three are present.
        /// </summary>
        private static List<string> BuildAiReviewUnresolvedItems(
            SingleBuildingState state,
            IReadOnlyList<AiReviewEnclosedRoom> rooms,
            IReadOnlyList<AiReviewLocalRuleFinding> localRuleFindings)
        {
            var result = new List<string>();
            // A missing project, missing floor areas, an empty list, or a list in which every
            // value is zero or negative all count as no floor area.
            if (state?.ProjectInfo?.FloorAreas == null || state.ProjectInfo.FloorAreas.Count == 0 || state.ProjectInfo.FloorAreas.All(area => area <= 0.0))
            {
                result.Add("未录入防火分区或楼层面积，无法自动复核防火分区面积。");
            }

            if ((rooms ?? Array.Empty<AiReviewEnclosedRoom>()).Count == 0)
            {
                result.Add("未识别到空间拓扑，无法完整判断构件所属空间。");
            }

            // This is the only test for evacuation paths: it looks for any finding in the "疏散距离"
            // category. Null findings are tolerated through the ?. operator.
            if (!(localRuleFindings ?? Array.Empty<AiReviewLocalRuleFinding>()).Any(item => string.Equals(item?.category, "疏散距离", StringComparison.OrdinalIgnoreCase)))
            {
                result.Add("未发现已标记的疏散路径，疏散距离需先用“疏散距离标记”生成实测路径。");
            }

            return result;
        }

        /// <summary>
        /// Mutates the given entities in place. It does nothing when there are no rooms, so earlier
        /// room fields on the entities stay as they were.
        /// </summary>
        private static void ApplyRoomAssignments(IReadOnlyList<AiReviewEntity> entities, IReadOnlyList<AiReviewEnclosedRoom> rooms)
        {
            if (entities == null || rooms == null || rooms.Count == 0)
            {
                return;
            }

            // On duplicate handles the room with the smallest bounds wins, so a handle inside nested
            // or overlapping rooms is assigned to the innermost room; ties keep the earlier room.
            var lookup = new Dictionary<string, AiReviewEnclosedRoom>(StringComparer.OrdinalIgnoreCase);
            foreach (var room in rooms)
            {
                // A room with a null contained_handles list adds nothing to the lookup.
                foreach (var handle in room.contained_handles ?? new List<string>())
                {
                    // GetRoomBoundsArea gives MaxValue for a room without bounds, so any room that
                    // has bounds replaces it.
                    if (!string.IsNullOrWhiteSpace(handle)
                        && (!lookup.TryGetValue(handle, out var existing) || GetRoomBoundsArea(room) < GetRoomBoundsArea(existing)))
                    {
                        lookup[handle] = room;
                    }
                }
            }

            foreach (var entity in entities)
            {
                if (entity == null || string.IsNullOrWhiteSpace(entity.Handle))
                {
                    continue;
                }

                // The lookup ignores case, so an entity handle of "1A2" matches a room that lists
                // "1a2".
                if (lookup.TryGetValue(entity.Handle, out var room))
                {
                    entity.space_name = room.space_name;
                    entity.space_source = room.source;
                    entity.room_id = room.room_id;
                    // The room's geometry_state is copied into a new list, so the entity does not
                    // share the room's list instance.
                    entity.space_geometry_state = room.geometry_state?.ToList() ?? new List<string>();
                    // semantic_space_confirmed is only ever set to true here, and only for
                    // entities with role "楼梯" inside a room whose name contains "楼梯". It is never
                    // cleared.
                    if (string.Equals(entity.layer_role, "楼梯", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(room.space_name)
                        && room.space_name.IndexOf("楼梯", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        entity.semantic_space_confirmed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns width times height of the bounds, so bounds of 4000 by 3000 give 12,000,000;
        /// rooms with null bounds sort last through MaxValue.
        /// </summary>
        private static double GetRoomBoundsArea(AiReviewEnclosedRoom room)
        {
            if (room?.bounds == null)
            {
                return double.MaxValue;
            }

            return (room.bounds.MaxX - room.bounds.MinX) * (room.bounds.MaxY - room.bounds.MinY);
        }

        /// <summary>
        /// Builds the rooms from the first source that yields any: user special definitions, then
        /// large closed entities, then text labels together with stair clusters, and finally one
        /// room covering everything.
        /// </summary>
        private static List<AiReviewEnclosedRoom> BuildAiReviewEnclosedRooms(
            IReadOnlyList<AiReviewEntity> entities,
            IReadOnlyList<AiReviewSpecialDefinition> specialDefinitions)
        {
            var rooms = new List<AiReviewEnclosedRoom>();
            foreach (var special in specialDefinitions ?? Array.Empty<AiReviewSpecialDefinition>())
            {
                // Fire-wall definitions are left out here because BuildAiReviewFireWallModels
                // reports them separately, and a definition without bounds cannot form a room.
                if (special == null || special.Bounds == null || string.Equals(special.DefinitionType, "防火墙", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // IDs follow the count of rooms already added, so skipped definitions leave no
                // gaps: SD-1, SD-2 and so on.
                rooms.Add(BuildRoomFromBounds(
                    "SD-" + (rooms.Count + 1).ToString(CultureInfo.InvariantCulture),
                    string.IsNullOrWhiteSpace(special.Name) ? special.DefinitionType : special.Name,
                    "用户特殊定义",
                    special.Bounds,
                    special.GeometryState,
                    entities,
                    special.Handles,
                    special.Note));
            }

            if (rooms.Count == 0)
            {
                // Candidates must be closed, have Area of at least 1,000,000, and have both Width
                // and Height of at least 1000. Door, window and column roles are excluded. The 80
                // largest by area are kept, in descending order.
                foreach (var item in (entities ?? Array.Empty<AiReviewEntity>())
                    .Where(item => item != null && item.IsClosed && item.Area >= 1000000 && item.Width >= 1000 && item.Height >= 1000
                        && !string.Equals(item.layer_role, "门", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(item.layer_role, "窗", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(item.layer_role, "柱子", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(item => item.Area)
                    .Take(80))
                {
                    var bounds = new AiReviewBounds { MinX = item.MinX, MinY = item.MinY, MaxX = item.MaxX, MaxY = item.MaxY };
                    // If no room name is resolved from nearby text, the fixed name "本地闭合空间" is
                    // used.
                    var roomName = ResolveRoomNameFromTexts(bounds, entities);
                    rooms.Add(BuildRoomFromBounds(
                        "PL-" + (rooms.Count + 1).ToString(CultureInfo.InvariantCulture),
                        string.IsNullOrWhiteSpace(roomName) ? "本地闭合空间" : roomName,
                        "本地闭合多段线初判",
                        bounds,
                        item.geometry_state,
                        entities,
                        new[] { item.Handle },
                        "本地插件根据闭合多段线和图元包围关系生成的空间拓扑；AI只能使用此字段确认空间归属和连通关系，禁止依据坐标自行测量尺寸。"));
                }
            }

            if (rooms.Count == 0)
            {
                // Text rooms are added first so the stair rooms below can continue the numbering
                // from them.
                rooms.AddRange(BuildTextLabeledRooms(entities));
                // rooms.Count here equals the number of text rooms, so after three TX rooms the
                // first stair room is ST-4.
                rooms.AddRange(BuildStairInferredRooms(entities, rooms.Count));
            }

            if (rooms.Count == 0)
            {
                // The last fallback is a single GS-1 room. It is added only when BuildUnionBounds
                // returns non-null bounds, so the method can still return an empty list.
                var bounds = BuildUnionBounds(entities);
                if (bounds != null)
                {
                    rooms.Add(BuildRoomFromBounds("GS-1", "整层平面审图范围", "全图范围兜底", bounds, new[] { "范围兜底" }, entities, Array.Empty<string>(), "未识别到闭合房间线或用户空间定义，后台生成全图范围兜底拓扑；仅用于避免拓扑为空，具体房间和疏散关系仍需结合文字、门、墙、楼梯数据复核。"));
                }
            }

            return rooms;
        }

        /// <summary>
        /// Builds one room per likely room-name text, taking at most 40 of them ordered by MinY and
        /// then MinX.
        /// </summary>
        private static List<AiReviewEnclosedRoom> BuildTextLabeledRooms(IReadOnlyList<AiReviewEntity> entities)
        {
            var result = new List<AiReviewEnclosedRoom>();
            var textEntities = (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Text))
                .Select(item =>
                {
                    // This overwrites the entity's own Text with the normalized form, so every
                    // later reader of that entity sees the normalized text, not the original.
                    item.Text = NormalizeRoomText(item.Text);
                    return item;
                })
                .Where(item => IsLikelyRoomName(item.Text))
                .OrderBy(item => item.MinY)
                .ThenBy(item => item.MinX)
                .Take(40)
                .ToList();

            foreach (var text in textEntities)
            {
                var centerX = (text.MinX + text.MaxX) / 2.0;
                var centerY = (text.MinY + text.MaxY) / 2.0;
                // The inner maximum never falls below 3000, so the radius is at least 5000. A
                // TextHeight of 300 gives max(5000, 6000) = 6000.
                var radius = Math.Max(5000, Math.Max(text.TextHeight * 20, 3000));
                // When BuildNearbyBounds returns null, a square of twice the radius centred on the
                // text is used, with each edge rounded to three places.
                var bounds = BuildNearbyBounds(entities, centerX, centerY, radius)
                    ?? new AiReviewBounds
                    {
                        MinX = Math.Round(centerX - radius, 3),
                        MinY = Math.Round(centerY - radius, 3),
                        MaxX = Math.Round(centerX + radius, 3),
                        MaxY = Math.Round(centerY + radius, 3)
                    };
                result.Add(BuildRoomFromBounds(
                    "TX-" + (result.Count + 1).ToString(CultureInfo.InvariantCulture),
                    text.Text,
                    "房间文字语义推断",
                    bounds,
                    new[] { "文字语义空间" },
                    entities,
                    new[] { text.Handle },
                    "后台根据房间文字及其附近墙、门、楼梯图元生成的语义空间；范围仅用于空间归属辅助，禁止AI据此自行测量尺寸。"));
            }

            return result;
        }

        /// <summary>
        /// startIndex offsets the ST numbering so the IDs continue after rooms that were already
        /// built.
        /// </summary>
        private static List<AiReviewEnclosedRoom> BuildStairInferredRooms(IReadOnlyList<AiReviewEntity> entities, int startIndex)
        {
            var result = new List<AiReviewEnclosedRoom>();
            var stairs = (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => item != null && string.Equals(item.layer_role, "楼梯", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The consumed set is shared with CollectStairCluster across all seeds. A stair whose
            // handle is already in it is not used to start a new cluster, which keeps one stair
            // from seeding two rooms.
            var consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var seed in stairs)
            {
                if (seed == null || string.IsNullOrWhiteSpace(seed.Handle) || consumed.Contains(seed.Handle))
                {
                    continue;
                }

                var cluster = CollectStairCluster(seed, stairs, consumed);
                // Empty clusters are skipped, and so are clusters whose union bounds come back
                // null, so neither produces a room.
                if (cluster.Count == 0)
                {
                    continue;
                }

                // The cluster's union bounds are widened by 1500 through ExpandBounds before the
                // room is built.
                var bounds = ExpandBounds(BuildUnionBounds(cluster), 1500);
                if (bounds == null)
                {
                    continue;
                }

                // Every room from this method is named "楼梯间". Its handle list holds the handles of
                // all stairs in the cluster.
                result.Add(BuildRoomFromBounds(
                    "ST-" + (startIndex + result.Count + 1).ToString(CultureInfo.InvariantCulture),
                    "楼梯间",
                    "楼梯图元语义推断",
                    bounds,
                    new[] { "楼梯围合推断" },
                    entities,
                    cluster.Select(item => item.Handle),
                    "后台根据楼梯图元聚类，并结合附近墙体和门图元推断为楼梯间；仅用于空间归属辅助，楼梯净宽和平台进深仍只采信 measured_metrics。"));
            }

            return result;
        }
    }
}
