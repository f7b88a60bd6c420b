/*
 * Turns the single-building evacuation state into computed calculation rows, draws them as a fire
 * evacuation statistics table in model space, and assembles the payload sent for AI drawing
 * review. BuildComputedRows resolves each row's occupant density, head count and required width.
 * DrawCalculationTable and BuildAiReviewPayload both consume those rows, and the payload also
 * carries the rule result. The drawing and payload methods each lock the active document and open
 * their own transaction, committing only after every entity has been appended or read. The path
 * helpers collect picked points and find the point halfway along a path for placing a label.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Bribevo.Host.AutoCAD;

internal sealed partial class AutoCadSmartSingleBuildingService
{
    /// <summary>
    /// Returns one computed row per meaningful input row, so its count is the row count reported in
    /// the table notes. Every row gets the same rule-level fire compartment area limit as its
    /// StandardArea.
    /// </summary>
    private List<EvacuationCalcComputedRow> BuildComputedRows(SingleBuildingState state)
    {
        var rule = ResolveRule(state);
        var rows = new List<EvacuationCalcComputedRow>();
        // A null Rows list yields an empty result rather than throwing.
        foreach (var row in state.Rows ?? new List<EvacuationCalcRow>())
        {
            if (row == null)
            {
                continue;
            }

            var floor = (row.Floor ?? string.Empty).Trim();
            var fireCompartmentNo = (row.FireCompartmentNo ?? string.Empty).Trim();
            // Function falls back from the row's own value to the density-review project type,
            // then to the general project type. The chosen value drives both the density lookup
            // and fixed-seat detection.
            var projectType = string.IsNullOrWhiteSpace(row.Function)
                ? string.IsNullOrWhiteSpace(state.ProjectInfo.DensityReviewProjectType)
                    ? state.ProjectInfo.ProjectType
                    : state.ProjectInfo.DensityReviewProjectType
                : row.Function.Trim();
            // Rows with no floor, no compartment number, no area and no people are treated as
            // blank lines and dropped.
            if (string.IsNullOrWhiteSpace(floor) &&
                string.IsNullOrWhiteSpace(fireCompartmentNo) &&
                row.ActualArea <= 0 &&
                row.People <= 0)
            {
                continue;
            }

            var actualArea = row.ActualArea > 0 ? row.ActualArea : 0;
            var density = AutoCadSmartSingleBuildingRuleCatalog.ResolveDensity(
                projectType,
                state.ProjectInfo.BuildingCategory,
                floor,
                state.ProjectInfo.FireResistanceLevel,
                state.ProjectInfo.FireClassification,
                state.ProjectInfo.FloorCount);
            var people = ResolveEvacuationPeople(row, actualArea, density, projectType);
            // Required width can only be computed when the density entry uses a per-hundred-person
            // index with a positive value.
            var requiredWidthComparable = density.UsesHundredPersonWidth && density.WidthPerHundred > 0;
            // Example: 180 people at 0.65 m per hundred gives 1.8 × 0.65 = 1.17 m. Zero people or
            // a non-comparable density gives 0.
            var widthCalculationBase = people <= 0 || !requiredWidthComparable
                ? 0
                : Math.Round((double)people / 100 * density.WidthPerHundred, 2);
            // Text typed by the user always wins. Otherwise the value depends on the density
            // entry. Entries without per-hundred widths get the residential minimum-net-width
            // note. Comparable entries get the computed width, and the rest get "-".
            var designWidthExpression = string.IsNullOrWhiteSpace(row.DesignWidthExpression)
                ? !density.UsesHundredPersonWidth
                    ? "住宅按最小净宽校核"
                    : !requiredWidthComparable
                        ? "-"
                        : widthCalculationBase.ToString("0.##", CultureInfo.InvariantCulture)
                : row.DesignWidthExpression.Trim();
            rows.Add(new EvacuationCalcComputedRow
            {
                Floor = floor,
                FireCompartmentNo = fireCompartmentNo,
                ProjectType = projectType,
                OccupantAreaPerPerson = density.OccupantAreaPerPerson,
                ActualArea = actualArea,
                StandardArea = rule.FireCompartmentAreaLimit,
                People = people,
                WidthPerHundred = density.WidthPerHundred,
                RequiredWidth = widthCalculationBase,
                DesignWidthExpression = designWidthExpression,
                DensityNotes = density.Notes
            });
        }

        return rows;
    }

    /// <summary>
    /// Precedence: fixed-seat occupancy with an entered head count gets a 10% allowance. Otherwise
    /// an entered count is used as is. Without one, the count is derived from area and density.
    /// </summary>
    private static int ResolveEvacuationPeople(EvacuationCalcRow row, double actualArea, AutoCadSmartSingleBuildingRuleCatalog.DensityRuleEntry density, string function)
    {
        if (row == null)
        {
            return 0;
        }

        if (IsFixedSeatFunction(function) && row.People > 0)
        {
            // Decimal arithmetic avoids floating error before rounding up. 300 seats give 330, and
            // 7 seats give 7.7, which becomes 8.
            return (int)Math.Ceiling(row.People * 1.1m);
        }

        if (row.People > 0)
        {
            return row.People;
        }

        if (actualArea <= 0 || density == null || density.OccupantAreaPerPerson <= 0)
        {
            return 0;
        }

        // Rounds up so a partial person counts as one. For example, 95 m² at 9 m² per person gives
        // 10.56, which becomes 11.
        return (int)Math.Ceiling(actualArea / density.OccupantAreaPerPerson);
    }

    /// <summary>
    /// Substring match against theatre, cinema, auditorium, gymnasium, multi-function hall and
    /// audience hall keywords. Any function name containing one of them qualifies.
    /// </summary>
    private static bool IsFixedSeatFunction(string function)
    {
        if (string.IsNullOrWhiteSpace(function))
        {
            return false;
        }

        var value = function.Trim();
        return value.IndexOf("剧场", StringComparison.OrdinalIgnoreCase) >= 0
               || value.IndexOf("电影院", StringComparison.OrdinalIgnoreCase) >= 0
               || value.IndexOf("礼堂", StringComparison.OrdinalIgnoreCase) >= 0
               || value.IndexOf("体育馆", StringComparison.OrdinalIgnoreCase) >= 0
               || value.IndexOf("多功能厅", StringComparison.OrdinalIgnoreCase) >= 0
               || value.IndexOf("观众厅", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Lays out the table downward from basePoint. A title band comes first, then a header row,
    /// then one variable-height row per computed row, with numbered notes below. Everything is
    /// committed in one transaction.
    /// </summary>
    private void DrawCalculationTable(IReadOnlyList<EvacuationCalcComputedRow> rows, RuleResult rule, Point3d basePoint)
    {
        // The column widths sum to 20100 drawing units. Their order must match both headers and
        // the values array below.
        var columnWidths = new[] { 2200.0, 2600.0, 2400.0, 3100.0, 3300.0, 1500.0, 2200.0, 2800.0 };
        var headers = new[]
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

        const double headerRowHeight = 1800;
        const double dataRowHeight = 1100;
        const double titleHeight = 1200;
        var totalWidth = columnWidths.Sum();
        var startY = basePoint.Y;
        var startX = basePoint.X;

        using (Application.DocumentManager.MdiActiveDocument.LockDocument())
        {
            using var tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction();
            var blockTable = (BlockTable)tr.GetObject(Application.DocumentManager.MdiActiveDocument.Database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            // The title cell spans the full table width and uses colour index 7.
            AppendCell(modelSpace, tr, startX, startY - titleHeight, startX + totalWidth, startY, TableLayerName, 7);
            AppendCenteredText(modelSpace, tr, "消防疏散统计表", startX, startY - titleHeight, totalWidth, titleHeight, 650);
            startY -= titleHeight;

            // Despite its name, currentY holds the running x coordinate of each cell's left edge.
            // It restarts at startX for every row.
            var currentY = startX;
            for (var i = 0; i < headers.Length; i++)
            {
                AppendCell(modelSpace, tr, currentY, startY - headerRowHeight, currentY + columnWidths[i], startY, TableLayerName, 7);
                // Long headers are split before the unit so they fit the 1800-unit header height.
                AppendCenteredText(modelSpace, tr, BreakHeader(headers[i]), currentY, startY - headerRowHeight, columnWidths[i], headerRowHeight, TableTextHeight);
                currentY += columnWidths[i];
            }

            startY -= headerRowHeight;

            foreach (var row in rows)
            {
                // Each value is wrapped to its column's width using its position in the array.
                // Reordering these entries would pair text with the wrong column.
                var values = new[]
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
                // The row grows past dataRowHeight when wrapped text needs it, and every cell in
                // the row shares that height.
                var currentRowHeight = CalculateRowHeight(values, columnWidths, TableTextHeight, dataRowHeight);

                currentY = startX;
                for (var i = 0; i < values.Length; i++)
                {
                    AppendCell(modelSpace, tr, currentY, startY - currentRowHeight, currentY + columnWidths[i], startY, TableLayerName, 7);
                    AppendCenteredText(modelSpace, tr, values[i], currentY, startY - currentRowHeight, columnWidths[i], currentRowHeight, TableTextHeight);
                    currentY += columnWidths[i];
                }

                startY -= currentRowHeight;
            }

            var noteValues = BuildRuleNotes(rule, rows.Count);
            // The notes start 250 units below the last row's bottom edge.
            var noteY = startY - (0.25 * 1000);
            for (var index = 0; index < noteValues.Count; index++)
            {
                var noteText = new MText
                {
                    Location = new Point3d(startX, noteY, 0),
                    Width = totalWidth,
                    TextHeight = 380,
                    Attachment = AttachmentPoint.TopLeft,
                    Layer = TableTextLayerName,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, 7),
                    Contents = $"{(index + 1).ToString(CultureInfo.InvariantCulture)}、{noteValues[index]}"
                };
                modelSpace.AppendEntity(noteText);
                tr.AddNewlyCreatedDBObject(noteText, true);
                // Each note's vertical advance is its real MText height, but at least 760, plus a
                // 120 gap. Reading ActualHeight only works after the entity has been appended.
                noteY -= Math.Max(noteText.ActualHeight, 0.76 * 1000) + 120;
            }

            tr.Commit();
        }
    }

    /// <summary>
    /// Keeps the trimmed, non-blank rule notes and falls back to a single generic note when none
    /// remain. It then always appends two more notes, one with the row count and clause reference
    /// and one summarising the linked project parameters.
    /// </summary>
    private static List<string> BuildRuleNotes(RuleResult rule, int rowCount)
    {
        var notes = new List<string>();
        foreach (var item in rule.Notes ?? new List<string>())
        {
            if (!string.IsNullOrWhiteSpace(item))
            {
                notes.Add(item.Trim());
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
    /// Inserts a line break before the unit in the four long header captions. Any other header is
    /// returned unchanged and untrimmed.
    /// </summary>
    private static string BreakHeader(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Trim() switch
        {
            "实际防火分区面积(m²)" => "实际防火分区面积\n(m²)",
            "规范要求防火分区面积(m²)" => "规范要求防火分区面积\n(m²)",
            "百人疏散指标(m/百人)" => "百人疏散指标\n(m/百人)",
            "设计疏散宽度(m)" => "设计疏散宽度\n(m)",
            _ => value
        };
    }

    /// <summary>
    /// Builds a three-line label with the measured distance, the code limit (or "-" when the limit
    /// is not positive) and the clause number.
    /// </summary>
    private static string BuildPathLabel(double actualDistanceMeters, RuleResult rule)
    {
        return "实际距离: " + actualDistanceMeters.ToString("0.##", CultureInfo.InvariantCulture) + "m" + Environment.NewLine +
               "规范距离: " + FormatRequirementValue(rule.DistanceLimit, "m") + Environment.NewLine +
               "条文号: " + rule.ClauseNumber;
    }

    /// <summary>
    /// Zero or negative limits display as "-". Positive values keep at most two decimals followed
    /// by the unit.
    /// </summary>
    private static string FormatRequirementValue(double value, string unit)
    {
        if (value <= 0)
        {
            return "-";
        }

        return value.ToString("0.##", CultureInfo.InvariantCulture) + unit;
    }

    /// <summary>
    /// With an automatic extinguishing system and a positive limit, the doubled limit is shown in
    /// brackets. For example, 2500 displays as "2500(5000)".
    /// </summary>
    private static string FormatAreaLimitDisplay(double baseLimit, bool hasAutoExtinguishingSystem)
    {
        var baseText = baseLimit.ToString("0.##", CultureInfo.InvariantCulture);
        if (!hasAutoExtinguishingSystem || baseLimit <= 0)
        {
            return baseText;
        }

        return baseText + "(" + Math.Round(baseLimit * 2, 2).ToString("0.##", CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>
    /// Returns the picked points in order. Cancelling the first pick returns an empty list.
    /// Pressing Enter later ends the path and keeps the points so far, but any other non-OK status
    /// clears them all.
    /// </summary>
    private static List<Point3d> PromptForPathPoints(Editor editor)
    {
        var points = new List<Point3d>();
        var startResult = editor.GetPoint("\n请选择疏散路径起点: ");
        if (startResult.Status != PromptStatus.OK)
        {
            return points;
        }

        points.Add(startResult.Value);
        var basePoint = startResult.Value;

        while (true)
        {
            // The last picked point is used as the base point, so the cursor shows a rubber-band
            // line from it.
            var options = new PromptPointOptions("\n请选择下一个路径点，回车结束: ")
            {
                AllowNone = true,
                UseBasePoint = true,
                BasePoint = basePoint
            };
            var result = editor.GetPoint(options);
            if (result.Status == PromptStatus.None)
            {
                break;
            }

            if (result.Status != PromptStatus.OK)
            {
                points.Clear();
                break;
            }

            basePoint = result.Value;
            points.Add(basePoint);
        }

        return points;
    }

    /// <summary>
    /// Walks the segments until the accumulated length reaches halfLength, then interpolates within
    /// that segment. For points (0,0), (10,0), (10,10) and halfLength 12, the first segment gives
    /// 10 and the second gives ratio 0.2, so the result is (10,2). Z is forced to 0.
    /// </summary>
    private static Point3d GetPolylineMidPoint(IReadOnlyList<Point3d> points, double halfLength)
    {
        var accumulated = 0.0;
        for (var i = 1; i < points.Count; i++)
        {
            var start = points[i - 1];
            var end = points[i];
            var segmentLength = start.DistanceTo(end);
            if (accumulated + segmentLength >= halfLength && segmentLength > 0)
            {
                var ratio = (halfLength - accumulated) / segmentLength;
                return new Point3d(
                    start.X + (end.X - start.X) * ratio,
                    start.Y + (end.Y - start.Y) * ratio,
                    0);
            }

            accumulated += segmentLength;
        }

        // Reached only if halfLength exceeds the walked length or the qualifying segment has zero
        // length. In that case the middle vertex is used.
        return points[points.Count / 2];
    }

    /// <summary>
    /// Reads the entities of the current space on the target layers while the document is locked.
    /// It then derives rooms, room assignments, rule findings and geometry checks from them, in
    /// that order, and bundles everything with the project info into one payload.
    /// </summary>
    private AiReviewPayload BuildAiReviewPayload(SingleBuildingState state)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document == null)
        {
            throw new InvalidOperationException("当前没有可用图纸。");
        }

        var targetLayers = ResolveAiReviewLayerNames(state.AiReview, document);
        // The definition layer and the two evacuation layers are added on top of the user's
        // selection, so plugin-drawn content is included in the review.
        targetLayers.Add(AiReviewDefinitionLayerName);
        targetLayers.Add(EvacuationLayerName);
        targetLayers.Add(EvacuationTextLayerName);
        var layerRoles = BuildAiReviewLayerRoles(state.AiReview);
        var entities = new List<AiReviewEntity>();
        var layerCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        using (document.LockDocument())
        {
            using var tr = document.Database.TransactionManager.StartTransaction();
            // If the current space is not a block table record, an empty payload is returned and
            // the transaction is disposed without committing.
            var space = tr.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
            if (space == null)
            {
                return new AiReviewPayload();
            }

            foreach (ObjectId id in space)
            {
                // Erased entities, non-entities and entities without a layer name are skipped.
                if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity entity ||
                    entity.IsErased ||
                    string.IsNullOrWhiteSpace(entity.Layer))
                {
                    continue;
                }

                if (targetLayers.Count > 0 && !targetLayers.Contains(entity.Layer))
                {
                    continue;
                }

                var aiEntity = BuildAiReviewEntity(entity, tr);
                if (aiEntity == null)
                {
                    continue;
                }

                aiEntity.layer_role = ResolveAiReviewLayerRole(aiEntity.Layer, layerRoles);
                // Each entity gets its layer role and measured metrics before being stored. The
                // room and rule steps below read these values.
                ApplyAiReviewMeasuredMetrics(aiEntity);
                entities.Add(aiEntity);
                layerCounts[aiEntity.Layer] = layerCounts.TryGetValue(aiEntity.Layer, out var count) ? count + 1 : 1;

                // Collection stops after 12000 entities, so the layer counts cover only the
                // entities actually collected.
                if (entities.Count >= 12000)
                {
                    break;
                }
            }

            tr.Commit();
        }

        var specialDefinitions = (state.AiReview?.SpecialDefinitions ?? new List<AiReviewSpecialDefinition>())
            .Where(item => item != null)
            .ToList();
        var rule = ResolveRule(state);
        var computedRows = BuildComputedRows(state);
        // Rooms are built from the collected entities and then written back onto them. This
        // happens before the rule findings, which receive the updated entities.
        var rooms = BuildAiReviewEnclosedRooms(entities, specialDefinitions);
        ApplyRoomAssignments(entities, rooms);
        var localRuleFindings = BuildLocalRuleFindings(state, rule, entities, specialDefinitions);
        // Geometry checks take the rule findings as input, so they must be computed afterwards.
        var checks = BuildLocalGeometryChecks(entities, specialDefinitions, localRuleFindings, rule);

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
                .Select(item => new AiReviewLayerCount { Layer = item.Key, Count = item.Value })
                .ToList(),
            LocalChecks = checks,
            building_model = BuildAiReviewBuildingModel(state, rule, computedRows, entities, rooms, specialDefinitions, checks, localRuleFindings),
            dimension_judgement_summary = BuildDimensionJudgementSummary(entities),
            local_rule_findings = localRuleFindings,
            enclosed_rooms = rooms,
            special_definitions = specialDefinitions,
            Entities = entities
        };
    }

    /// <summary>
    /// The explanation text tells the AI that dimension_judgement_allowed means the plugin has
    /// already measured the geometry. It says this is unrelated to whether an entity is closed, a
    /// block or loose lines.
    /// </summary>
    private static AiReviewMeta BuildAiReviewMeta()
    {
        return new AiReviewMeta
        {
            rule_explain = "dimension_judgement_allowed = true 代表插件已完成几何测量，AI可读取measured_metrics进行审查；该标识与图元是否闭合、是块还是线条无关。"
        };
    }

    /// <summary>
    /// Builds the semantic building model the AI is told to read first, with Entities as backing
    /// evidence. Null collections become empty lists, and doors, windows, stairs and walls are
    /// filtered from the entities by their role names.
    /// </summary>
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
    /// Builds one compartment per floor with a positive area, and the ids follow the floor index.
    /// For example, FloorAreas [1200, 0, 800] yields FC-1 and FC-3.
    /// </summary>
    private static List<AiReviewFireCompartmentModel> BuildAiReviewFireCompartments(SingleBuildingState state, RuleResult rule)
    {
        var result = new List<AiReviewFireCompartmentModel>();
        var floorAreas = state?.ProjectInfo?.FloorAreas ?? new List<double>();
        var limit = rule?.FireCompartmentAreaLimit ?? 0;
        for (var i = 0; i < floorAreas.Count; i++)
        {
            var actual = Math.Max(0, floorAreas[i]);
            if (actual <= 0)
            {
                continue;
            }

            result.Add(new AiReviewFireCompartmentModel
            {
                id = $"FC-{(i + 1).ToString(CultureInfo.InvariantCulture)}",
                floor = $"第{(i + 1).ToString(CultureInfo.InvariantCulture)}层",
                actual_area_m2 = Math.Round(actual, 3),
                required_limit_m2 = Math.Round(limit, 3),
                status = limit > 0 && actual <= limit ? "PASS" : "FAIL",
                standard_code = rule?.ClauseNumber,
                standard_content = rule?.ClauseTitle,
                source = "ProjectInfo.FloorAreas"
            });
        }

        return result;
    }
}
