/*
 * Produces a single building's evacuation output: it works out occupant counts, draws a titled
 * evacuation statistics table with numbered notes into model space, collects evacuation path
 * points from the user, and assembles the AI drawing-review payload. The table path wraps each
 * computed row's cells, sizes the row, then adds borders, text and notes in one transaction. The
 * payload path reads entities on the chosen layers from the current space. It then derives rooms,
 * room assignments, local rule findings and geometry checks in that order, and packages them with
 * a building model in which null inputs become empty lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GrxCAD.ApplicationServices;
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using GrxCAD.EditorInput;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartSingleBuildingService
    {
        /// <summary>
        /// Picks the occupant count in priority order. A null row gives 0. A fixed-seat function
        /// with a positive count gives that count raised by 10% and rounded up (95 → 104.5 → 105).
        /// Any other positive count is used as is. Otherwise the count comes from area over the
        /// density rule's area per person, rounded up (530 m² at 9 m²/person → 58.9 → 59).
        /// </summary>
        private static int ResolveEvacuationPeople(EvacuationCalcRow row, double actualArea, GcadCadSmartSingleBuildingRuleCatalog.DensityRuleEntry density, string function)
        {
            if (row == null)
            {
                return 0;
            }

            if (IsFixedSeatFunction(function) && row.People > 0)
            {
                // The decimal multiply keeps 100 × 1.1 at exactly 110, so Ceiling does not round
                // it up to 111.
                return (int)Math.Ceiling(row.People * 1.1m);
            }

            if (row.People > 0)
            {
                return row.People;
            }

            // Without a positive area and a positive per-person area there is nothing to divide,
            // so the count falls back to 0 and a division by zero is avoided.
            if (actualArea <= 0 || density == null || density.OccupantAreaPerPerson <= 0)
            {
                return 0;
            }

            return (int)Math.Ceiling(actualArea / density.OccupantAreaPerPerson);
        }

        /// <summary>
        /// True when the trimmed function text contains any of six seated-venue keywords (theatre,
        /// cinema, auditorium, gymnasium, multipurpose hall, audience hall). Blank or null text
        /// counts as not fixed-seat.
        /// </summary>
        private static bool IsFixedSeatFunction(string function)
        {
            if (string.IsNullOrWhiteSpace(function))
            {
                return false;
            }

            string value = function.Trim();
            return value.IndexOf("剧场", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("电影院", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("礼堂", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("体育馆", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("多功能厅", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("观众厅", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Draws the table downward from basePoint, which is its top-left corner. First a
        /// full-width title cell 1200 high, then a header row 1800 high, then one row per computed
        /// row whose height fits its wrapped text, and last the rule notes below. The eight widths
        /// sum to 20100, and their order must match the headers and the row values, which index
        /// into the same array.
        /// </summary>
        private void DrawCalculationTable(IReadOnlyList<EvacuationCalcComputedRow> rows, RuleResult rule, Point3d basePoint)
        {
            double[] columnWidths = { 2200.0, 2600.0, 2400.0, 3100.0, 3300.0, 1500.0, 2200.0, 2800.0 };
            string[] headers =
            {
                "楼层",
                "防火分区编号",
                "功能",
                "实际防火分区面积(m²)",
                "规范要求防火分区面积(m²)",
                "人数",
                "百人疏散指标(m/百人)",
                "设计疏散宽度(m)"
            };

            double titleHeight = 1200.0;
            double rowHeight = 1800.0;
            double tableWidth = columnWidths.Sum();
            double currentY = basePoint.Y;
            double startX = basePoint.X;

            // The document must be locked while entities are added from outside a command context.
            // Everything is added in one transaction, so nothing is drawn unless Commit is
            // reached.
            using (Application.DocumentManager.MdiActiveDocument.LockDocument())
            {
                using (var tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
                {
                    var model = (BlockTable)tr.GetObject(Application.DocumentManager.MdiActiveDocument.Database.BlockTableId, OpenMode.ForRead);
                    var modelSpace = (BlockTableRecord)tr.GetObject(model[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    // The title cell spans tableWidth, so it covers all eight columns.
                    AppendCell(modelSpace, tr, startX, currentY - titleHeight, startX + tableWidth, currentY, TableLayerName, 7);
                    AppendCenteredText(modelSpace, tr, "消防疏散统计表", startX, currentY - titleHeight, tableWidth, titleHeight, 650.0);
                    currentY -= titleHeight;

                    double xCursor = startX;
                    for (int index = 0; index < headers.Length; index++)
                    {
                        AppendCell(modelSpace, tr, xCursor, currentY - rowHeight, xCursor + columnWidths[index], currentY, TableLayerName, 7);
                        // Headers use a fixed 1800 height rather than a measured one, so
                        // BreakHeader splits the long headers onto two lines to keep them inside
                        // that height.
                        AppendCenteredText(modelSpace, tr, BreakHeader(headers[index]), xCursor, currentY - rowHeight, columnWidths[index], rowHeight, TableTextHeight);
                        xCursor += columnWidths[index];
                    }

                    currentY -= rowHeight;

                    foreach (var row in rows)
                    {
                        // The cell order here matches headers and columnWidths. The Select index
                        // picks each cell's column width, so a reordered or added value must be
                        // matched in both arrays.
                        string[] values = new string[]
                        {
                            row.Floor,
                            row.FireCompartmentNo,
                            row.ProjectType,
                            row.ActualArea.ToString("0.##", CultureInfo.InvariantCulture),
                            FormatAreaLimitDisplay(row.StandardArea, rule.HasAutoExtinguishingSystem),
                            row.People.ToString(CultureInfo.InvariantCulture),
                            FormatRequirementValue(row.WidthPerHundred, "m/百人"),
                            row.DesignWidthExpression
                        }.Select((value, index) => WrapTableText(value, columnWidths[index], TableTextHeight)).ToArray();

                        // Each row takes its height from the wrapped cell values, with 1100.0
                        // passed in, so every cell in the row shares one height and the borders
                        // line up.
                        double currentRowHeight = CalculateRowHeight(values, columnWidths, TableTextHeight, 1100.0);

                        xCursor = startX;
                        for (int index = 0; index < values.Length; index++)
                        {
                            AppendCell(modelSpace, tr, xCursor, currentY - currentRowHeight, xCursor + columnWidths[index], currentY, TableLayerName, 7);
                            AppendCenteredText(modelSpace, tr, values[index], xCursor, currentY - currentRowHeight, columnWidths[index], currentRowHeight, TableTextHeight);
                            xCursor += columnWidths[index];
                        }

                        currentY -= currentRowHeight;
                    }

                    var noteLines = BuildRuleNotes(rule, rows.Count);
                    // Notes begin 250 below the table bottom. Each note then moves down by its
                    // rendered height or 760, whichever is larger, plus a 120 gap, so a short note
                    // still keeps even spacing.
                    double noteY = currentY - 250.0;
                    for (int i = 0; i < noteLines.Count; i++)
                    {
                        var mText = new MText
                        {
                            Location = new Point3d(startX, noteY, 0),
                            Width = tableWidth,
                            TextHeight = 380.0,
                            Attachment = AttachmentPoint.TopLeft,
                            Layer = TableTextLayerName,
                            Color = Color.FromColorIndex(ColorMethod.ByAci, 7),
                            Contents = $"{(i + 1).ToString(CultureInfo.InvariantCulture)}、{noteLines[i]}"
                        };

                        modelSpace.AppendEntity(mText);
                        tr.AddNewlyCreatedDBObject(mText, true);
                        noteY -= Math.Max(mText.ActualHeight, 760.0) + 120.0;
                    }

                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Keeps the rule's own notes that are not blank, trimmed, in their original order. If none
        /// remain it adds one fixed default note. It then always appends two more lines: the row
        /// count with the clause number and title, and a summary of category, project type, fire
        /// class, floor count and auto-extinguishing.
        /// </summary>
        private static List<string> BuildRuleNotes(RuleResult rule, int rowCount)
        {
            var notes = new List<string>();

            // A null Notes list is treated as empty, so the default note is used.
            foreach (string note in rule.Notes ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(note))
                {
                    notes.Add(note.Trim());
                }
            }

            if (notes.Count == 0)
            {
                notes.Add("本次疏散距离及宽度计算按当前项目信息对应的内置规范参数自动生成。");
            }

            notes.Add($"本表共 {rowCount.ToString(CultureInfo.InvariantCulture)} 个防火分区计算行，条文参考：{rule.ClauseNumber} {rule.ClauseTitle}");
            notes.Add($"联动信息：建筑类别={rule.BuildingCategory}，项目类型={rule.ProjectType}，防火分类={rule.FireClassification}，层数={rule.FloorCount.ToString(CultureInfo.InvariantCulture)}，自动灭火={(rule.HasAutoExtinguishingSystem ? "是" : "否")}");
            return notes;
        }

        /// <summary>
        /// Inserts a line break before the unit in the four long headers so they stack within the
        /// fixed header height. Matching is on the trimmed text, and any other header is returned
        /// unchanged.
        /// </summary>
        private static string BreakHeader(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // 通过插入换行符让标题在纵向拥有足够的空间，便于在水平方向更紧凑地显示
            switch (value.Trim())
            {
                case "实际防火分区面积(m²)":
                    return "实际防火分区面积\n(m²)";
                case "规范要求防火分区面积(m²)":
                    return "规范要求防火分区面积\n(m²)";
                case "百人疏散指标(m/百人)":
                    return "百人疏散指标\n(m/百人)";
                case "设计疏散宽度(m)":
                    return "设计疏散宽度\n(m)";
                default:
                    return value;
            }
        }

        /// <summary>
        /// Builds a three-line path label with the measured distance, the rule's distance limit and
        /// the clause number. The limit shows "-" when it is not positive.
        /// </summary>
        private static string BuildPathLabel(double actualDistanceMeters, RuleResult rule)
        {
            return $"实际距离: {actualDistanceMeters.ToString("0.##", CultureInfo.InvariantCulture)}m{Environment.NewLine}规范距离: {FormatRequirementValue(rule.DistanceLimit, "m")}{Environment.NewLine}条文号: {rule.ClauseNumber}";
        }

        /// <summary>
        /// Formats a positive value to at most two decimals followed by the unit (0.65 with "m/百人"
        /// → "0.65m/百人"). Zero or negative shows "-" to mean no requirement.
        /// </summary>
        private static string FormatRequirementValue(double value, string unit)
        {
            if (value <= 0)
            {
                return "-";
            }

            return $"{value.ToString("0.##", CultureInfo.InvariantCulture)}{unit}";
        }

        /// <summary>
        /// Shows the base area limit, and when an automatic extinguishing system is present and the
        /// limit is positive, the doubled limit in brackets after it (2500 → "2500(5000)"). A zero
        /// limit or no system shows the base value alone.
        /// </summary>
        private static string FormatAreaLimitDisplay(double baseLimit, bool hasAutoExtinguishingSystem)
        {
            string text = baseLimit.ToString("0.##", CultureInfo.InvariantCulture);
            if (!hasAutoExtinguishingSystem || baseLimit <= 0)
            {
                return text;
            }

            return $"{text}({Math.Round(baseLimit * 2.0, 2).ToString("0.##", CultureInfo.InvariantCulture)})";
        }

        /// <summary>
        /// Asks for a start point, then keeps asking for further points, each rubber-banded from
        /// the last one. Pressing Enter ends the input and keeps the points so far. Any other
        /// non-OK result, such as Escape, clears the list, so the caller gets an empty list both
        /// when the input is cancelled and when no start point is picked.
        /// </summary>
        private static List<Point3d> PromptForPathPoints(Editor editor)
        {
            var points = new List<Point3d>();
            PromptPointResult first = editor.GetPoint("\n请选择疏散路径起点: ");
            if (first.Status != PromptStatus.OK)
            {
                return points;
            }

            points.Add(first.Value);

            Point3d lastPoint = first.Value;
            while (true)
            {
                PromptPointOptions options = new PromptPointOptions("\n请选择下一个路径点，回车结束: ");
                // AllowNone is what turns a bare Enter into PromptStatus.None, the normal way to
                // finish.
                options.AllowNone = true;
                options.UseBasePoint = true;
                options.BasePoint = lastPoint;
                PromptPointResult result = editor.GetPoint(options);
                if (result.Status == PromptStatus.None)
                {
                    break;
                }

                if (result.Status != PromptStatus.OK)
                {
                    points.Clear();
                    break;
                }

                lastPoint = result.Value;
                points.Add(lastPoint);
            }

            return points;
        }

        /// <summary>
        /// Walks along the segments, adding up their lengths, and returns the point at distance
        /// halfLength. It interpolates inside the segment that crosses it (segments of 3 and 5 with
        /// halfLength 4 → 1/5 of the way along the second). Zero-length segments are skipped. If
        /// the distance is never reached, it returns the middle vertex.
        /// </summary>
        private static Point3d GetPolylineMidPoint(IReadOnlyList<Point3d> points, double halfLength)
        {
            double accumulated = 0.0;
            for (int index = 1; index < points.Count; index++)
            {
                Point3d start = points[index - 1];
                Point3d end = points[index];
                double segment = start.DistanceTo(end);
                if (accumulated + segment >= halfLength && segment > 0)
                {
                    double t = (halfLength - accumulated) / segment;
                    return new Point3d(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t, 0);
                }

                accumulated += segment;
            }

            return points[points.Count / 2];
        }

        /// <summary>
        /// Gathers review entities from the current space on the resolved target layers plus three
        /// fixed layers, stopping at 12000. Each entity is tagged with a layer role and measured
        /// metrics and counted per layer. The analyses are then built from that list. Throws when
        /// no drawing is active.
        /// </summary>
        private AiReviewPayload BuildAiReviewPayload(SingleBuildingState state)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("当前没有可用图纸。");
            }

            HashSet<string> targetLayers = ResolveAiReviewLayerNames(state.AiReview, document);
            // These three layers are always added, so targetLayers is never empty here and the
            // layer filter below always applies.
            targetLayers.Add(AiReviewDefinitionLayerName);
            targetLayers.Add(EvacuationLayerName);
            targetLayers.Add(EvacuationTextLayerName);
            var layerRoles = BuildAiReviewLayerRoles(state.AiReview);
            var entities = new List<AiReviewEntity>();
            var layerCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var model = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                if (model == null)
                {
                    // If the current space cannot be read as a block table record, an empty
                    // payload is returned instead of throwing.
                    return new AiReviewPayload();
                }

                foreach (ObjectId id in model)
                {
                    var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                    // Erased entities and entities without a layer name cannot be matched to a
                    // layer role, so they are skipped.
                    if (entity == null || entity.IsErased || string.IsNullOrWhiteSpace(entity.Layer))
                    {
                        continue;
                    }

                    if (targetLayers.Count > 0 && !targetLayers.Contains(entity.Layer))
                    {
                        continue;
                    }

                    AiReviewEntity reviewEntity = BuildAiReviewEntity(entity, transaction);
                    // A null result means BuildAiReviewEntity produced nothing for this entity
                    // type, and it is left out of both the entity list and the layer counts.
                    if (reviewEntity == null)
                    {
                        continue;
                    }

                    reviewEntity.layer_role = ResolveAiReviewLayerRole(reviewEntity.Layer, layerRoles);
                    ApplyAiReviewMeasuredMetrics(reviewEntity);
                    entities.Add(reviewEntity);
                    layerCounts[reviewEntity.Layer] = layerCounts.TryGetValue(reviewEntity.Layer, out int count) ? count + 1 : 1;

                    // Stops reading once 12000 entities are collected. Entities beyond that point
                    // in the current space are dropped from the payload and its counts.
                    if (entities.Count >= 12000)
                    {
                        break;
                    }
                }

                transaction.Commit();
            }

            // Null special definitions are filtered out once here, so every later step gets a list
            // without null items.
            List<AiReviewSpecialDefinition> specialDefinitions = (state.AiReview?.SpecialDefinitions ?? new List<AiReviewSpecialDefinition>()).Where(item => item != null).ToList();
            RuleResult rule = ResolveRule(state);
            List<EvacuationCalcComputedRow> computedRows = BuildComputedRows(state);
            // Rooms are built from the finished entity list, and ApplyRoomAssignments then runs on
            // both. The local checks take the rule findings as input, so the findings must be
            // built before them.
            List<AiReviewEnclosedRoom> enclosedRooms = BuildAiReviewEnclosedRooms(entities, specialDefinitions);
            ApplyRoomAssignments(entities, enclosedRooms);
            List<AiReviewLocalRuleFinding> localRuleFindings = BuildLocalRuleFindings(state, rule, entities, specialDefinitions);
            List<AiReviewLocalCheck> localChecks = BuildLocalGeometryChecks(entities, specialDefinitions, localRuleFindings, rule);

            return new AiReviewPayload
            {
                meta = BuildAiReviewMeta(),
                DrawingName = _environment.CurrentDrawingName,
                DrawingPath = _environment.CurrentDrawingPath,
                Host = _environment.Platform.ToString(),
                ProjectInfo = state.ProjectInfo,
                TargetLayers = targetLayers.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToList(),
                LayerRoles = layerRoles,
                LayerEntityCounts = layerCounts
                    .Select(item => new AiReviewLayerCount
                    {
                        Layer = item.Key,
                        Count = item.Value
                    })
                    .ToList(),
                LocalChecks = localChecks,
                building_model = BuildAiReviewBuildingModel(state, rule, computedRows, entities, enclosedRooms, specialDefinitions, localChecks, localRuleFindings),
                dimension_judgement_summary = BuildDimensionJudgementSummary(entities),
                local_rule_findings = localRuleFindings,
                enclosed_rooms = enclosedRooms,
                special_definitions = specialDefinitions,
                Entities = entities
            };
        }

        private static AiReviewMeta BuildAiReviewMeta()
        {
            return new AiReviewMeta
            {
                rule_explain = "dimension_judgement_allowed = true 代表插件已完成几何测量，AI可读取measured_metrics进行审查；该标识与图元是否闭合、是块还是线条无关。"
            };
        }

        private static AiReviewBuildingModel BuildAiReviewBuildingModel(
            SingleBuildingState state,
            RuleResult rule,
            IReadOnlyList<EvacuationCalcComputedRow> computedRows,
            IReadOnlyList<AiReviewEntity> entities,
            IReadOnlyList<AiReviewEnclosedRoom> rooms,
            IReadOnlyList<AiReviewSpecialDefinition> specialDefinitions,
            IReadOnlyList<AiReviewLocalCheck> localChecks,
            IReadOnlyList<AiReviewLocalRuleFinding> localRuleFindings)
        {
            return new AiReviewBuildingModel
            {
                model_explain = "building_model是插件从CAD图元整理出的建筑语义模型；AI应优先读取本模型进行审图，再回查Entities作为底层证据。",
                project_info = state?.ProjectInfo,
                rule_result = rule,
                fire_compartments = BuildAiReviewFireCompartments(state, rule),
                evacuation_calculation_rows = (computedRows ?? Array.Empty<EvacuationCalcComputedRow>()).ToList(),
                spaces = BuildAiReviewSpaceModels(rooms),
                components = BuildAiReviewComponentModels(entities),
                doors = BuildAiReviewComponentModelsByRole(entities, "门"),
                windows = BuildAiReviewComponentModelsByRole(entities, "窗"),
                stairs = BuildAiReviewComponentModelsByRole(entities, "楼梯"),
                walls = BuildAiReviewComponentModelsByRole(entities, "墙体"),
                evacuation_paths = BuildAiReviewEvacuationPathModels(entities),
                fire_walls = BuildAiReviewFireWallModels(specialDefinitions),
                special_definitions = (specialDefinitions ?? Array.Empty<AiReviewSpecialDefinition>()).ToList(),
                local_checks = (localChecks ?? Array.Empty<AiReviewLocalCheck>()).ToList(),
                local_rule_findings = (localRuleFindings ?? Array.Empty<AiReviewLocalRuleFinding>()).ToList(),
                check_items = BuildAiReviewCheckItems(localRuleFindings),
                unresolved_items = BuildAiReviewUnresolvedItems(state, rooms, localRuleFindings)
            };
        }

        /// <summary>
        /// Creates one compartment per floor with a positive area in ProjectInfo.FloorAreas,
        /// numbered by list position, so skipped floors leave gaps ([0, 1200] → only FC-2 on the
        /// second floor). Status is PASS only when the rule limit is positive and the area does not
        /// exceed it (limit 2500, area 2600 → FAIL). Every floor fails when the limit is 0.
        /// </summary>
        private static List<AiReviewFireCompartmentModel> BuildAiReviewFireCompartments(SingleBuildingState state, RuleResult rule)
        {
            var result = new List<AiReviewFireCompartmentModel>();
            List<double> floorAreas = state?.ProjectInfo?.FloorAreas ?? new List<double>();
            double limit = rule?.FireCompartmentAreaLimit ?? 0;
            for (int index = 0; index < floorAreas.Count; index++)
            {
                double actualArea = Math.Max(0, floorAreas[index]);
                if (actualArea <= 0)
                {
                    continue;
                }

                result.Add(new AiReviewFireCompartmentModel
                {
                    id = "FC-" + (index + 1).ToString(CultureInfo.InvariantCulture),
                    floor = "第" + (index + 1).ToString(CultureInfo.InvariantCulture) + "层",
                    actual_area_m2 = Math.Round(actualArea, 3),
                    required_limit_m2 = Math.Round(limit, 3),
                    status = limit > 0 && actualArea <= limit ? "PASS" : "FAIL",
                    standard_code = rule?.ClauseNumber,
                    standard_content = rule?.ClauseTitle,
                    source = "ProjectInfo.FloorAreas"
                });
            }

            return result;
        }

        /// <summary>
        /// Turns each non-null room into a space model. Every handle and state list is copied with
        /// ToList, and null lists become empty ones, so the model holds no nulls in those fields.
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
        /// Returns at most the first 2000 non-null entities as component models. The role-filtered
        /// lists below have no such cap, so they can hold components that are missing here.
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
        /// Matches the role exactly but ignores case. An entity with no role never matches.
        /// </summary>
        private static List<AiReviewComponentModel> BuildAiReviewComponentModelsByRole(IReadOnlyList<AiReviewEntity> entities, string role)
        {
            return (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => item != null && string.Equals(item.layer_role, role, StringComparison.OrdinalIgnoreCase))
                .Select(BuildAiReviewComponentModel)
                .ToList();
        }
    }
}
