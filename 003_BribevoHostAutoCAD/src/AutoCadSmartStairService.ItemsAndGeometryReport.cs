/*
 * Writes a readable dump of drawing geometry and manages the list of stair items.
 * AppendEntityGeometryReport walks an entity, and any block it references, with an accumulated
 * transform. As it goes it fills shared segment, point and type-count collections. The summary,
 * segment and point section writers then print those collections. The stair-item methods copy and
 * clean lists with Normalize, number new items, convert between items and profiles, and insert
 * checked items as details through StairRenderer. StairDataStore reads and writes items, profiles,
 * templates and the next insertion point as JSON files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.Script.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Bribevo.Core;
using CadPoint = Bribevo.Cad.Abstractions.CadPoint;
using AcadDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using AcadEditor = Autodesk.AutoCAD.EditorInput.Editor;
using AcadLine = Autodesk.AutoCAD.DatabaseServices.Line;
using AcadText = Autodesk.AutoCAD.DatabaseServices.DBText;
using AcadColor = Autodesk.AutoCAD.Colors.Color;
using AcadArc = Autodesk.AutoCAD.DatabaseServices.Arc;
using AcadTable = Autodesk.AutoCAD.DatabaseServices.Table;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartStairService
    {
        /// <summary>
        /// Prints one header line per entity, then details for its type, and adds records to
        /// segments, points and typeCounter. Those three collections are not null-checked, so
        /// callers must pass them in. transform maps the entity's own coordinates into the
        /// outermost drawing space, and depth sets both the indent and the recursion limit.
        /// </summary>
        private static void AppendEntityGeometryReport(
            StringBuilder builder,
            Transaction transaction,
            Entity entity,
            Matrix3d transform,
            int depth,
            string path,
            List<GeometrySegmentRecord> segments,
            List<GeometryPointRecord> points,
            Dictionary<string, int> typeCounter)
        {
            // Depths 0 through 6 are reported and deeper ones return silently, which bounds
            // recursion through nested block references.
            if (builder == null || transaction == null || entity == null || depth > 6)
            {
                return;
            }

            var typeName = entity.GetType().Name;
            int currentCount;
            // The count is raised before any type dispatch, so every entity that passes the guard
            // is counted once. That includes block references and unknown types. Two Line entities
            // give "Line: 2" in the summary.
            typeCounter[typeName] = typeCounter.TryGetValue(typeName, out currentCount)
                ? currentCount + 1
                : 1;

            // Two spaces per level, so a child of a block inserted at depth 1 (depth 2) is
            // indented four spaces.
            var indent = new string(' ', depth * 2);
            builder.Append(indent);
            builder.Append("- ");
            builder.Append(path);
            builder.Append(" | ");
            builder.Append(typeName);
            builder.Append(" | Layer=");
            builder.Append(entity.Layer ?? string.Empty);
            builder.Append(" | Handle=");
            builder.Append(entity.Handle.ToString());
            builder.AppendLine();

            // A line becomes one straight segment with ExtraValue 0 and two point records, all in
            // transformed coordinates.
            var line = entity as Line;
            if (line != null)
            {
                var start = line.StartPoint.TransformBy(transform);
                var end = line.EndPoint.TransformBy(transform);
                builder.AppendLine(indent + "  Start=" + FormatPoint(start) + "  End=" + FormatPoint(end));
                segments.Add(new GeometrySegmentRecord(path, entity.Layer, typeName, start, end, 0, false));
                points.Add(new GeometryPointRecord(path, "Start", start));
                points.Add(new GeometryPointRecord(path, "End", end));
                return;
            }

            var polyline = entity as Polyline;
            if (polyline != null)
            {
                builder.AppendLine(indent + "  Closed=" + polyline.Closed + "  Vertices=" + polyline.NumberOfVertices.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // A closed polyline gets one segment per vertex, the last one wrapping back to
                // vertex 0. An open one gets one fewer: 4 vertices give 3 segments open and 4
                // closed. With no vertices the count is 0 or -1, so the segment loop does not run.
                var segmentCount = polyline.Closed
                    ? polyline.NumberOfVertices
                    : polyline.NumberOfVertices - 1;

                for (var index = 0; index < polyline.NumberOfVertices; index++)
                {
                    var point = polyline.GetPoint2dAt(index);
                    // The 2D vertex is placed at Z = 0 and only then passed through transform.
                    var transformed = new Point3d(point.X, point.Y, 0.0).TransformBy(transform);
                    var bulge = polyline.GetBulgeAt(index);
                    builder.AppendLine(indent + "  V" + index.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "=" + FormatPoint(transformed) + "  Bulge=" + bulge.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                    points.Add(new GeometryPointRecord(path, "Vertex" + index.ToString("00", System.Globalization.CultureInfo.InvariantCulture), transformed));
                }

                for (var index = 0; index < segmentCount; index++)
                {
                    // The modulo only wraps on the closing segment of a closed polyline. With 4
                    // vertices, index 3 pairs with vertex 0.
                    var nextIndex = (index + 1) % polyline.NumberOfVertices;
                    var startPoint = polyline.GetPoint2dAt(index);
                    var endPoint = polyline.GetPoint2dAt(nextIndex);
                    var transformedStart = new Point3d(startPoint.X, startPoint.Y, 0.0).TransformBy(transform);
                    var transformedEnd = new Point3d(endPoint.X, endPoint.Y, 0.0).TransformBy(transform);
                    // The bulge stored at the start vertex describes the segment to the next
                    // vertex. Any magnitude above 1e-9 marks the segment curved, and its path gets
                    // a suffix such as ".S02".
                    var bulge = polyline.GetBulgeAt(index);
                    segments.Add(new GeometrySegmentRecord(
                        path + ".S" + index.ToString("00", System.Globalization.CultureInfo.InvariantCulture),
                        entity.Layer,
                        typeName,
                        transformedStart,
                        transformedEnd,
                        bulge,
                        Math.Abs(bulge) > 1e-9));
                }

                return;
            }

            var arc = entity as Autodesk.AutoCAD.DatabaseServices.Arc;
            if (arc != null)
            {
                var center = arc.Center.TransformBy(transform);
                var start = arc.StartPoint.TransformBy(transform);
                var end = arc.EndPoint.TransformBy(transform);
                builder.AppendLine(indent + "  Center=" + FormatPoint(center) + "  Radius=" + arc.Radius.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                builder.AppendLine(indent + "  Start=" + FormatPoint(start) + "  End=" + FormatPoint(end));
                // Unlike polyline segments, whose ExtraValue is a bulge, an arc stores its radius
                // there. The segment section prints that radius after "Curved=".
                segments.Add(new GeometrySegmentRecord(path, entity.Layer, typeName, start, end, arc.Radius, true));
                points.Add(new GeometryPointRecord(path, "Center", center));
                points.Add(new GeometryPointRecord(path, "Start", start));
                points.Add(new GeometryPointRecord(path, "End", end));
                return;
            }

            // A circle has no start or end, so it yields only a center point and no segment.
            var circle = entity as Autodesk.AutoCAD.DatabaseServices.Circle;
            if (circle != null)
            {
                var center = circle.Center.TransformBy(transform);
                builder.AppendLine(indent + "  Center=" + FormatPoint(center) + "  Radius=" + circle.Radius.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                points.Add(new GeometryPointRecord(path, "Center", center));
                return;
            }

            var text = entity as DBText;
            if (text != null)
            {
                var position = text.Position.TransformBy(transform);
                builder.AppendLine(indent + "  Text=\"" + (text.TextString ?? string.Empty) + "\"  Pos=" + FormatPoint(position));
                points.Add(new GeometryPointRecord(path, "TextPos", position));
                return;
            }

            // The contents go through NormalizeDumpText so that paragraph breaks do not split the
            // dump line.
            var mtext = entity as MText;
            if (mtext != null)
            {
                var location = mtext.Location.TransformBy(transform);
                builder.AppendLine(indent + "  Text=\"" + NormalizeDumpText(mtext.Contents) + "\"  Pos=" + FormatPoint(location));
                points.Add(new GeometryPointRecord(path, "MTextPos", location));
                return;
            }

            // A block reference prints its name, transformed position and rotation, then recurses
            // into the entities of its definition.
            var blockReference = entity as BlockReference;
            if (blockReference != null)
            {
                var blockName = ResolveBlockName(transaction, blockReference);
                var position = blockReference.Position.TransformBy(transform);
                builder.AppendLine(indent + "  Block=" + blockName + "  Pos=" + FormatPoint(position) + "  Rot=" + blockReference.Rotation.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                var definition = transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                if (definition == null)
                {
                    return;
                }

                // BlockTransform is applied first, taking definition coordinates to the
                // reference's space, and the outer transform after it. Composing in this order at
                // each level lets entities in nested blocks end up in outermost coordinates.
                var combinedTransform = transform * blockReference.BlockTransform;
                // childIndex rises only for objects that open as entities, so the paths ".B01",
                // ".B02" number the entity children alone.
                var childIndex = 0;
                foreach (ObjectId childId in definition)
                {
                    var child = transaction.GetObject(childId, OpenMode.ForRead, false) as Entity;
                    if (child == null)
                    {
                        continue;
                    }

                    childIndex++;
                    AppendEntityGeometryReport(
                        builder,
                        transaction,
                        child,
                        combinedTransform,
                        depth + 1,
                        path + ".B" + childIndex.ToString("00", System.Globalization.CultureInfo.InvariantCulture),
                        segments,
                        points,
                        typeCounter);
                }
                return;
            }

            // Types not handled above fall back to their geometric extents. Each corner is
            // transformed on its own. Reading extents can throw, which the catch turns into an
            // "Unavailable" line.
            try
            {
                var extents = entity.GeometricExtents;
                builder.AppendLine(indent + "  ExtentsMin=" + FormatPoint(extents.MinPoint.TransformBy(transform)) + "  ExtentsMax=" + FormatPoint(extents.MaxPoint.TransformBy(transform)));
            }
            catch
            {
                builder.AppendLine(indent + "  Extents=Unavailable");
            }
        }

        /// <summary>
        /// Prints the type counts sorted by name, ignoring case, then the segment and point totals.
        /// Finally it prints an X/Y bounding rectangle over every recorded point, including arc and
        /// circle centers.
        /// </summary>
        private static void AppendSummarySection(
            StringBuilder builder,
            Dictionary<string, int> typeCounter,
            List<GeometrySegmentRecord> segments,
            List<GeometryPointRecord> points)
        {
            builder.AppendLine();
            builder.AppendLine("==== 统计摘要 ====");
            foreach (var pair in typeCounter.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
            {
                builder.AppendLine(pair.Key + ": " + pair.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            builder.AppendLine("扁平线段数: " + segments.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            builder.AppendLine("角点记录数: " + points.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Min and Max throw on an empty sequence, so the range line is written only when
            // points exist.
            if (points.Count > 0)
            {
                var minX = points.Min(item => item.Position.X);
                var minY = points.Min(item => item.Position.Y);
                var maxX = points.Max(item => item.Position.X);
                var maxY = points.Max(item => item.Position.Y);
                builder.AppendLine("整体范围: Min=" + FormatPoint(new Point3d(minX, minY, 0)) + "  Max=" + FormatPoint(new Point3d(maxX, maxY, 0)));
            }
        }

        /// <summary>
        /// Lists segments numbered from 001. Curved ones append ExtraValue, which is a bulge for
        /// polyline segments and a radius for arcs. An empty list prints a single placeholder line.
        /// </summary>
        private static void AppendSegmentSection(StringBuilder builder, List<GeometrySegmentRecord> segments)
        {
            builder.AppendLine();
            builder.AppendLine("==== 扁平线段清单 ====");
            if (segments.Count == 0)
            {
                builder.AppendLine("(无)");
                return;
            }

            for (var index = 0; index < segments.Count; index++)
            {
                var segment = segments[index];
                builder.AppendLine(
                    (index + 1).ToString("000", System.Globalization.CultureInfo.InvariantCulture)
                    + " | " + segment.Path
                    + " | " + (segment.Layer ?? string.Empty)
                    + " | " + segment.EntityType
                    + " | " + FormatPoint(segment.Start)
                    + " -> " + FormatPoint(segment.End)
                    + (segment.IsCurved ? " | Curved=" + segment.ExtraValue.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : string.Empty));
            }
        }

        /// <summary>
        /// Lists point records numbered from 001 with their path and role, such as "Vertex03" or
        /// "Center". An empty list prints the same placeholder as the segment section.
        /// </summary>
        private static void AppendPointSection(StringBuilder builder, List<GeometryPointRecord> points)
        {
            builder.AppendLine();
            builder.AppendLine("==== 扁平角点清单 ====");
            if (points.Count == 0)
            {
                builder.AppendLine("(无)");
                return;
            }

            for (var index = 0; index < points.Count; index++)
            {
                var point = points[index];
                builder.AppendLine(
                    (index + 1).ToString("000", System.Globalization.CultureInfo.InvariantCulture)
                    + " | " + point.Path
                    + " | " + point.Role
                    + " | " + FormatPoint(point.Position));
            }
        }

        /// <summary>
        /// Opens the same definition record the caller reads afterwards. It returns an empty name
        /// on null input or on any exception, so the dump line is still written.
        /// </summary>
        private static string ResolveBlockName(Transaction transaction, BlockReference blockReference)
        {
            if (transaction == null || blockReference == null)
            {
                return string.Empty;
            }

            try
            {
                var record = transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                return record?.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// "\P" is the MText paragraph code. It and any CR or LF become spaces, and the ends are
        /// trimmed. Null input yields an empty string.
        /// </summary>
        private static string NormalizeDumpText(string text)
        {
            return (text ?? string.Empty)
                .Replace("\\P", " ")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
        }

        /// <summary>
        /// Uses invariant culture with at most three decimals and no trailing zeros, so (1.23456,
        /// 2, 0) prints as "(1.235,2,0)".
        /// </summary>
        private static string FormatPoint(Point3d point)
        {
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "({0:0.###},{1:0.###},{2:0.###})",
                point.X,
                point.Y,
                point.Z);
        }

        /// <summary>
        /// Returns a fresh item with fixed default dimensions, checked, and stamped with the
        /// current local time.
        /// </summary>
        public AutoCadSmartStairService.StairItem CreateDefaultItem()
        {
            return new AutoCadSmartStairService.StairItem
            {
                StairNo = "LT-01",
                StairType = "双跑楼梯",
                FloorHeight = 3300,
                StairWidth = 1100,
                TreadDepth = 280,
                RiserHeight = 150,
                TreadCount = 10,
                LandingWidth = 1200,
                BeamWidth = 200,
                BeamHeight = 300,
                IsChecked = true,
                UpdatedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
        }

        /// <summary>
        /// Normalize builds new item objects, so the caller's list and items are left unchanged.
        /// The returned list holds the cleaned copies plus the new item, and that is also the list
        /// passed to SaveItems.
        /// </summary>
        public List<AutoCadSmartStairService.StairItem> AddDefaultItem(List<AutoCadSmartStairService.StairItem> items)
        {
            var normalized = Normalize(items);
            var next = CreateDefaultItem();
            next.StairNo = BuildNextNo(normalized);
            normalized.Add(next);
            SaveItems(normalized);
            return normalized;
        }

        /// <summary>
        /// Only checked items with a non-blank number are inserted, ordered by number using
        /// ordinal, case-insensitive comparison. Zero-padded numbers such as "LT-02" therefore sort
        /// in numeric order, but "LT-10" would come before "LT-2".
        /// </summary>
        public int InsertCheckedDetails(List<AutoCadSmartStairService.StairItem> items)
        {
            var checkedItems = Normalize(items)
                .Where(item => item.IsChecked && !string.IsNullOrWhiteSpace(item.StairNo))
                .OrderBy(item => item.StairNo, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (checkedItems.Count == 0)
            {
                _environment.MessageService.WriteMessage("没有勾选可插入的楼梯。");
                return 0;
            }

            // The stored point, which is null when none was saved, is offered as the default
            // answer to the point prompt.
            var nextInsertPoint = _store.LoadNextInsertPoint();
            var basePoint = _environment.DraftingService.PromptForPoint("请选择楼梯详图插入基点", nextInsertPoint);
            // The cast to object forces a reference comparison with null, bypassing any equality
            // operator CadPoint may define. A null point returns 0 without drawing anything.
            if ((object)basePoint == null)
            {
                return 0;
            }

            // The picked point is flattened to Z = 0 before the details are drawn.
            var insertCount = StairRenderer.InsertDetails(checkedItems, new Point3d(basePoint.X, basePoint.Y, 0));
            _environment.MessageService.WriteMessage("智慧楼梯详图插入完成，共 " + insertCount + " 组。");

            // The layout is computed and the next base point saved only when something was
            // inserted. A run that inserts nothing leaves the stored point unchanged.
            if (insertCount > 0)
            {
                var layout = StairRenderer.CalculateLayoutResult(checkedItems, new Point3d(basePoint.X, basePoint.Y, 0), insertCount);
                _store.SaveNextInsertPoint(new CadPoint(layout.NextBasePoint.X, layout.NextBasePoint.Y));
                _environment.MessageService.WriteMessage(
                    "行数: " + layout.TotalRows + Environment.NewLine +
                    "总高: " + Math.Round(layout.TotalHeight).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + Environment.NewLine +
                    "建议下一基点: " + Math.Round(layout.NextBasePoint.X).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "," + Math.Round(layout.NextBasePoint.Y).ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            }

            return insertCount;
        }

        /// <summary>
        /// The profile is normalized first. Its run type is turned into the item's type name, and
        /// its rest-platform depth becomes the item's landing width. The number is always "LT-01".
        /// </summary>
        private static AutoCadSmartStairService.StairItem CreateItemFromProfile(AutoCadSmartStairProfile profile)
        {
            profile = AutoCadSmartStairProfile.Normalize(profile);
            return new AutoCadSmartStairService.StairItem
            {
                StairNo = "LT-01",
                StairType = GetStairTypeName(profile.RunType),
                FloorHeight = profile.TotalFloorHeight,
                StairWidth = profile.StairWidth,
                TreadDepth = profile.TreadDepth,
                RiserHeight = profile.RiserHeight,
                TreadCount = profile.TreadCount,
                LandingWidth = profile.RestPlatformDepth,
                BeamWidth = profile.BeamWidth,
                BeamHeight = profile.BeamHeight,
                IsChecked = true,
                UpdatedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
        }

        /// <summary>
        /// Normalize drops a null item or one with a blank number. In that case a default item from
        /// a service built with a null argument is used instead.
        /// </summary>
        private static AutoCadSmartStairProfile CreateProfileFromItem(AutoCadSmartStairService.StairItem item)
        {
            var normalized = Normalize(new List<AutoCadSmartStairService.StairItem> { item });
            var first = normalized.FirstOrDefault() ?? new AutoCadSmartStairService(null).CreateDefaultItem();
            return AutoCadSmartStairProfile.Normalize(new AutoCadSmartStairProfile
            {
                RunType = first.StairType.Contains("剪刀") ? "剪刀梯" : first.StairType.Contains("单跑") ? "单跑" : "双跑",
                TotalFloorHeight = first.FloorHeight,
                StairWidth = first.StairWidth,
                TreadDepth = first.TreadDepth,
                RiserHeight = first.RiserHeight,
                TreadCount = first.TreadCount > 0 ? first.TreadCount : 10,
                RestPlatformDepth = first.LandingWidth,
                FloorPlatformDepth = first.LandingWidth,
                BeamWidth = first.BeamWidth,
                BeamHeight = first.BeamHeight,
                UpdatedTime = first.UpdatedTime
            });
        }

        /// <summary>
        /// Comparison is on trimmed text and ignores case. Any other value, including null or
        /// empty, maps to the double-run name.
        /// </summary>
        private static string GetStairTypeName(string runType)
        {
            var normalized = (runType ?? string.Empty).Trim();
            if (string.Equals(normalized, "单跑", StringComparison.OrdinalIgnoreCase)) return "单跑楼梯";
            if (string.Equals(normalized, "剪刀梯", StringComparison.OrdinalIgnoreCase)) return "剪刀楼梯";
            return "双跑楼梯";
        }

/// <summary>
/// Returns a new list of copies. Null items and items with blank numbers are dropped, and numbers
/// and types are trimmed. Non-positive, NaN or infinite dimensions take defaults, and TreadCount is
/// at least 2: 0 becomes 10, while 1 stays 1 in Sanitize and is then raised to 2. Every missing
/// timestamp gets the same "now" value.
/// </summary>
private static List<AutoCadSmartStairService.StairItem> Normalize(List<AutoCadSmartStairService.StairItem> items)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return (items ?? new List<AutoCadSmartStairService.StairItem>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.StairNo))
                .Select(item => new AutoCadSmartStairService.StairItem
                {
                    StairNo = (item.StairNo ?? string.Empty).Trim(),
                    StairType = string.IsNullOrWhiteSpace(item.StairType) ? "双跑楼梯" : item.StairType.Trim(),
                    FloorHeight = Sanitize(item.FloorHeight, 3300),
                    StairWidth = Sanitize(item.StairWidth, 1100),
                    TreadDepth = Sanitize(item.TreadDepth, 280),
                    RiserHeight = Sanitize(item.RiserHeight, 150),
                    TreadCount = Math.Max((int)Sanitize(item.TreadCount, 10), 2),
                    LandingWidth = Sanitize(item.LandingWidth, 1200),
                    BeamWidth = Sanitize(item.BeamWidth, 200),
                    BeamHeight = Sanitize(item.BeamHeight, 300),
                    IsChecked = item.IsChecked,
                    UpdatedTime = string.IsNullOrWhiteSpace(item.UpdatedTime) ? now : item.UpdatedTime
                })
                .ToList();
        }

        /// <summary>
        /// After normalizing, beam size and slab thicknesses are overwritten with fixed values
        /// whatever the input profile held. The beam height here is 400, while the default item
        /// uses 300.
        /// </summary>
        private static AutoCadSmartStairProfile EnforceSectionDefaults(AutoCadSmartStairProfile profile)
        {
            var normalized = AutoCadSmartStairProfile.Normalize(profile ?? AutoCadSmartStairProfile.CreateDefault());
            normalized.BeamWidth = 200;
            normalized.BeamHeight = 400;
            normalized.StairSlabThickness = 100;
            normalized.PlatformSlabThickness = 100;
            return normalized;
        }

        /// <summary>
        /// Returns fallback for NaN, either infinity, zero or negative values, and returns any
        /// positive finite value unchanged.
        /// </summary>
        private static double Sanitize(double value, double fallback)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
            {
                return fallback;
            }

            return value;
        }

        /// <summary>
        /// Joins every digit in a number before parsing, so "LT-07" gives 7 and "A1-2" gives 12.
        /// Numbers with no digits, or digits beyond int range, fail TryParse and are ignored. The
        /// result is the maximum plus one, at least two digits wide: an empty list gives "LT-01",
        /// and a maximum of 99 gives "LT-100".
        /// </summary>
        private static string BuildNextNo(List<AutoCadSmartStairService.StairItem> items)
        {
            var max = 0;
            foreach (var item in items)
            {
                int value;
                if (int.TryParse(new string((item.StairNo ?? string.Empty).Where(char.IsDigit).ToArray()), out value))
                {
                    max = Math.Max(max, value);
                }
            }
            return "LT-" + (max + 1).ToString("D2", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Stair row data serialized through DataContract attributes under its property names. The
        /// type name defaults to double-run and IsChecked to true, while the dimensions default to
        /// 0 until Normalize replaces them.
        /// </summary>
        [DataContract]
        public sealed class StairItem
        {
            [DataMember] public string StairNo { get; set; } = string.Empty;
            [DataMember] public string StairType { get; set; } = "双跑楼梯";
            [DataMember] public double FloorHeight { get; set; }
            [DataMember] public double StairWidth { get; set; }
            [DataMember] public double TreadDepth { get; set; }
            [DataMember] public double RiserHeight { get; set; }
            [DataMember] public int TreadCount { get; set; }
            [DataMember] public double LandingWidth { get; set; }
            [DataMember] public double BeamWidth { get; set; }
            [DataMember] public double BeamHeight { get; set; }
            [DataMember] public bool IsChecked { get; set; } = true;
            [DataMember] public string UpdatedTime { get; set; } = string.Empty;
        }

        /// <summary>
        /// The stored next-insertion point, under explicit JSON member names. HasNextInsertPoint
        /// separates a saved point from a zeroed one.
        /// </summary>
        [DataContract]
        private sealed class StairLayoutPreference
        {
            [DataMember(Name = "hasNextInsertPoint")]
            public bool HasNextInsertPoint { get; set; }

            [DataMember(Name = "nextInsertPointX")]
            public double NextInsertPointX { get; set; }

            [DataMember(Name = "nextInsertPointY")]
            public double NextInsertPointY { get; set; }
        }

        /// <summary>
        /// A flattened segment in outermost coordinates. Null strings become empty. ExtraValue is 0
        /// for lines, the bulge for polyline segments and the radius for arcs, and IsCurved tells
        /// whether the segment section prints it.
        /// </summary>
        private sealed class GeometrySegmentRecord
        {
            public GeometrySegmentRecord(string path, string layer, string entityType, Point3d start, Point3d end, double extraValue, bool isCurved)
            {
                Path = path ?? string.Empty;
                Layer = layer ?? string.Empty;
                EntityType = entityType ?? string.Empty;
                Start = start;
                End = end;
                ExtraValue = extraValue;
                IsCurved = isCurved;
            }

            public string Path { get; }
            public string Layer { get; }
            public string EntityType { get; }
            public Point3d Start { get; }
            public Point3d End { get; }
            public double ExtraValue { get; }
            public bool IsCurved { get; }
        }

        /// <summary>
        /// A flattened point tagged with the path of its entity and a role such as "Start" or
        /// "Vertex00". A null path or role becomes empty.
        /// </summary>
        private sealed class GeometryPointRecord
        {
            public GeometryPointRecord(string path, string role, Point3d position)
            {
                Path = path ?? string.Empty;
                Role = role ?? string.Empty;
                Position = position;
            }

            public string Path { get; }
            public string Role { get; }
            public Point3d Position { get; }
        }

        private sealed partial class StairDataStore
        {
            /// <summary>
            /// When ReadJson yields null or an object of another type, an empty list is returned
            /// instead.
            /// </summary>
            public List<AutoCadSmartStairService.StairItem> LoadItems()
            {
                return ReadJson(_itemsPath, typeof(List<AutoCadSmartStairService.StairItem>)) as List<AutoCadSmartStairService.StairItem> ?? new List<AutoCadSmartStairService.StairItem>();
            }

            public void SaveItems(List<AutoCadSmartStairService.StairItem> items)
            {
                WriteJson(_itemsPath, typeof(List<AutoCadSmartStairService.StairItem>), items ?? new List<AutoCadSmartStairService.StairItem>());
            }

            /// <summary>
            /// Unlike LoadItems, this can return null when the file yields nothing usable.
            /// </summary>
            public AutoCadSmartStairProfile LoadProfile()
            {
                return ReadJson(_profilePath, typeof(AutoCadSmartStairProfile)) as AutoCadSmartStairProfile;
            }

            public void SaveProfile(AutoCadSmartStairProfile profile)
            {
                // Saving a null profile writes the default profile instead.
                WriteJson(_profilePath, typeof(AutoCadSmartStairProfile), profile ?? AutoCadSmartStairProfile.CreateDefault());
            }

            public AutoCadSmartStairProfile LoadTemplate(string path)
            {
                return ReadJson(path, typeof(AutoCadSmartStairProfile)) as AutoCadSmartStairProfile;
            }

            public void SaveTemplate(AutoCadSmartStairProfile profile, string path)
            {
                WriteJson(path, typeof(AutoCadSmartStairProfile), profile ?? AutoCadSmartStairProfile.CreateDefault());
            }

/// <summary>
/// Returns null when no preference is read or its flag is false. InsertCheckedDetails passes that
/// null straight to the prompt as its default.
/// </summary>
public CadPoint LoadNextInsertPoint()
            {
                var value = ReadJson(_layoutPath, typeof(StairLayoutPreference)) as StairLayoutPreference;
                return value != null && value.HasNextInsertPoint
                    ? new CadPoint(value.NextInsertPointX, value.NextInsertPointY)
                    : null;
            }
        }
    }
}
