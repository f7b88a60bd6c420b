/*
 * Builds local rule findings for an AI drawing review and works out which drawing layers feed that
 * review. Evacuation routes are checked against a rule's distance limit. Door and window openings
 * on opposite sides of a user-defined firewall are paired and flagged when they are closer than
 * 2000 drawing units. Critical door, window, stair and wall entities are tallied into a summary
 * that decides whether a whole-drawing manual review may be raised. The layer helpers read the
 * document's layer table, preferring configured layers that exist in the drawing and otherwise
 * matching layer names by keyword.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Bribevo.Cad.Abstractions;
using Bribevo.Core;
using Exception = System.Exception;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartSingleBuildingService
    {
        /// <summary>
        /// Adds one finding for every qualifying route, whether it passes or fails. Length is
        /// divided by 1000 before it is compared with rule.DistanceLimit, so a route of 35500
        /// becomes 35.5 and fails against a limit of 30. Because the comparison is a strict
        /// greater-than, a route exactly at the limit passes. A null argument makes the method
        /// return without adding anything.
        /// </summary>
        private static void AddEvacuationDistanceFindings(List<AiReviewLocalRuleFinding> findings, RuleResult rule, IReadOnlyList<AiReviewEntity> entities)
        {
            if (findings == null || rule == null || entities == null)
            {
                return;
            }

            // Null entities and entities with zero or negative length are skipped. The layer name
            // must match EvacuationLayerName ignoring case.
            foreach (var route in entities
                         .Where(item => item != null
                                        && string.Equals(item.Layer, EvacuationLayerName, StringComparison.OrdinalIgnoreCase)
                                        && item.Length > 0)
                         .ToList())
            {
                double distanceMeters = route.Length / 1000.0;
                findings.Add(new AiReviewLocalRuleFinding
                {
                    source = "本地规则预检",
                    status = distanceMeters > rule.DistanceLimit ? "FAIL" : "PASS",
                    category = "疏散距离",
                    handle = route.Handle,
                    component_type = "疏散路径",
                    space_name = "疏散路径",
                    is_mandatory_clause = true,
                    objective_fact = "已记录疏散路径实际距离 " + distanceMeters.ToString("0.##", CultureInfo.InvariantCulture) + "m。",
                    problem = distanceMeters > rule.DistanceLimit ? "疏散距离大于规范要求。" : "疏散距离满足规范要求。",
                    measured_value = "实测=" + distanceMeters.ToString("0.##", CultureInfo.InvariantCulture) + "m；规范=" + rule.DistanceLimit.ToString("0.##", CultureInfo.InvariantCulture) + "m",
                    standard_code = rule.ClauseNumber,
                    standard_content = rule.ClauseTitle,
                    suggest = distanceMeters > rule.DistanceLimit ? "缩短疏散路径。" : "保持当前布置。"
                });
            }
        }

        /// <summary>
        /// Sums every numeric segment split on plus, ASCII or full-width comma, or ASCII or
        /// full-width semicolon. For example, "900+1200，600" gives "2700" and "abc+1.5" gives
        /// "1.5". A comma is always treated as a separator, so "1,200" becomes 1 + 200 = "201". If
        /// no segment parses, the result is an empty string. Otherwise it is formatted with at most
        /// two decimals.
        /// </summary>
        private static string ExtractWidthText(string expression)
        {
            if (expression == null || expression.Trim().Length == 0)
            {
                return string.Empty;
            }

            string[] segments = expression.Split(new[] { '+', '，', ',', ';', '；' }, StringSplitOptions.RemoveEmptyEntries);
            double total = 0.0;
            bool any = false;
            foreach (string segment in segments)
            {
                double value;
                if (double.TryParse(segment.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    total += value;
                    any = true;
                }
            }
            return any ? total.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// Returns 0.0 for null or unparseable text, so callers cannot tell a real zero from bad
        /// input. Because the invariant culture is used, "1,5" falls back to 0.0 instead of 1.5.
        /// </summary>
        private static double ParseDoubleValue(string value)
        {
            double numeric;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out numeric))
            {
                return 0.0;
            }
            return numeric;
        }

        /// <summary>
        /// Splits the openings into the two sides of the firewall and compares every cross-side
        /// pair that faces each other along the wall. The 80 cap counts findings already in the
        /// list from other checks. If the list already holds 80 or more, one more finding is still
        /// added before the method returns.
        /// </summary>
        private static void AddFirewallOpeningDistanceFindings(List<AiReviewLocalRuleFinding> findings, AiReviewSpecialDefinition firewall, IReadOnlyList<AiReviewEntity> openings)
        {
            if (findings == null || firewall?.Bounds == null || openings == null || openings.Count == 0)
            {
                return;
            }

            var bounds = firewall.Bounds;
            // A wall that is taller than it is wide, or square, is treated as vertical, so its
            // sides are left and right. For example, bounds 200 wide and 8000 tall give vertical.
            // Otherwise the sides are below and above.
            bool vertical = Math.Abs(bounds.MaxY - bounds.MinY) >= Math.Abs(bounds.MaxX - bounds.MinX);
            var firstSide = openings.Where(item => IsOpeningOnFirewallSide(item, bounds, vertical, true)).ToList();
            var secondSide = openings.Where(item => IsOpeningOnFirewallSide(item, bounds, vertical, false)).ToList();
            foreach (var first in firstSide)
            {
                foreach (var second in secondSide)
                {
                    if (!OpeningProjectionOverlaps(first, second, vertical))
                    {
                        continue;
                    }

                    // The first side always lies at the lower coordinate, so the gap runs from its
                    // far edge to the second opening's near edge and includes the wall thickness.
                    // For example, first.MaxX 1000, a wall from 1000 to 1200 and second.MinX 2500
                    // give 1500, which fails. The gap is clamped at 0.
                    double distance = vertical
                        ? Math.Max(0, second.MinX - first.MaxX)
                        : Math.Max(0, second.MinY - first.MaxY);
                    // Pairs that are 2000 or more apart produce no finding, so only failures are
                    // recorded for this check.
                    if (distance >= 2000.0)
                    {
                        continue;
                    }

                    findings.Add(BuildFirewallOpeningDistanceFinding(firewall, first, second, distance));
                    if (findings.Count >= 80)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// An opening belongs to a side only if its extent along the wall overlaps the wall's
        /// extent and it lies entirely beyond one face, no more than 6000 away. An opening touching
        /// the face counts. An opening that straddles the wall belongs to neither side, so it is
        /// never paired.
        /// </summary>
        private static bool IsOpeningOnFirewallSide(AiReviewEntity entity, AiReviewBounds firewallBounds, bool vertical, bool firstSide)
        {
            if (entity == null || firewallBounds == null)
            {
                return false;
            }

            if (vertical)
            {
                if (!RangesOverlap(entity.MinY, entity.MaxY, firewallBounds.MinY, firewallBounds.MaxY))
                {
                    return false;
                }
                return firstSide
                    ? entity.MaxX <= firewallBounds.MinX && firewallBounds.MinX - entity.MaxX <= 6000.0
                    : entity.MinX >= firewallBounds.MaxX && entity.MinX - firewallBounds.MaxX <= 6000.0;
            }

            if (!RangesOverlap(entity.MinX, entity.MaxX, firewallBounds.MinX, firewallBounds.MaxX))
            {
                return false;
            }
            return firstSide
                ? entity.MaxY <= firewallBounds.MinY && firewallBounds.MinY - entity.MaxY <= 6000.0
                : entity.MinY >= firewallBounds.MaxY && entity.MinY - firewallBounds.MaxY <= 6000.0;
        }

        /// <summary>
        /// Requires the two openings to overlap along the wall's length, so only openings facing
        /// each other across the wall are measured.
        /// </summary>
        private static bool OpeningProjectionOverlaps(AiReviewEntity first, AiReviewEntity second, bool vertical)
        {
            if (first == null || second == null)
            {
                return false;
            }
            return vertical
                ? RangesOverlap(first.MinY, first.MaxY, second.MinY, second.MaxY)
                : RangesOverlap(first.MinX, first.MaxX, second.MinX, second.MaxX);
        }

        /// <summary>
        /// Treats the ranges as closed intervals, so ranges that only touch overlap. For example,
        /// [0,10] and [10,20] return true.
        /// </summary>
        private static bool RangesOverlap(double firstMin, double firstMax, double secondMin, double secondMax)
        {
            return firstMax >= secondMin && firstMin <= secondMax;
        }

        /// <summary>
        /// Always builds a FAIL finding. Blank handles are dropped from the joined handle list.
        /// Null layer roles and null firewall handles become empty text. The distance is rounded to
        /// three decimals in both texts.
        /// </summary>
        private static AiReviewLocalRuleFinding BuildFirewallOpeningDistanceFinding(AiReviewSpecialDefinition firewall, AiReviewEntity first, AiReviewEntity second, double distance)
        {
            string firstRole = first.layer_role ?? string.Empty;
            string secondRole = second.layer_role ?? string.Empty;
            return new AiReviewLocalRuleFinding
            {
                source = "本地规则预检",
                status = "FAIL",
                category = "防火墙门窗间距",
                handle = string.Join("、", new[] { first.Handle, second.Handle }.Where(item => !string.IsNullOrWhiteSpace(item))),
                component_type = "防火墙两侧门窗",
                space_name = "防火墙两侧",
                is_mandatory_clause = true,
                objective_fact = "用户已定义防火墙；本地插件识别到防火墙两侧存在门窗洞口，最近边缘距离为 " + Math.Round(distance, 3).ToString(CultureInfo.InvariantCulture) + "mm。",
                problem = "防火墙两侧门窗洞口最近边缘水平距离小于2000mm。",
                measured_value = "防火墙=" + string.Join("、", firewall.Handles ?? new List<string>()) + "；" + firstRole + "=" + first.Handle + "；" + secondRole + "=" + second.Handle + "；间距=" + Math.Round(distance, 3).ToString(CultureInfo.InvariantCulture) + "mm",
                standard_code = "GB 50016-2014（2018版）6.1.3",
                standard_content = "防火墙两侧门、窗、洞口之间最近边缘的水平距离不应小于2.0m；内转角两侧墙上的门、窗、洞口之间最近边缘的水平距离不应小于4.0m。局部条文适用性仍需结合图纸原件复核。",
                suggest = "调整防火墙两侧门窗洞口位置，使最近边缘水平距离不小于2.0m；或按规范采取等效防火构造并补充设计说明。"
            };
        }

        /// <summary>
        /// Counts only critical entities. An entity is blocked when dimension_judgement_allowed is
        /// false, and the blocked percentage is rounded to two decimals, or 0 when there are none.
        /// The per-role counts use the same arithmetic and are sorted by role name ignoring case.
        /// Since the critical filter keeps only four named roles, the placeholder group for a blank
        /// role cannot occur.
        /// </summary>
        private static AiReviewDimensionJudgementSummary BuildDimensionJudgementSummary(IReadOnlyList<AiReviewEntity> entities)
        {
            List<AiReviewEntity> criticalEntities = (entities ?? Array.Empty<AiReviewEntity>()).Where(IsCriticalDimensionEntity).ToList();
            int total = criticalEntities.Count;
            int allowed = criticalEntities.Count(item => item.dimension_judgement_allowed);
            int blocked = total - allowed;
            double blockedRatio = total > 0 ? Math.Round((double)blocked * 100.0 / total, 2) : 0.0;
            // The blocked count must reach the larger of 20 and 70% of the total, rounded up. With
            // 100 critical entities, 70 must be blocked. With 10 entities the threshold is 20, so
            // a global review can never be allowed.
            bool globalReviewAllowed = total > 0 && blocked >= Math.Max(20, (int)Math.Ceiling(total * 0.7));
            var roleCounts = criticalEntities
                .GroupBy(item => string.IsNullOrWhiteSpace(item.layer_role) ? "未识别" : item.layer_role)
                .Select(group =>
                {
                    int groupTotal = group.Count();
                    int groupAllowed = group.Count(item => item.dimension_judgement_allowed);
                    int groupBlocked = groupTotal - groupAllowed;
                    return new AiReviewDimensionJudgementRoleCount
                    {
                        layer_role = group.Key,
                        total = groupTotal,
                        allowed = groupAllowed,
                        blocked = groupBlocked,
                        blocked_ratio_percent = groupTotal > 0 ? Math.Round((double)groupBlocked * 100.0 / groupTotal, 2) : 0.0
                    };
                })
                .OrderBy(item => item.layer_role, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return new AiReviewDimensionJudgementSummary
            {
                critical_total = total,
                critical_allowed = allowed,
                critical_blocked = blocked,
                critical_blocked_ratio_percent = blockedRatio,
                global_manual_review_allowed = globalReviewAllowed,
                rule = "dimension_judgement_allowed=是否允许AI使用该构件measured_metrics进行规范尺寸校验；该字段不代表图元图形是否完好闭合，也不区分块、单线或非闭合图形。只有大量关键构件dimension_judgement_allowed=false时，才允许生成整体人工复核；局部少量false只能针对对应构件逐条提示。",
                role_counts = roleCounts
            };
        }

        /// <summary>
        /// Matches the whole role against the door, window, stair and wall role names, ignoring
        /// case. Roles with surrounding spaces are not trimmed, so they do not match.
        /// </summary>
        private static bool IsCriticalDimensionEntity(AiReviewEntity entity)
        {
            if (entity == null)
            {
                return false;
            }

            string role = entity.layer_role ?? string.Empty;
            return string.Equals(role, "门", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "窗", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "楼梯", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "墙体", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects the configured layers into one case-insensitive, trimmed set. If any are
        /// configured, only those that exist in the drawing are returned, and that result may be
        /// empty with no fallback. The keyword scan of every drawing layer runs only when nothing
        /// is configured.
        /// </summary>
        private HashSet<string> ResolveAiReviewLayerNames(AiReviewSettings settings, Document document)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddLayers(names, settings?.BuildingLayers);
            AddLayers(names, settings?.DoorWindowLayers);
            AddLayers(names, settings?.WallLayers);
            AddLayers(names, settings?.StairLayers);
            AddLayers(names, settings?.TextLayers);
            AddLayers(names, settings?.ColumnLayers);
            if (names.Count > 0)
            {
                return FilterExistingLayers(names, document);
            }

            foreach (string layerName in GetAllLayerNames(document))
            {
                if (IsDefaultAiReviewLayer(layerName))
                {
                    names.Add(layerName);
                }
            }
            return names;
        }

        /// <summary>
        /// Upper-cases the name and then tests for substrings, so any name containing one of these
        /// fragments matches. For example, "a-wall-new" matches through "WALL". Blank names return
        /// false.
        /// </summary>
        private static bool IsDefaultAiReviewLayer(string layerName)
        {
            string value = (layerName ?? string.Empty).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            return value.Contains("WALL") || value.Contains("墙")
                || value.Contains("AXIS") || value.Contains("轴")
                || value.Contains("DOOR") || value.Contains("WINDOW") || value.Contains("门") || value.Contains("窗")
                || value.Contains("STAIR") || value.Contains("楼梯")
                || value.Contains("TEXT") || value.Contains("TXT") || value.Contains("DIMS") || value.Contains("DIM") || value.Contains("文字")
                || value.Contains("COLUMN") || value.Contains("COLU") || value.Contains("柱")
                || value.Contains("TCH") || value.Contains("天正") || value.Contains("建筑");
        }

        /// <summary>
        /// Opens and commits its own read transaction, so it must not depend on a caller's
        /// transaction. Blank layer names are skipped. Externally referenced layers are included.
        /// </summary>
        private static HashSet<string> GetAllLayerNames(Document document)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var layerTable = (LayerTable)transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId layerId in layerTable)
                {
                    var layer = transaction.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                    if (layer != null && !string.IsNullOrWhiteSpace(layer.Name))
                    {
                        names.Add(layer.Name);
                    }
                }
                transaction.Commit();
            }
            return names;
        }

        private static HashSet<string> FilterExistingLayers(HashSet<string> layers, Document document)
        {
            var allLayers = GetAllLayerNames(document);
            // Returns the configured spelling of each name, not the drawing's spelling, because
            // the intersection is taken from the configured set.
            return new HashSet<string>(layers.Where(allLayers.Contains), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first match in layer-table order, not in the order of the names set.
        /// Externally dependent layers are skipped. ObjectId.Null is returned when nothing matches.
        /// The caller's transaction must be open.
        /// </summary>
        private static ObjectId FindFirstLayerId(LayerTable layerTable, Transaction transaction, HashSet<string> names)
        {
            foreach (ObjectId layerId in layerTable)
            {
                var layer = transaction.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                if (layer != null && names.Contains(layer.Name) && !layer.IsDependent)
                {
                    return layerId;
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Reads the database's current layer through the caller's transaction. Returns an empty
        /// string when either argument is null or the record cannot be read as a layer.
        /// </summary>
        private static string GetCurrentLayerName(Transaction transaction, Database database)
        {
            if (transaction == null || database == null)
            {
                return string.Empty;
            }
            var layer = transaction.GetObject(database.Clayer, OpenMode.ForRead) as LayerTableRecord;
            return layer == null ? string.Empty : layer.Name ?? string.Empty;
        }

        /// <summary>
        /// A null source adds nothing. Names are trimmed, and duplicates collapse according to the
        /// target set's comparer.
        /// </summary>
        private static void AddLayers(HashSet<string> target, IEnumerable<string> layers)
        {
            foreach (string layer in layers ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(layer))
                {
                    target.Add(layer.Trim());
                }
            }
        }

        /// <summary>
        /// Joins the non-blank attribute texts with single spaces, in collection order and trimmed.
        /// Returns an empty string when there are none. The caller's transaction must be open for
        /// the attribute reads.
        /// </summary>
        private static string ExtractBlockAttributeText(BlockReference blockReference, Transaction transaction)
        {
            var parts = new List<string>();
            foreach (ObjectId attributeId in blockReference.AttributeCollection)
            {
                var attribute = transaction.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                if (attribute != null && !string.IsNullOrWhiteSpace(attribute.TextString))
                {
                    parts.Add(attribute.TextString.Trim());
                }
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Drops Z and rounds X and Y to three decimals, so 12.34567 becomes 12.346.
        /// </summary>
        private static AiReviewPoint ToAiPoint(Point3d point)
        {
            return new AiReviewPoint
            {
                X = Math.Round(point.X, 3),
                Y = Math.Round(point.Y, 3)
            };
        }

        /// <summary>
        /// Appends without checking, so a null checks list fails here rather than being skipped.
        /// </summary>
        private static void AddLocalCheck(List<AiReviewLocalCheck> checks, string name, string level, string message)
        {
            checks.Add(new AiReviewLocalCheck
            {
                Name = name,
                Level = level,
                Message = message
            });
        }
    }
}
