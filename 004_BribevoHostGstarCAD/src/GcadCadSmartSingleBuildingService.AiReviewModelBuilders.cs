/*
 * Turns CAD entities, user special definitions and local rule findings into the models used for AI
 * drawing review. BuildAiReviewEnclosedRooms builds the room topology through a fallback chain:
 * user special definitions with bounds first, then large closed polylines, then rooms inferred
 * from room-name texts and stair clusters, and finally one room covering all entities.
 * ApplyRoomAssignments writes each room's name, source, id and geometry state onto entities in
 * place through the rooms' contained handles. BuildAiReviewComponentModel reads those fields, so
 * it only sees room data once assignment has run. The remaining builders convert evacuation-layer
 * entities, fire-wall definitions and local findings into output lists, and list the gaps that
 * block automatic review.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartSingleBuildingService
    {
        /// <summary>
        /// Copies one entity into the output model. The space fields (space_name, room_id,
        /// semantic_space_confirmed) hold whatever ApplyRoomAssignments set. geometry_state becomes
        /// a new list, or an empty list when null, and the four Min/Max coordinates are grouped
        /// into an AiReviewBounds.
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
                bounds = new AiReviewBounds
                {
                    MinX = item.MinX,
                    MinY = item.MinY,
                    MaxX = item.MaxX,
                    MaxY = item.MaxY
                },
                width = item.Width,
                height = item.Height,
                length = item.Length,
                area = item.Area,
                text = item.Text
            };
        }

        private static List<AiReviewEvacuationPathModel> BuildAiReviewEvacuationPathModels(IReadOnlyList<AiReviewEntity> entities)
        {
            // Keeps only non-null entities on EvacuationLayerName (case-insensitive) with positive
            // Length. Each Length is divided by 1000 and rounded to three decimals, e.g. 12345.6
            // becomes 12.346.
            return (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => item != null
                    && string.Equals(item.Layer, EvacuationLayerName, StringComparison.OrdinalIgnoreCase)
                    && item.Length > 0)
                .Select(item => new AiReviewEvacuationPathModel
                {
                    handle = item.Handle,
                    layer = item.Layer,
                    entity_type = item.Type,
                    actual_distance_m = Math.Round(item.Length / 1000d, 3),
                    bounds = new AiReviewBounds
                    {
                        MinX = item.MinX,
                        MinY = item.MinY,
                        MaxX = item.MaxX,
                        MaxY = item.MaxY
                    }
                })
                .ToList();
        }

        private static List<AiReviewFireWallModel> BuildAiReviewFireWallModels(IReadOnlyList<AiReviewSpecialDefinition> specialDefinitions)
        {
            // Ids come from the position after filtering, so the kept fire-wall definitions are
            // numbered FW-1, FW-2… without gaps. A blank Name falls back to the definition type,
            // and a null Handles list becomes an empty list.
            return (specialDefinitions ?? Array.Empty<AiReviewSpecialDefinition>())
                .Where(item => item != null && string.Equals(item.DefinitionType, "防火墙", StringComparison.OrdinalIgnoreCase))
                .Select((item, index) => new AiReviewFireWallModel
                {
                    id = $"FW-{index + 1}",
                    name = string.IsNullOrWhiteSpace(item.Name) ? item.DefinitionType : item.Name,
                    handles = item.Handles?.ToList() ?? new List<string>(),
                    bounds = item.Bounds,
                    source = item.CaptureMode,
                    note = item.Note
                })
                .ToList();
        }

        private static List<AiReviewCheckItem> BuildAiReviewCheckItems(IReadOnlyList<AiReviewLocalRuleFinding> findings)
        {
            // The index counts only non-null findings, so check ids run CHK-001, CHK-002…
            // contiguously; past 999 the format simply widens, e.g. CHK-1000. actual and required
            // are pulled from measured_value by its labels, and the full string is also kept.
            return (findings ?? Array.Empty<AiReviewLocalRuleFinding>())
                .Where(item => item != null)
                .Select((item, index) => new AiReviewCheckItem
                {
                    check_id = $"CHK-{index + 1:000}",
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
        /// Returns the value after "label=" in the first matching segment, or an empty string for
        /// blank input or no match. Segments are split on the full-width '；' or the ASCII ';',
        /// trimmed, and matched case-insensitively. For example, "实测=1.2m；规范=1.4m" with label "规范"
        /// yields "1.4m".
        /// </summary>
        private static string ExtractMeasuredPart(string measuredValue, string label)
        {
            if (string.IsNullOrWhiteSpace(measuredValue) || string.IsNullOrWhiteSpace(label))
            {
                return string.Empty;
            }

            var prefix = label + "=";
            foreach (var part in measuredValue.Split(new[] { '；', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var item = part.Trim();
                if (item.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return item.Substring(prefix.Length).Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Runs three independent checks, each of which can add one fixed message, so the result
        /// holds zero to three entries.
        /// </summary>
        private static List<string> BuildAiReviewUnresolvedItems(
            SingleBuildingState state,
            IReadOnlyList<AiReviewEnclosedRoom> rooms,
            IReadOnlyList<AiReviewLocalRuleFinding> localRuleFindings)
        {
            var items = new List<string>();
            // Floor areas count as missing when the list is null, empty, or every value is zero or
            // negative. A single positive area is enough to skip this message.
            if (state?.ProjectInfo?.FloorAreas == null
                || state.ProjectInfo.FloorAreas.Count == 0
                || state.ProjectInfo.FloorAreas.All(area => area <= 0))
            {
                items.Add("未录入防火分区或楼层面积，无法自动复核防火分区面积。");
            }

            if ((rooms ?? Array.Empty<AiReviewEnclosedRoom>()).Count == 0)
            {
                items.Add("未识别到空间拓扑，无法完整判断构件所属空间。");
            }

            // This message is added when no finding has the evacuation-distance category,
            // including when findings are null or empty. Null entries are tolerated through item?.
            if (!(localRuleFindings ?? Array.Empty<AiReviewLocalRuleFinding>()).Any(item =>
                    string.Equals(item?.category, "疏散距离", StringComparison.OrdinalIgnoreCase)))
            {
                items.Add("未发现已标记的疏散路径，疏散距离需先用“疏散距离标记”生成实测路径。");
            }

            return items;
        }

        /// <summary>
        /// Mutates the entities in place and returns without changes when either list is null or
        /// there are no rooms.
        /// </summary>
        private static void ApplyRoomAssignments(IReadOnlyList<AiReviewEntity> entities, IReadOnlyList<AiReviewEnclosedRoom> rooms)
        {
            if (entities == null || rooms == null || rooms.Count == 0)
            {
                return;
            }

            // On duplicate handles the room with the smallest bounds wins, so a handle inside nested
            // or overlapping rooms is assigned to the innermost room; ties keep the earlier room.
            var roomMap = new Dictionary<string, AiReviewEnclosedRoom>(StringComparer.OrdinalIgnoreCase);
            foreach (var room in rooms)
            {
                // A room whose contained_handles is null contributes nothing to the map. Blank
                // handles are ignored.
                foreach (var handle in room.contained_handles ?? new List<string>())
                {
                    if (!string.IsNullOrWhiteSpace(handle)
                        && (!roomMap.TryGetValue(handle, out var existing) || GetRoomBoundsArea(room) < GetRoomBoundsArea(existing)))
                    {
                        roomMap[handle] = room;
                    }
                }
            }

            // Entities whose handle is in no room keep their existing space fields untouched.
            foreach (var entity in entities)
            {
                if (entity == null || string.IsNullOrWhiteSpace(entity.Handle))
                {
                    continue;
                }

                if (!roomMap.TryGetValue(entity.Handle, out var room))
                {
                    continue;
                }

                entity.space_name = room.space_name;
                entity.space_source = room.source;
                entity.room_id = room.room_id;
                entity.space_geometry_state = room.geometry_state?.ToList() ?? new List<string>();
                // The confirmation flag is only ever set to true here, for a stair-role entity in
                // a room whose name contains "楼梯". Other entities keep their previous value.
                if (string.Equals(entity.layer_role, "楼梯", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(room.space_name)
                    && room.space_name.IndexOf("楼梯", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    entity.semantic_space_confirmed = true;
                }
            }
        }

        /// <summary>
        /// Returns the bounding-box area, e.g. 3000 × 4000 gives 12,000,000. A room without bounds
        /// gets double.MaxValue, so it never replaces a mapped room and is replaced by any room
        /// that has bounds.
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
        /// Each stage runs only when every earlier stage produced no rooms. The only exception is
        /// the text and stair stage, whose two sources are combined.
        /// </summary>
        private static List<AiReviewEnclosedRoom> BuildAiReviewEnclosedRooms(
            IReadOnlyList<AiReviewEntity> entities,
            IReadOnlyList<AiReviewSpecialDefinition> specialDefinitions)
        {
            var rooms = new List<AiReviewEnclosedRoom>();
            foreach (var item in specialDefinitions ?? Array.Empty<AiReviewSpecialDefinition>())
            {
                // Definitions without bounds and fire-wall definitions are skipped. Fire walls are
                // emitted separately by BuildAiReviewFireWallModels.
                if (item == null || item.Bounds == null || string.Equals(item.DefinitionType, "防火墙", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The id uses the current room count, so skipped definitions leave no gaps in the
                // SD numbering.
                rooms.Add(BuildRoomFromBounds(
                    $"SD-{rooms.Count + 1}",
                    string.IsNullOrWhiteSpace(item.Name) ? item.DefinitionType : item.Name,
                    "用户特殊定义",
                    item.Bounds,
                    item.GeometryState,
                    entities,
                    item.Handles,
                    item.Note));
            }

            if (rooms.Count == 0)
            {
                // A closed entity becomes a room candidate only with area of at least 1,000,000
                // and width and height of at least 1000 drawing units. Door, window and column
                // roles are excluded. The 80 largest candidates by area are kept.
                foreach (var item in (entities ?? Array.Empty<AiReviewEntity>())
                    .Where(item => item != null
                        && item.IsClosed
                        && item.Area >= 1000000d
                        && item.Width >= 1000
                        && item.Height >= 1000
                        && !string.Equals(item.layer_role, "门", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(item.layer_role, "窗", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(item.layer_role, "柱子", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(item => item.Area)
                    .Take(80))
                {
                    var bounds = new AiReviewBounds
                    {
                        MinX = item.MinX,
                        MinY = item.MinY,
                        MaxX = item.MaxX,
                        MaxY = item.MaxY
                    };
                    // The room name comes from texts inside the polyline bounds, with a fixed
                    // default name when none resolves.
                    var text = ResolveRoomNameFromTexts(bounds, entities);
                    rooms.Add(BuildRoomFromBounds(
                        $"PL-{rooms.Count + 1}",
                        string.IsNullOrWhiteSpace(text) ? "本地闭合空间" : text,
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
                // Text rooms are added first. Stair numbering starts from their count, so with
                // three TX rooms the first stair room is ST-4.
                rooms.AddRange(BuildTextLabeledRooms(entities));
                rooms.AddRange(BuildStairInferredRooms(entities, rooms.Count));
            }

            if (rooms.Count == 0)
            {
                // As a last resort, one room spans the union of all entity bounds. If that union
                // is null, the method returns an empty list.
                var unionBounds = BuildUnionBounds(entities);
                if (unionBounds != null)
                {
                    rooms.Add(BuildRoomFromBounds(
                        "GS-1",
                        "整层平面审图范围",
                        "全图范围兜底",
                        unionBounds,
                        new[] { "范围兜底" },
                        entities,
                        Array.Empty<string>(),
                        "未识别到闭合房间线或用户空间定义，后台生成全图范围兜底拓扑；仅用于避免拓扑为空，具体房间和疏散关系仍需结合文字、门、墙、楼梯数据复核。"));
                }
            }

            return rooms;
        }

        private static List<AiReviewEnclosedRoom> BuildTextLabeledRooms(IReadOnlyList<AiReviewEntity> entities)
        {
            var rooms = new List<AiReviewEnclosedRoom>();
            // NormalizeRoomText overwrites Text on the shared entity objects. OrderBy consumes the
            // whole sequence, so every entity with non-blank text is normalized before Take(40)
            // keeps the 40 lowest-then-leftmost name candidates.
            var texts = (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Text))
                .Select(item =>
                {
                    item.Text = NormalizeRoomText(item.Text);
                    return item;
                })
                .Where(item => IsLikelyRoomName(item.Text))
                .OrderBy(item => item.MinY)
                .ThenBy(item => item.MinX)
                .Take(40)
                .ToList();
            foreach (var text in texts)
            {
                var cx = (text.MinX + text.MaxX) / 2;
                var cy = (text.MinY + text.MaxY) / 2;
                // The radius is at least 5000 and grows with text height, e.g. TextHeight 350
                // gives 7000 and TextHeight 200 gives 5000.
                var radius = Math.Max(5000d, Math.Max(text.TextHeight * 20d, 3000d));
                // When BuildNearbyBounds returns null, the room falls back to a square of side 2 ×
                // radius centred on the text, with coordinates rounded to three decimals.
                var bounds = BuildNearbyBounds(entities, cx, cy, radius)
                    ?? new AiReviewBounds
                    {
                        MinX = Math.Round(cx - radius, 3),
                        MinY = Math.Round(cy - radius, 3),
                        MaxX = Math.Round(cx + radius, 3),
                        MaxY = Math.Round(cy + radius, 3)
                    };
                rooms.Add(BuildRoomFromBounds(
                    $"TX-{rooms.Count + 1}",
                    text.Text,
                    "房间文字语义推断",
                    bounds,
                    new[] { "文字语义空间" },
                    entities,
                    new[] { text.Handle },
                    "后台根据房间文字及其附近墙、门、楼梯图元生成的语义空间；范围仅用于空间归属辅助，禁止AI据此自行测量尺寸。"));
            }

            return rooms;
        }

        private static List<AiReviewEnclosedRoom> BuildStairInferredRooms(IReadOnlyList<AiReviewEntity> entities, int startIndex)
        {
            var rooms = new List<AiReviewEnclosedRoom>();
            var stairs = (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => item != null && string.Equals(item.layer_role, "楼梯", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // visited is passed into CollectStairCluster and checked for each seed, so a stair
            // already marked there does not start another cluster.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var seed in stairs)
            {
                if (seed == null || string.IsNullOrWhiteSpace(seed.Handle) || visited.Contains(seed.Handle))
                {
                    continue;
                }

                var cluster = CollectStairCluster(seed, stairs, visited);
                if (cluster.Count == 0)
                {
                    continue;
                }

                // The union of a cluster's bounds is widened by 1500 on each side. A cluster whose
                // union is null yields no room.
                var bounds = ExpandBounds(BuildUnionBounds(cluster), 1500d);
                if (bounds == null)
                {
                    continue;
                }

                // Ids are offset by startIndex so that stair rooms continue the numbering of rooms
                // already built by the caller.
                rooms.Add(BuildRoomFromBounds(
                    $"ST-{startIndex + rooms.Count + 1}",
                    "楼梯间",
                    "楼梯图元语义推断",
                    bounds,
                    new[] { "楼梯围合推断" },
                    entities,
                    cluster.Select(item => item.Handle),
                    "后台根据楼梯图元聚类，并结合附近墙体和门图元推断为楼梯间；仅用于空间归属辅助，楼梯净宽和平台进深仍只采信 measured_metrics。"));
            }

            return rooms;
        }
    }
}
