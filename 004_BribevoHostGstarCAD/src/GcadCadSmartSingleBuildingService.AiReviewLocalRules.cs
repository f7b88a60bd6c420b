/*
 * Runs local geometry checks and builds the AI review request for a single building plan. For each
 * user-defined firewall, it pairs door and window openings that lie on opposite sides, face each
 * other along the wall, and have nearest edges closer than 2000 apart, and turns each pair into a
 * mandatory FAIL finding. It counts how many door, window, stair and wall entities may be measured
 * by the AI, and uses that count to decide whether a whole-drawing manual review is allowed. It
 * picks the CAD layers to review from settings, or else from layer-name keywords. Small helpers
 * read layers, block attributes and points, and the last method wraps the drawing JSON in a fixed
 * prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartSingleBuildingService
    {
        /// <summary>
        /// Appends to a list the caller shares with other rules, so the cap of 80 counts every
        /// entry already there. The cap is tested only after an add, so a list that already holds
        /// 80 or more still gets one more entry before the method returns.
        /// </summary>
        private static void AddFirewallOpeningDistanceFindings(
            List<AiReviewLocalRuleFinding> findings,
            AiReviewSpecialDefinition firewall,
            IReadOnlyList<AiReviewEntity> openings)
        {
            // Adds nothing when the list is null, the firewall has no bounds, or there are no
            // openings.
            if (findings == null || firewall?.Bounds == null || openings == null || openings.Count == 0)
            {
                return;
            }

            AiReviewBounds bounds = firewall.Bounds;
            // A firewall at least as tall as it is wide, ties included, counts as vertical, so its
            // two sides are left and right along X. Example: bounds 200 wide and 6000 tall give
            // vertical = true.
            bool vertical = Math.Abs(bounds.MaxY - bounds.MinY) >= Math.Abs(bounds.MaxX - bounds.MinX);
            // sideA holds the openings to the left of or below the firewall, and sideB those to
            // the right or above. An opening that overlaps the firewall's thickness fits neither
            // test and is never paired.
            List<AiReviewEntity> sideA = openings.Where(item => IsOpeningOnFirewallSide(item, bounds, vertical, true)).ToList();
            List<AiReviewEntity> sideB = openings.Where(item => IsOpeningOnFirewallSide(item, bounds, vertical, false)).ToList();
            foreach (AiReviewEntity first in sideA)
            {
                foreach (AiReviewEntity second in sideB)
                {
                    // Only pairs whose extents overlap along the firewall's length face each other
                    // across it; offset pairs are skipped.
                    if (!OpeningProjectionOverlaps(first, second, vertical))
                    {
                        continue;
                    }
                    // The gap runs from the far edge of the first opening to the near edge of the
                    // second, so it includes the firewall's thickness. Example: first.MaxX = 1000,
                    // firewall from 1000 to 1200 and second.MinX = 1800 give 800. The side tests
                    // already keep this difference at zero or more, and Max(0, …) clamps it in any
                    // case.
                    double distance = vertical
                        ? Math.Max(0, second.MinX - first.MaxX)
                        : Math.Max(0, second.MinY - first.MaxY);
                    // The comparison is strict, so a gap of exactly 2000 passes and yields no
                    // finding.
                    if (distance >= 2000)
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
        /// An opening qualifies only if it overlaps the firewall along the firewall's length and
        /// lies wholly on the requested side, within 6000 of the firewall face. Touching the face
        /// counts. Example: firewall MinX = 1000 and opening MaxX = -5500 give a gap of 6500, so
        /// the opening is excluded.
        /// </summary>
        private static bool IsOpeningOnFirewallSide(AiReviewEntity entity, AiReviewBounds firewallBounds, bool vertical, bool firstSide)
        {
            if (entity == null || firewallBounds == null)
            {
                return false;
            }

            if (vertical)
            {
                // For a vertical firewall the overlap is tested on Y, the firewall's length axis,
                // and the side is decided on X.
                if (!RangesOverlap(entity.MinY, entity.MaxY, firewallBounds.MinY, firewallBounds.MaxY))
                {
                    return false;
                }
                if (firstSide)
                {
                    return entity.MaxX <= firewallBounds.MinX && firewallBounds.MinX - entity.MaxX <= 6000;
                }
                return entity.MinX >= firewallBounds.MaxX && entity.MinX - firewallBounds.MaxX <= 6000;
            }

            if (!RangesOverlap(entity.MinX, entity.MaxX, firewallBounds.MinX, firewallBounds.MaxX))
            {
                return false;
            }
            if (firstSide)
            {
                return entity.MaxY <= firewallBounds.MinY && firewallBounds.MinY - entity.MaxY <= 6000;
            }
            return entity.MinY >= firewallBounds.MaxY && entity.MinY - firewallBounds.MaxY <= 6000;
        }

        /// <summary>
        /// Compares the two openings on the axis parallel to the firewall: Y for a vertical
        /// firewall, X for a horizontal one. A null opening never overlaps.
        /// </summary>
        private static bool OpeningProjectionOverlaps(AiReviewEntity first, AiReviewEntity second, bool vertical)
        {
            if (first == null || second == null)
            {
                return false;
            }
            if (!vertical)
            {
                return RangesOverlap(first.MinX, first.MaxX, second.MinX, second.MaxX);
            }
            return RangesOverlap(first.MinY, first.MaxY, second.MinY, second.MaxY);
        }

        /// <summary>
        /// The test is inclusive, so ranges that only touch still overlap. Example: 0–100 and
        /// 100–200 return true. Each range is assumed to have min ≤ max.
        /// </summary>
        private static bool RangesOverlap(double firstMin, double firstMax, double secondMin, double secondMax)
        {
            return firstMax >= secondMin && firstMin <= secondMax;
        }

        /// <summary>
        /// The distance is rounded to 3 decimals and written with the invariant culture, so the
        /// decimal separator is always "." whatever the machine's locale. A null firewall handle
        /// list shows as empty text.
        /// </summary>
        private static AiReviewLocalRuleFinding BuildFirewallOpeningDistanceFinding(
            AiReviewSpecialDefinition firewall,
            AiReviewEntity first,
            AiReviewEntity second,
            double distance)
        {
            string firstRole = first.layer_role ?? string.Empty;
            string secondRole = second.layer_role ?? string.Empty;
            // Blank handles are dropped from the joined handle field, but measured_value still
            // embeds both raw handles, even blank ones.
            string handles = string.Join("、", new[] { first.Handle, second.Handle }.Where(item => !string.IsNullOrWhiteSpace(item)));
            return new AiReviewLocalRuleFinding
            {
                source = "本地规则预检",
                status = "FAIL",
                category = "防火墙门窗间距",
                handle = handles,
                component_type = "防火墙两侧门窗",
                space_name = "防火墙两侧",
                is_mandatory_clause = true,
                objective_fact = "用户已定义防火墙；本地插件识别到防火墙两侧存在门窗洞口，最近边缘距离为 "
                                 + Math.Round(distance, 3).ToString(System.Globalization.CultureInfo.InvariantCulture) + "mm。",
                problem = "防火墙两侧门窗洞口最近边缘水平距离小于2000mm。",
                measured_value = "防火墙=" + string.Join("、", firewall.Handles ?? new List<string>())
                                 + "；" + firstRole + "=" + first.Handle
                                 + "；" + secondRole + "=" + second.Handle
                                 + "；间距=" + Math.Round(distance, 3).ToString(System.Globalization.CultureInfo.InvariantCulture) + "mm",
                standard_code = "GB 50016-2014（2018版）6.1.3",
                standard_content = "防火墙两侧门、窗、洞口之间最近边缘的水平距离不应小于2.0m；内转角两侧墙上的门、窗、洞口之间最近边缘的水平距离不应小于4.0m。局部条文适用性仍需结合图纸原件复核。",
                suggest = "调整防火墙两侧门窗洞口位置，使最近边缘水平距离不小于2.0m；或按规范采取等效防火构造并补充设计说明。"
            };
        }

        private static AiReviewDimensionJudgementSummary BuildDimensionJudgementSummary(IReadOnlyList<AiReviewEntity> entities)
        {
            // A null entity list gives an empty summary with every count at zero.
            List<AiReviewEntity> critical = (entities ?? Array.Empty<AiReviewEntity>()).Where(IsCriticalDimensionEntity).ToList();
            int total = critical.Count;
            int allowed = critical.Count(item => item.dimension_judgement_allowed);
            int blocked = total - allowed;
            // The share of blocked entities is a percentage rounded to 2 decimals, and it is 0
            // when there are no critical entities, which avoids dividing by zero. Example: 7
            // blocked out of 30 gives 23.33.
            double ratio = total <= 0 ? 0 : Math.Round(blocked * 100.0 / total, 2);
            // A whole-drawing manual review needs at least max(20, ceil(70% of total)) blocked
            // entities. Example: total 30 needs 21 blocked, total 100 needs 70, and total 10 needs
            // 20, which cannot happen, so drawings with fewer than 20 critical entities never
            // qualify.
            return new AiReviewDimensionJudgementSummary
            {
                critical_total = total,
                critical_allowed = allowed,
                critical_blocked = blocked,
                critical_blocked_ratio_percent = ratio,
                global_manual_review_allowed = total > 0 && blocked >= Math.Max(20, (int)Math.Ceiling(total * 0.7)),
                rule = "dimension_judgement_allowed=是否允许AI使用该构件measured_metrics进行规范尺寸校验；该字段不代表图元图形是否完好闭合，也不区分块、单线或非闭合图形。只有大量关键构件dimension_judgement_allowed=false时，才允许生成整体人工复核；局部少量false只能针对对应构件逐条提示。",
                role_counts = critical.GroupBy(item => string.IsNullOrWhiteSpace(item.layer_role) ? "未识别" : item.layer_role)
                    .Select(group =>
                    {
                        // Each role group gets its own total, allowed and blocked counts and
                        // blocked percentage. The groups are then ordered by role name, ignoring
                        // case.
                        int groupTotal = group.Count();
                        int groupAllowed = group.Count(item => item.dimension_judgement_allowed);
                        int groupBlocked = groupTotal - groupAllowed;
                        return new AiReviewDimensionJudgementRoleCount
                        {
                            layer_role = group.Key,
                            total = groupTotal,
                            allowed = groupAllowed,
                            blocked = groupBlocked,
                            blocked_ratio_percent = groupTotal <= 0 ? 0 : Math.Round(groupBlocked * 100.0 / groupTotal, 2)
                        };
                    })
                    .OrderBy(item => item.layer_role, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };
        }

        /// <summary>
        /// The whole role string must equal door (门), window (窗), stair (楼梯) or wall (墙体). A longer
        /// role that merely contains one of these does not count.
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
        /// Merges the six configured layer lists, trimmed and ignoring case, and keeps only the
        /// names that exist in the drawing. The keyword defaults are used only when nothing is
        /// configured at all.
        /// </summary>
        private HashSet<string> ResolveAiReviewLayerNames(AiReviewSettings settings, GrxCAD.ApplicationServices.Document document)
        {
            HashSet<string> selectedLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddLayers(selectedLayers, settings?.BuildingLayers);
            AddLayers(selectedLayers, settings?.DoorWindowLayers);
            AddLayers(selectedLayers, settings?.WallLayers);
            AddLayers(selectedLayers, settings?.StairLayers);
            AddLayers(selectedLayers, settings?.TextLayers);
            AddLayers(selectedLayers, settings?.ColumnLayers);

            // If layers were configured but none of them exist, the result is an empty set and
            // there is no fallback to the keyword defaults.
            if (selectedLayers.Count > 0)
            {
                return FilterExistingLayers(selectedLayers, document);
            }

            HashSet<string> allLayers = GetAllLayerNames(document);
            HashSet<string> defaultUserLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string layerName in allLayers)
            {
                if (IsDefaultAiReviewLayer(layerName))
                {
                    defaultUserLayers.Add(layerName);
                }
            }
            return defaultUserLayers;
        }

        /// <summary>
        /// A layer matches when its upper-cased name contains any keyword, ignoring case. Example:
        /// "A-WALL-01" matches "WALL". Null or blank names never match.
        /// </summary>
        private static bool IsDefaultAiReviewLayer(string layerName)
        {
            string value = (layerName ?? string.Empty).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string[] keywords =
            {
                "WALL", "墙", "AXIS", "轴", "DOOR", "WINDOW", "门", "窗", "STAIR", "楼梯",
                "TEXT", "TXT", "DIMS", "DIM", "文字", "COLUMN", "COLU", "柱", "TCH", "天正", "建筑"
            };
            return keywords.Any(item => value.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Reads every layer record in one read-only transaction and commits it to end cleanly. The
        /// document must not be null. The set ignores case, and records that cannot be opened as
        /// layers are skipped.
        /// </summary>
        private static HashSet<string> GetAllLayerNames(GrxCAD.ApplicationServices.Document document)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (GrxCAD.DatabaseServices.Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                GrxCAD.DatabaseServices.LayerTable layerTable = (GrxCAD.DatabaseServices.LayerTable)transaction.GetObject(
                    document.Database.LayerTableId,
                    GrxCAD.DatabaseServices.OpenMode.ForRead);
                foreach (GrxCAD.DatabaseServices.ObjectId id in layerTable)
                {
                    GrxCAD.DatabaseServices.LayerTableRecord record = transaction.GetObject(id, GrxCAD.DatabaseServices.OpenMode.ForRead, false) as GrxCAD.DatabaseServices.LayerTableRecord;
                    if (record != null && !string.IsNullOrWhiteSpace(record.Name))
                    {
                        names.Add(record.Name);
                    }
                }
                transaction.Commit();
            }
            return names;
        }

        /// <summary>
        /// Reads the drawing's layers again on each call. The names returned keep their configured
        /// (trimmed) spelling, not the drawing's own spelling.
        /// </summary>
        private static HashSet<string> FilterExistingLayers(HashSet<string> layers, GrxCAD.ApplicationServices.Document document)
        {
            HashSet<string> allLayers = GetAllLayerNames(document);
            return new HashSet<string>(layers.Where(item => allLayers.Contains(item)), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first layer in table order whose name is in names and whose IsDependent flag
        /// is false, or ObjectId.Null if none matches. Name matching follows the comparer of the
        /// set passed in.
        /// </summary>
        private static GrxCAD.DatabaseServices.ObjectId FindFirstLayerId(GrxCAD.DatabaseServices.LayerTable layerTable, GrxCAD.DatabaseServices.Transaction transaction, HashSet<string> names)
        {
            foreach (GrxCAD.DatabaseServices.ObjectId id in layerTable)
            {
                GrxCAD.DatabaseServices.LayerTableRecord record = transaction.GetObject(id, GrxCAD.DatabaseServices.OpenMode.ForRead, false) as GrxCAD.DatabaseServices.LayerTableRecord;
                if (record != null && names.Contains(record.Name) && !record.IsDependent)
                {
                    return id;
                }
            }
            return GrxCAD.DatabaseServices.ObjectId.Null;
        }

        /// <summary>
        /// Looks up the layer referenced by the database's Clayer. Returns an empty string when
        /// either argument is null or the object does not open as a layer record.
        /// </summary>
        private static string GetCurrentLayerName(GrxCAD.DatabaseServices.Transaction transaction, GrxCAD.DatabaseServices.Database database)
        {
            if (transaction == null || database == null)
            {
                return string.Empty;
            }
            GrxCAD.DatabaseServices.LayerTableRecord layer = transaction.GetObject(database.Clayer, GrxCAD.DatabaseServices.OpenMode.ForRead, false) as GrxCAD.DatabaseServices.LayerTableRecord;
            return layer == null ? string.Empty : layer.Name;
        }

        /// <summary>
        /// A null sequence is treated as empty. Names are trimmed before they are added, so with a
        /// case-insensitive target, entries that differ only in case or surrounding spaces collapse
        /// into one.
        /// </summary>
        private static void AddLayers(HashSet<string> target, IEnumerable<string> layers)
        {
            foreach (string item in layers ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    target.Add(item.Trim());
                }
            }
        }

        /// <summary>
        /// Joins the trimmed, non-blank attribute texts with single spaces. A block with no such
        /// attributes yields an empty string.
        /// </summary>
        private static string ExtractBlockAttributeText(GrxCAD.DatabaseServices.BlockReference blockReference, GrxCAD.DatabaseServices.Transaction transaction)
        {
            List<string> values = new List<string>();
            foreach (GrxCAD.DatabaseServices.ObjectId attId in blockReference.AttributeCollection)
            {
                GrxCAD.DatabaseServices.AttributeReference reference = transaction.GetObject(attId, GrxCAD.DatabaseServices.OpenMode.ForRead, false) as GrxCAD.DatabaseServices.AttributeReference;
                if (reference != null && !string.IsNullOrWhiteSpace(reference.TextString))
                {
                    values.Add(reference.TextString.Trim());
                }
            }
            return string.Join(" ", values);
        }

        /// <summary>
        /// Keeps X and Y rounded to 3 decimals and drops Z.
        /// </summary>
        private static AiReviewPoint ToAiPoint(GrxCAD.Geometry.Point3d point)
        {
            return new AiReviewPoint
            {
                X = Math.Round(point.X, 3),
                Y = Math.Round(point.Y, 3)
            };
        }

        /// <summary>
        /// The checks list must not be null; each call appends exactly one entry.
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

        /// <summary>
        /// Builds the fixed instruction text, then the provider's display name (empty if the
        /// provider is null), then the drawing JSON, which comes last and is added unchanged. The
        /// text names global_manual_review_allowed, dimension_judgement_allowed and
        /// local_rule_findings. The first two match properties set on the objects built above, so
        /// renaming either side breaks the link the prompt relies on.
        /// </summary>
        private static string BuildStrictSingleBuildingAiReviewPrompt(AiReviewProvider provider, string drawingJson)
        {
            return "你是建筑专业施工图单体平面校审工程师，仅针对建筑单体平面图开展防火、疏散专项审查。\n" +
                   "硬性输出规则：只输出纯净标准JSON，禁止任何前置文字、思考过程、markdown、注释、额外说明。\n" +
                   "强制固定推理步骤必须严格按0→1→2→3→4执行，禁止打乱：\n" +
                   "步骤0：优先读取JSON顶层building_model。building_model是CAD插件整理出的建筑语义模型，包含project_info、rule_result、fire_compartments、spaces、doors、windows、stairs、walls、fire_walls、evacuation_paths、evacuation_calculation_rows、check_items、local_checks、local_rule_findings、unresolved_items；AI必须先基于该模型审查，再回查Entities作为底层证据。\n" +
                   "步骤1：读取JSON中的building_model.project_info或ProjectInfo/project_info，提取当前待审单体核心信息：单体功能类型、建筑高度、层数、耐火等级、自动灭火设施配置。重点区分：项目整体是精细化工园区，不等于当前单体是生产建筑；生产规范只适用于生产类单体，附属民用单体独立使用民用建筑规范。\n" +
                   "步骤2：根据当前单体功能锁定专属可用规范集合，严格遵守适用边界。\n" +
                   "步骤3：逐项校验构件判定前置条件：插件预计算尺寸、enclosed_rooms拓扑、构件所属单体空间；只要插件本地成功算出measured_metrics有效尺寸值，不论原始图元是块、单线、非闭合图形，均允许AI引用该数据审图；信息缺失直接划入need_manual_review，禁止强行推导结论。\n" +
                   "步骤4：采用锁定的规范条文与客观数据比对，区分强制性条文与一般条文，生成审图结论。\n" +
                   "单体功能-规范匹配清单和适用边界：\n" +
                   "1. 精细化工生产单体（生产车间、原料仓库、装置建筑）：优先GB 51283-2020《精细化工企业工程设计防火标准》；无相关条文，依次采用GB 55037-2022、GB 50016-2014（2018版）。该规范不可用于厂区宿舍、办公楼、门卫、食堂等民用附属单体。\n" +
                   "2. 集体宿舍单体（员工宿舍、集体宿舍）：优先JGJ 36-2016《宿舍建筑设计规范》；无条文依次GB 55037、GB 50016。\n" +
                   "3. 办公建筑单体：优先JGJ/T 67-2019《办公建筑设计标准》；无条文依次GB 55037、GB 50016。\n" +
                   "4. 住宅单体：优先GB 50096-2011（2019版）《住宅设计规范》；无条文依次GB 55037、GB 50016。\n" +
                   "5. 普通丙/丁/戊类厂房、普通仓库（非精细化工）：基准GB 55037-2022，配套GB 50016-2014（2018版）。\n" +
                   "6. 学校、医院、商业、老年人照料等公共建筑单体：有对应单体专项建筑规范优先专项规范；无专项规范执行GB 55037、GB 50016。\n" +
                   "规范冲突规则：同一空间同一要求，专项建筑标准严于通用防火规范时从严执行；专项无明确规定，依次采用GB 55037、GB 50016；GB 51251-2017仅当JSON明确存在排烟风道、排烟口构件数据时方可启用；严禁使用论坛、自媒体、征求意见稿、废止规范、图集解读。\n" +
                   "数据使用刚性约束：所有门洞宽度、窗洞宽度、梯段净宽、平台进深、通道距离仅采信JSON插件预计算measured_metrics，禁止解析原始坐标或包围盒自行几何测算；当实体dimension_judgement_allowed=true且measured_metrics中对应指标大于0时，视为已有本地预计算尺寸，不得再以“缺少预计算尺寸”作为人工复核理由；JSON对应指标为0或缺失时才归入need_manual_review。\n" +
                   "dimension_judgement_allowed字段定义：dimension_judgement_allowed=是否允许AI使用该构件的measured_metrics进行规范尺寸校验；该字段不代表图元图形是否完好闭合，也不区分原始图元是块、单线、非闭合线条或非闭合多段线。逐个读取每个构件的dimension_judgement_allowed字段：true表示可以使用该构件measured_metrics内所有有效数值开展防火疏散审查；false表示该构件无可靠测量数据，不能进行尺寸判定。局部少量false只能针对单个构件输出need_manual_review警告，不得影响其他true构件审查。\n" +
                   "整体人工复核准入规则：读取JSON中的dimension_judgement_summary.global_manual_review_allowed。只有该字段为true，才允许输出handle=null、component_type=整体、space_name=【无法判定】这类整份图纸人工复核条目；该字段为false时，严禁把整份图纸标记为整体无法判定，严禁看到部分非闭合图元就全盘判定无法审核。\n" +
                   "本地规则预检约束：JSON中的local_rule_findings为CAD插件本地按明确几何关系预计算出的审图发现项，必须原样纳入issues输出，不得忽略；其中防火墙门窗间距项已经由插件完成距离计算，AI不得再用坐标复算或否定本地测量值。\n" +
                   "building_model使用约束：fire_compartments、evacuation_calculation_rows、spaces、doors、windows、stairs、walls、fire_walls、evacuation_paths、check_items、local_checks、unresolved_items均为本次审图范围说明。check_items是最标准的逐项审查清单，AI必须逐条读取；status=FAIL的check_items必须进入issues，status=PASS的check_items应作为summary.checked_items或审查通过项，不得当作问题。AI必须在summary.checked_items或key_note中复述已检查类别和未能检查项；不得在building_model.local_checks显示已检查某项时宣称未检查该项。\n" +
                   "拓扑约束：房间、楼梯间围合边界、门窗连通关系唯一采信enclosed_rooms；enclosed_rooms由CAD本地插件根据用户特殊定义或闭合空间本地计算生成。禁止依靠原始坐标猜测楼梯间、疏散路径；仅当enclosed_rooms为空、缺失或对应构件无法归属任何空间时，相关疏散判定划入need_manual_review。\n" +
                   "构件约束：严格按照layer_role和LayerRoles区分墙体/门/窗/楼梯/柱，不得依靠图形外观猜测构件功能。\n" +
                   "特殊定义约束：JSON中的special_definitions为用户在CAD中手动框选或点选形成的语义定义，可用于确认走廊范围、防火墙、避难走道、扩大前室等空间或构件身份；但special_definitions中的坐标和范围只用于空间归属辅助，禁止AI据此自行计算宽度、距离、面积等尺寸结论。\n" +
                   "图元形态约束：墙体、门窗、楼梯常可能是线、块或非闭合多段线；只要dimension_judgement_allowed=true且measured_metrics中对应指标大于0，必须把该插件预计算尺寸作为可用审图证据，不得再因原始图元是块、单线、非闭合图形或geometry_state不是完整闭合而归入need_manual_review。dimension_judgement_allowed=false只表示该构件当前没有可供AI做规范尺寸校验的可靠measured_metrics，不表示图元闭合质量结论。\n" +
                   "楼梯特殊约束：楼梯常由线、块、非闭合多段线组成，不要求单个楼梯图元geometry_state=完整闭合；当楼梯实体具有space_name=楼梯间、semantic_space_confirmed=true或enclosed_rooms中stair_handles包含该句柄时，空间归属已由用户定义或本地拓扑确认，禁止仅因楼梯图元非闭合写入need_manual_review。楼梯尺寸只允许采信measured_metrics；若stair_flight_clear_width_mm或stair_platform_depth_mm大于0，必须视为已有本地预计算尺寸。\n" +
                   "空间约束：规范条文有明确适用空间范围（楼梯间、走道、居室）时，必须核对构件所属空间，禁止跨空间套用条文。\n" +
                   "issues确凿违规准入门槛，所有条件必须同时满足：JSON包含构件预计算尺寸；enclosed_rooms拓扑完整，可确认构件所在空间与连通关系；当前单体功能清晰并正确锁定规范集合；规范条文全部前置适用条件、空间约束均可在JSON内找到对应佐证，无未知豁免条款。任意一条不满足，禁止放入issues；但不得把已有本地预计算尺寸的块、单线、非闭合图元仅因图元形态排除出issues。\n" +
                   "need_manual_review划入规则：缺少预计算尺寸；缺少enclosed_rooms拓扑；图元断线、重叠、轮廓残缺且没有本地预计算尺寸；规范条文存在例外、豁免条件但JSON无佐证；无法确定构件所在空间；无法区分当前单体类型或存在错用规范风险。dimension_judgement_allowed=false的局部构件必须写明具体handle；禁止在dimension_judgement_summary.global_manual_review_allowed=false时输出整体无法判定。\n" +
                   "输出JSON固定结构：{\"summary\":{\"target_building_info\":\"复述当前待审单体完整参数（单体功能、高度、层数、耐火等级）\",\"project_overall_info\":\"项目整体信息\",\"applied_standard_list\":\"本次单体审图启用的全部规范清单\",\"audit_scope\":\"审查构件范围：墙体、门、窗、楼梯、柱\",\"total_issues\":0,\"mandatory_issue_count\":0,\"total_need_review\":0,\"key_note\":\"本系统无本地规则引擎；缺失尺寸、拓扑信息无法生成确定性结论，最终必须人工核对施工图纸原件\"},\"issues\":[{\"handle\":\"图元唯一句柄\",\"component_type\":\"构件类型\",\"space_name\":\"构件所在空间（楼梯间/走道/房间）\",\"is_mandatory_clause\":true,\"objective_fact\":\"仅复述JSON客观数据，禁止推测\",\"problem\":\"违规描述\",\"measured_value\":\"插件预计算尺寸\",\"standard_code\":\"规范编号+条文号\",\"standard_content\":\"规范条文完整原文\",\"suggest\":\"整改建议\"}],\"need_manual_review\":[{\"handle\":\"构件句柄，无构件填写null\",\"component_type\":\"构件类型\",\"space_name\":\"构件所在空间，未知填写【无法判定】\",\"uncertain_reason\":\"精准写明缺失哪一项信息导致无法得出确定性结论\"}]}。\n" +
                   "额外强制禁令：禁止把厂区项目属性等同于单体属性；禁止用生产建筑规范审核厂区附属民用单体；禁止断章取义忽略条文适用建筑类型和空间范围；禁止虚构房间功能、疏散路线、墙体耐火极限；输出内容只能是标准JSON。\n" +
                   $"供应商={provider?.DisplayName}。\nCAD审图JSON如下：\n" +
                   drawingJson;
        }
    }
}
