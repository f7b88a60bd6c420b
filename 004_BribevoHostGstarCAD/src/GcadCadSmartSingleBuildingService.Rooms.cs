// The room, stair and layer-role helpers of the AI review; AutoCAD builds this file too, under
// its define.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
#if AUTOCAD
using gdb = Autodesk.AutoCAD.DatabaseServices;
using gas = Autodesk.AutoCAD.ApplicationServices;
using gsm = Autodesk.AutoCAD.EditorInput;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartSingleBuildingService
#else
using gdb = GrxCAD.DatabaseServices;
using gas = GrxCAD.ApplicationServices;
using gsm = GrxCAD.EditorInput;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartSingleBuildingService
#endif
    {
        private static List<AiReviewEntity> CollectStairCluster(
            AiReviewEntity seed,
            IReadOnlyList<AiReviewEntity> stairs,
            HashSet<string> visited)
        {
            var cluster = new List<AiReviewEntity>();
            var queue = new Queue<AiReviewEntity>();
            queue.Enqueue(seed);
            // The seed is marked visited here, and each candidate is marked when it is queued
            // rather than when it is dequeued, so no entity can be enqueued twice.
            visited.Add(seed.Handle);
            // The cluster is capped at 300 entities. Entities queued but not dequeued when the cap
            // hits stay in the visited set, so they join no later cluster either.
            while (queue.Count > 0 && cluster.Count < 300)
            {
                var current = queue.Dequeue();
                cluster.Add(current);
                // Stair pieces within 1200 drawing units of the current piece's box join the
                // cluster; growth is transitive, so a chain of close pieces becomes one stair
                // room.
                var currentBounds = ExpandBounds(EntityBounds(current), 1200d);
                foreach (var candidate in stairs)
                {
                    if (candidate == null
                        || string.IsNullOrWhiteSpace(candidate.Handle)
                        || visited.Contains(candidate.Handle))
                    {
                        continue;
                    }

                    if (BoundsIntersect(currentBounds, EntityBounds(candidate)))
                    {
                        visited.Add(candidate.Handle);
                        queue.Enqueue(candidate);
                    }
                }
            }

            return cluster;
        }

        private static AiReviewBounds BuildNearbyBounds(
            IReadOnlyList<AiReviewEntity> entities,
            double centerX,
            double centerY,
            double radius)
        {
            // Entities are selected by their centre point lying in a square window, not by
            // overlap, so a long wall crossing the window but centred outside it is left out.
            var nearby = (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => item != null
                    && (item.Width > 0 || item.Height > 0)
                    && Math.Abs(((item.MinX + item.MaxX) / 2) - centerX) <= radius
                    && Math.Abs(((item.MinY + item.MaxY) / 2) - centerY) <= radius)
                .ToList();
            return ExpandBounds(BuildUnionBounds(nearby), 500d);
        }

        private static AiReviewBounds BuildUnionBounds(IEnumerable<AiReviewEntity> entities)
        {
            var hasValue = false;
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            foreach (var item in entities ?? Array.Empty<AiReviewEntity>())
            {
                // Entities with no width and no height, such as points, are skipped, so a set
                // containing only those yields null rather than a degenerate box.
                if (item == null || (item.Width <= 0 && item.Height <= 0))
                {
                    continue;
                }

                hasValue = true;
                minX = Math.Min(minX, item.MinX);
                minY = Math.Min(minY, item.MinY);
                maxX = Math.Max(maxX, item.MaxX);
                maxY = Math.Max(maxY, item.MaxY);
            }

            // Null signals that nothing had extent; callers treat it as "no bounds" and skip or
            // fall back.
            if (!hasValue)
            {
                return null;
            }

            return new AiReviewBounds
            {
                MinX = Math.Round(minX, 3),
                MinY = Math.Round(minY, 3),
                MaxX = Math.Round(maxX, 3),
                MaxY = Math.Round(maxY, 3)
            };
        }

        private static AiReviewBounds EntityBounds(AiReviewEntity entity)
        {
            if (entity == null)
            {
                return null;
            }

            return new AiReviewBounds
            {
                MinX = entity.MinX,
                MinY = entity.MinY,
                MaxX = entity.MaxX,
                MaxY = entity.MaxY
            };
        }

        private static AiReviewBounds ExpandBounds(AiReviewBounds bounds, double distance)
        {
            if (bounds == null)
            {
                return null;
            }

            return new AiReviewBounds
            {
                MinX = Math.Round(bounds.MinX - distance, 3),
                MinY = Math.Round(bounds.MinY - distance, 3),
                MaxX = Math.Round(bounds.MaxX + distance, 3),
                MaxY = Math.Round(bounds.MaxY + distance, 3)
            };
        }

        private static bool BoundsIntersect(AiReviewBounds first, AiReviewBounds second)
        {
            if (first == null || second == null)
            {
                return false;
            }

            // Edges that touch count as intersecting, since the comparisons are inclusive.
            return first.MaxX >= second.MinX
                && first.MinX <= second.MaxX
                && first.MaxY >= second.MinY
                && first.MinY <= second.MaxY;
        }

        private static AiReviewEnclosedRoom BuildRoomFromBounds(
            string id,
            string name,
            string source,
            AiReviewBounds bounds,
            IEnumerable<string> geometryState,
            IReadOnlyList<AiReviewEntity> entities,
            IEnumerable<string> seedHandles,
            string note)
        {
            // Containment uses the entity's bbox centre, but doors use bbox overlap, so a door
            // drawn across the room edge still counts as a connecting opening.
            var contained = (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => IsEntityCenterInside(item, bounds))
                .ToList();
            var doors = (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => string.Equals(item?.layer_role, "门", StringComparison.OrdinalIgnoreCase) && IntersectsBounds(item, bounds))
                .ToList();
            // The handle caps of 80 stairs, 120 walls, 50 texts, 300 contained and 80 doors bound
            // the payload size. The stair, wall and door counts passed to the name inference are
            // counted after these caps.
            var stairHandles = contained
                .Where(item => string.Equals(item.layer_role, "楼梯", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Handle)
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(80)
                .ToList();
            var wallHandles = contained
                .Where(item => string.Equals(item.layer_role, "墙体", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Handle)
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(120)
                .ToList();
            var textHandles = contained
                .Where(item => !string.IsNullOrWhiteSpace(item.Text))
                .Select(item => item.Handle)
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(50)
                .ToList();
            string resolvedSpaceName = ResolveInferredSpaceName(
                name,
                stairHandles.Count,
                wallHandles.Count,
                doors.Count);

            return new AiReviewEnclosedRoom
            {
                room_id = id,
                space_name = resolvedSpaceName,
                source = source,
                geometry_state = (geometryState ?? Array.Empty<string>())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .DefaultIfEmpty("完整闭合")
                    .ToList(),
                bounds = bounds,
                seed_handles = (seedHandles ?? Array.Empty<string>())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                contained_handles = contained
                    .Select(item => item.Handle)
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(300)
                    .ToList(),
                door_handles = doors
                    .Select(item => item.Handle)
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(80)
                    .ToList(),
                stair_handles = stairHandles,
                wall_handles = wallHandles,
                text_handles = textHandles,
                topology_state = "本地插件已生成空间归属，连通门洞以门图元与空间边界相交初判。",
                note = note
            };
        }

        /// <summary>
        /// The shortest qualifying label whose centre lies in the bounds wins. Returns null when
        /// none qualifies.
        /// </summary>
        private static string ResolveRoomNameFromTexts(AiReviewBounds bounds, IReadOnlyList<AiReviewEntity> entities)
        {
            return (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => !string.IsNullOrWhiteSpace(item?.Text) && IsEntityCenterInside(item, bounds))
                .Select(item => NormalizeRoomText(item.Text))
                .Where(IsLikelyRoomName)
                .OrderBy(item => item.Length)
                .FirstOrDefault();
        }

        /// <summary>
        /// An explicit name is kept unless it is blank or the generic default. Only then do the
        /// counts upgrade it: stairs with both walls and doors make a stairwell, and stairs with
        /// either make a suspected stairwell.
        /// </summary>
        private static string ResolveInferredSpaceName(string currentName, int stairCount, int wallCount, int doorCount)
        {
            if (!string.IsNullOrWhiteSpace(currentName)
                && !string.Equals(currentName, "本地闭合空间", StringComparison.OrdinalIgnoreCase))
            {
                return currentName;
            }

            if (stairCount > 0 && wallCount > 0 && doorCount > 0)
            {
                return "楼梯间";
            }

            if (stairCount > 0 && (wallCount > 0 || doorCount > 0))
            {
                return "疑似楼梯间";
            }

            // Falls back to the generic default when the name is blank, otherwise returns the
            // generic name unchanged.
            return string.IsNullOrWhiteSpace(currentName) ? "本地闭合空间" : currentName;
        }

        private static string NormalizeRoomText(string value)
        {
            // Keeps only the first line, turning MText paragraph codes into breaks first so that
            // multi-line labels reduce to their headline.
            string text = (value ?? string.Empty).Replace("\\P", "\n").Trim();
            int firstLineBreak = text.IndexOfAny(new[] { '\r', '\n' });
            if (firstLineBreak >= 0)
            {
                text = text.Substring(0, firstLineBreak).Trim();
            }

            return text;
        }

        private static bool IsLikelyRoomName(string value)
        {
            string text = (value ?? string.Empty).Trim();
            // Labels of 2 to 24 characters are accepted. Pure dimension strings such as "900x2100"
            // and annotation keywords are rejected, and at least one CJK unified ideograph is
            // required.
            if (text.Length < 2 || text.Length > 24)
            {
                return false;
            }

            bool numericOnly = text.All(ch => char.IsDigit(ch) || ch == '.' || ch == '-' || ch == '×' || ch == 'x' || ch == 'X');
            if (numericOnly)
            {
                return false;
            }

            string[] blockedWords = { "轴", "标高", "尺寸", "详图", "剖面", "立面", "节点", "索引" };
            if (blockedWords.Any(token => text.Contains(token)))
            {
                return false;
            }

            return text.Any(ch => ch >= '\u4e00' && ch <= '\u9fff');
        }

        private static bool IsEntityCenterInside(AiReviewEntity entity, AiReviewBounds bounds)
        {
            // Entities with no positive extent are excluded. This covers zero-size items and those
            // whose extents could not be read, which stay at 0.
            if (entity == null || bounds == null || entity.Width <= 0 && entity.Height <= 0)
            {
                return false;
            }

            double centerX = (entity.MinX + entity.MaxX) / 2;
            double centerY = (entity.MinY + entity.MaxY) / 2;
            return centerX >= bounds.MinX
                && centerX <= bounds.MaxX
                && centerY >= bounds.MinY
                && centerY <= bounds.MaxY;
        }

        private static bool IntersectsBounds(AiReviewEntity entity, AiReviewBounds bounds)
        {
            if (entity == null || bounds == null || entity.Width <= 0 && entity.Height <= 0)
            {
                return false;
            }

            // The bounds are closed on every side, so merely touching a boundary counts as
            // intersecting.
            return entity.MaxX >= bounds.MinX
                && entity.MinX <= bounds.MaxX
                && entity.MaxY >= bounds.MinY
                && entity.MinY <= bounds.MaxY;
        }

        /// <summary>
        /// Returns null when the prompt is cancelled or empty, or when no selected object yields an
        /// entity. Throws when there is no active document.
        /// </summary>
        private AiReviewSpecialDefinition CaptureAiReviewSelectionDefinition(string definitionType, string name, string prompt, string note)
        {
            gas.Document document = gas.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("当前没有可用图纸。");
            }

            gsm.PromptSelectionOptions options = new gsm.PromptSelectionOptions
            {
                MessageForAdding = prompt,
                AllowDuplicates = false
            };
            gsm.PromptSelectionResult selection = document.Editor.GetSelection(options);
            if (selection.Status != gsm.PromptStatus.OK || selection.Value == null || selection.Value.Count <= 0)
            {
                return null;
            }

            List<string> handles = new List<string>();
            HashSet<string> layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> geometryStates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            // The document lock is needed because the command may run from a modeless context. The
            // transaction is read-only but is committed rather than aborted.
            using (document.LockDocument())
            using (gdb.Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                foreach (gsm.SelectedObject selectedObject in selection.Value)
                {
                    if (selectedObject == null)
                    {
                        continue;
                    }

                    gdb.Entity entity = transaction.GetObject(selectedObject.ObjectId, gdb.OpenMode.ForRead, false) as gdb.Entity;
                    if (entity == null || entity.IsErased)
                    {
                        continue;
                    }

                    AiReviewEntity reviewEntity = BuildAiReviewEntity(entity, transaction);
                    if (reviewEntity == null)
                    {
                        continue;
                    }

                    ApplyAiReviewMeasuredMetrics(reviewEntity);
                    handles.Add(reviewEntity.Handle);
                    if (!string.IsNullOrWhiteSpace(reviewEntity.Layer))
                    {
                        layers.Add(reviewEntity.Layer);
                    }

                    if (!string.IsNullOrWhiteSpace(reviewEntity.Type))
                    {
                        types.Add(reviewEntity.Type);
                    }

                    foreach (string state in reviewEntity.geometry_state ?? new List<string>())
                    {
                        if (!string.IsNullOrWhiteSpace(state))
                        {
                            geometryStates.Add(state);
                        }
                    }

                    // Extent-less entities are still recorded by handle but do not widen the
                    // bounds. If none has extents, the sentinels stay and Bounds is left unset.
                    if (reviewEntity.Width > 0 || reviewEntity.Height > 0)
                    {
                        minX = Math.Min(minX, reviewEntity.MinX);
                        minY = Math.Min(minY, reviewEntity.MinY);
                        maxX = Math.Max(maxX, reviewEntity.MaxX);
                        maxY = Math.Max(maxY, reviewEntity.MaxY);
                    }
                }

                transaction.Commit();
            }

            if (handles.Count == 0)
            {
                return null;
            }

            AiReviewSpecialDefinition definition = new AiReviewSpecialDefinition
            {
                DefinitionType = definitionType,
                Name = name,
                CaptureMode = "点选或框选图元",
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Handles = handles.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Layers = layers.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToList(),
                EntityTypes = types.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToList(),
                GeometryState = geometryStates.Count == 0 ? new List<string> { "无法判定" } : geometryStates.ToList(),
                Note = note
            };
            if (minX != double.MaxValue && minY != double.MaxValue && maxX != double.MinValue && maxY != double.MinValue)
            {
                definition.Bounds = new AiReviewBounds
                {
                    MinX = Math.Round(minX, 3),
                    MinY = Math.Round(minY, 3),
                    MaxX = Math.Round(maxX, 3),
                    MaxY = Math.Round(maxY, 3)
                };
            }

            _environment.MessageService.WriteMessage("AI审图已记录特殊定义: " + definitionType + " / " + name + "，图元数 " + definition.Handles.Count.ToString(CultureInfo.InvariantCulture));
            return definition;
        }

        /// <summary>
        /// Insertion order is the lookup priority. A layer listed under several roles resolves to
        /// the earliest, so window beats door, door beats wall, and so on.
        /// </summary>
        private static List<AiReviewLayerRole> BuildAiReviewLayerRoles(AiReviewSettings settings)
        {
            List<AiReviewLayerRole> roles = new List<AiReviewLayerRole>();
            AddAiReviewLayerRole(roles, "窗", settings?.BuildingLayers);
            AddAiReviewLayerRole(roles, "门", settings?.DoorWindowLayers);
            AddAiReviewLayerRole(roles, "墙体", settings?.WallLayers);
            AddAiReviewLayerRole(roles, "楼梯", settings?.StairLayers);
            AddAiReviewLayerRole(roles, "文字", settings?.TextLayers);
            AddAiReviewLayerRole(roles, "柱子", settings?.ColumnLayers);
            return roles;
        }

        private static void AddAiReviewLayerRole(List<AiReviewLayerRole> roles, string role, IEnumerable<string> layers)
        {
            // Blank entries are dropped and names are trimmed, so a role with no usable layers is
            // omitted entirely.
            List<string> normalizedLayers = (layers ?? Enumerable.Empty<string>())
                .Where(layer => !string.IsNullOrWhiteSpace(layer))
                .Select(layer => layer.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (normalizedLayers.Count == 0)
            {
                return;
            }

            roles.Add(new AiReviewLayerRole
            {
                Role = role,
                Layers = normalizedLayers
            });
        }

        /// <summary>
        /// Matching is exact apart from case, and the layer itself is not trimmed. Unmatched or
        /// blank layers yield an empty role.
        /// </summary>
        private static string ResolveAiReviewLayerRole(string layer, IEnumerable<AiReviewLayerRole> roles)
        {
            if (string.IsNullOrWhiteSpace(layer))
            {
                return string.Empty;
            }

            foreach (AiReviewLayerRole role in roles ?? Enumerable.Empty<AiReviewLayerRole>())
            {
                if ((role.Layers ?? new List<string>()).Any(item => string.Equals(item, layer, StringComparison.OrdinalIgnoreCase)))
                {
                    return role.Role ?? string.Empty;
                }
            }

            return string.Empty;
        }

        private static void ApplyAiReviewMeasuredMetrics(AiReviewEntity entity)
        {
            if (entity == null)
            {
                return;
            }

            entity.geometry_state = ResolveGeometryState(entity);
            entity.measured_metrics = new AiReviewMeasuredMetrics();
            // This is the smaller strictly positive extent, so a horizontal line of width 900 and
            // height 0 gives 900 here, not 0.
            double minDimension = GetPositiveMin(entity.Width, entity.Height);
            double maxDimension = Math.Max(entity.Width, entity.Height);
            if (string.Equals(entity.layer_role, "门", StringComparison.OrdinalIgnoreCase))
            {
                entity.measured_metrics.door_clear_width_mm = ResolveOpeningClearWidthMetric(entity, minDimension, maxDimension);
            }
            else if (string.Equals(entity.layer_role, "窗", StringComparison.OrdinalIgnoreCase))
            {
                entity.measured_metrics.window_clear_width_mm = ResolveOpeningClearWidthMetric(entity, minDimension, maxDimension);
            }
            else if (string.Equals(entity.layer_role, "楼梯", StringComparison.OrdinalIgnoreCase))
            {
                // For a stair, the shorter positive extent is the flight width and the longer
                // extent is the platform depth. A 1200 by 3000 box gives 1200 and 3000.
                entity.measured_metrics.stair_flight_clear_width_mm = minDimension > 0 ? Math.Round(minDimension, 3) : 0;
                entity.measured_metrics.stair_platform_depth_mm = maxDimension > 0 ? Math.Round(maxDimension, 3) : 0;
            }
            else if (string.Equals(entity.layer_role, "墙体", StringComparison.OrdinalIgnoreCase))
            {
                // Wall distance prefers the true polyline or line length and falls back to the
                // longer bounding side. Passage width is the shorter positive side.
                entity.measured_metrics.wall_segment_clear_distance_mm = entity.Length > 0 ? Math.Round(entity.Length, 3) : Math.Round(maxDimension, 3);
                entity.measured_metrics.passage_width_mm = minDimension > 0 ? Math.Round(minDimension, 3) : 0;
            }

            bool hasUsefulMeasurement = entity.measured_metrics.door_clear_width_mm > 0
                || entity.measured_metrics.window_clear_width_mm > 0
                || entity.measured_metrics.stair_flight_clear_width_mm > 0
                || entity.measured_metrics.stair_platform_depth_mm > 0
                || entity.measured_metrics.wall_segment_clear_distance_mm > 0
                || entity.measured_metrics.passage_width_mm > 0;
            // Only an entity whose single state is the closed shape keeps its state and its plain
            // reliability note; any other measured entity has its states replaced by the
            // precomputed marker.
            bool isSingleLocalGeometry = entity.geometry_state.Count == 1
                && string.Equals(entity.geometry_state[0], "完整闭合", StringComparison.OrdinalIgnoreCase);
            // Dimension judgement depends only on whether some role-specific metric came out
            // positive, so entities without a role never allow it.
            entity.dimension_judgement_allowed = hasUsefulMeasurement;
            // Geometry states are rewritten before the reliability branches, and the selection
            // capture reads them after this call, so measured entities report the marker state,
            // not the raw one.
            if (hasUsefulMeasurement && !isSingleLocalGeometry)
            {
                entity.geometry_state = new List<string> { "角色图元已本地预计算尺寸" };
            }
            if (!entity.dimension_judgement_allowed)
            {
                entity.measured_metrics.dimension_reliability = "禁止基于该图元做尺寸判定";
                return;
            }

            if (hasUsefulMeasurement && !isSingleLocalGeometry)
            {
                entity.measured_metrics.dimension_reliability = "本地按图层角色预计算的线型/块图元尺寸初判，AI只能引用measured_metrics，不得用坐标自行测量";
                return;
            }

            entity.measured_metrics.dimension_reliability = "可用于尺寸初判";
        }

        private static double ResolveOpeningClearWidthMetric(AiReviewEntity entity, double minDimension, double maxDimension)
        {
            if (entity == null)
            {
                return 0;
            }

            // Lines, and shapes flat in one axis that still have a length, report their drawn
            // length as the opening width instead of a bounding-box side.
            if (string.Equals(entity.Type, "Line", StringComparison.OrdinalIgnoreCase)
                || minDimension <= 0 && entity.Length > 0)
            {
                return Math.Round(entity.Length > 0 ? entity.Length : maxDimension, 3);
            }

            // This path is reached only when the length is zero, so the longer extent is used and
            // the length serves only as the final zero fallback.
            if (minDimension <= 0)
            {
                return Math.Round(maxDimension > 0 ? maxDimension : entity.Length, 3);
            }

            if (maxDimension <= 0)
            {
                return Math.Round(minDimension, 3);
            }

            // A block thinner than 800 and at least 600 long with an aspect ratio of 2 or more is
            // taken as a plan symbol whose long side is the opening. For example, 100 by 900 gives
            // 900, while a plain 700 by 900 frame gives 700. Math.Max guards the ratio against
            // tiny minimums.
            bool blockPlanSymbol = string.Equals(entity.Type, "BlockReference", StringComparison.OrdinalIgnoreCase)
                && minDimension <= 800
                && maxDimension >= 600
                && maxDimension / Math.Max(minDimension, 1) >= 2;
            if (blockPlanSymbol)
            {
                return Math.Round(maxDimension, 3);
            }

            return Math.Round(minDimension, 3);
        }
    }
}
