/*
 * Manages the list of stair items, inserts detail drawings for checked items, and writes a text
 * report of drawing geometry. Item lists are passed through Normalize before they are saved or
 * inserted, so later steps get trimmed numbers and positive sizes. InsertCheckedDetails reads the
 * last saved base point from the store, offers it as the default in the point prompt, and after a
 * successful insert saves the next suggested point for the following run. The report helpers share
 * a builder, a segment list, a point list and a type counter: the recursive entity walk fills all
 * four, and the section writers then print them. StairDataStore keeps items, profiles, templates
 * and the layout preference as JSON files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.GstarCAD
{
    /// <summary>
    /// 智慧楼梯宿主服务。
    /// </summary>
    internal sealed partial class GcadCadSmartStairService
    {
        /// <summary>
        /// Builds a standalone item with fixed sizes that match the fallbacks in Normalize. The
        /// number is always LT-01, so callers that add to a list replace it, as AddDefaultItem
        /// does. It uses no instance state, which is why CreateProfileFromItem can call it on an
        /// instance built with a null argument.
        /// </summary>
        public StairItem CreateDefaultItem()
        {
            return new StairItem
            {
                StairNo = "LT-01",
                StairType = "双跑楼梯",
                FloorHeight = 3300d,
                StairWidth = 1100d,
                TreadDepth = 280d,
                RiserHeight = 150d,
                TreadCount = 10,
                LandingWidth = 1200d,
                BeamWidth = 200d,
                BeamHeight = 300d,
                IsChecked = true,
                UpdatedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
        }

        public List<StairItem> AddDefaultItem(List<StairItem> items)
        {
            // Normalizing first drops null items and items with blank numbers, so they neither
            // count toward the next number nor get saved.
            var normalized = Normalize(items);
            var item = CreateDefaultItem();
            // Example: if the list holds LT-01 and LT-07, BuildNextNo returns LT-08.
            item.StairNo = BuildNextNo(normalized);
            normalized.Add(item);
            SaveItems(normalized);
            return normalized;
        }

        public int InsertCheckedDetails(List<StairItem> items)
        {
            // Sorting is by string with ordinal, case-insensitive comparison, not by number. LT-10
            // therefore comes before LT-2, while zero-padded numbers such as LT-02 keep numeric
            // order.
            var checkedItems = Normalize(items)
                .Where(item => item.IsChecked && !string.IsNullOrWhiteSpace(item.StairNo))
                .OrderBy(item => item.StairNo, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (checkedItems.Count == 0)
            {
                _environment.MessageService.WriteMessage("没有勾选可插入的楼梯。");
                return 0;
            }

            var lastPoint = _store.LoadNextInsertPoint();
            // The previously saved point is offered as the default. When nothing is saved,
            // LoadNextInsertPoint returns null and that null is passed on.
            var basePoint = _environment.DraftingService.PromptForPoint("请选择楼梯详图插入基点", lastPoint);
            // A null point is treated as a cancelled prompt. Nothing is inserted and the saved
            // point stays unchanged.
            if (basePoint == null)
            {
                return 0;
            }

            // Z is forced to 0, so every detail is laid out on the XY plane, whatever elevation
            // the prompt returned.
            var insertedCount = StairRenderer.InsertDetails(checkedItems, new Point3d(basePoint.X, basePoint.Y, 0d));
            _environment.MessageService.WriteMessage("智慧楼梯详图插入完成，共 " + insertedCount.ToString(CultureInfo.InvariantCulture) + " 组。");
            // The next base point is saved only when something was inserted, so a run that inserts
            // nothing keeps the old default.
            if (insertedCount > 0)
            {
                // The layout is computed from the same items, base point and inserted count that
                // were used for insertion, so the suggested next point follows on from what was
                // just drawn.
                var layoutResult = StairRenderer.CalculateLayoutResult(checkedItems, new Point3d(basePoint.X, basePoint.Y, 0d), insertedCount);
                _store.SaveNextInsertPoint(new CadPoint(layoutResult.NextBasePoint.X, layoutResult.NextBasePoint.Y));
                _environment.MessageService.WriteMessage(
                    "行数: " + layoutResult.TotalRows.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                    "总高: " + Math.Round(layoutResult.TotalHeight).ToString("0", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "建议下一基点: " + Math.Round(layoutResult.NextBasePoint.X).ToString("0", CultureInfo.InvariantCulture) + "," +
                    Math.Round(layoutResult.NextBasePoint.Y).ToString("0", CultureInfo.InvariantCulture));
            }

            return insertedCount;
        }

        /// <summary>
        /// Appends one line per entity: path, type, layer and handle, indented by two spaces per
        /// depth level. It then adds type-specific geometry and records world-space segments and
        /// points. Every coordinate is passed through transform, which accumulates block transforms
        /// while recursing through block references. A block reference is counted and listed like
        /// any other entity, and its children are listed under it at depth + 1.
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
            // Recursion stops once depth exceeds 6. With a top-level call at depth 0, entities at
            // depths 0 through 6 are reported and anything nested deeper is skipped silently.
            if (builder == null || transaction == null || entity == null || depth > 6)
            {
                return;
            }

            var typeName = entity.GetType().Name;
            int count;
            // Counts by runtime class name and includes nested block children. For example, two
            // lines inside one block reference give Line=2 and BlockReference=1.
            typeCounter[typeName] = typeCounter.TryGetValue(typeName, out count) ? count + 1 : 1;

            var indent = new string(' ', depth * 2);
            builder.Append(indent)
                .Append("- ")
                .Append(path)
                .Append(" | ")
                .Append(typeName)
                .Append(" | Layer=")
                .Append(entity.Layer ?? string.Empty)
                .Append(" | Handle=")
                .Append(entity.Handle.ToString())
                .AppendLine();

            var line = entity as Line;
            if (line != null)
            {
                var start = line.StartPoint.TransformBy(transform);
                var end = line.EndPoint.TransformBy(transform);
                builder.AppendLine(indent + "  Start=" + FormatPoint(start) + "  End=" + FormatPoint(end));
                segments.Add(new GeometrySegmentRecord(path, entity.Layer, typeName, start, end, 0d, false));
                points.Add(new GeometryPointRecord(path, "Start", start));
                points.Add(new GeometryPointRecord(path, "End", end));
                return;
            }

            var polyline = entity as Polyline;
            if (polyline != null)
            {
                builder.AppendLine(indent + "  Closed=" + polyline.Closed.ToString() + "  Vertices=" + polyline.NumberOfVertices.ToString(CultureInfo.InvariantCulture));
                // A closed polyline has as many segments as vertices because the last vertex joins
                // the first. An open one has one fewer. Example: 4 vertices give 4 segments when
                // closed and 3 when open. With zero vertices on an open polyline the count is -1,
                // so the segment loop does not run.
                var segmentCount = polyline.Closed ? polyline.NumberOfVertices : (polyline.NumberOfVertices - 1);
                for (var index = 0; index < polyline.NumberOfVertices; index++)
                {
                    var vertex2d = polyline.GetPoint2dAt(index);
                    var transformed = new Point3d(vertex2d.X, vertex2d.Y, 0d).TransformBy(transform);
                    // The bulge stored at a vertex describes the segment that starts at that
                    // vertex. A value of 0 means a straight segment.
                    var bulge = polyline.GetBulgeAt(index);
                    builder.AppendLine(indent + "  V" + index.ToString("00", CultureInfo.InvariantCulture) + "=" + FormatPoint(transformed) + "  Bulge=" + bulge.ToString("0.###", CultureInfo.InvariantCulture));
                    points.Add(new GeometryPointRecord(path, "Vertex" + index.ToString("00", CultureInfo.InvariantCulture), transformed));
                }

                for (var index = 0; index < segmentCount; index++)
                {
                    // The modulo only matters for the closing segment of a closed polyline. For 4
                    // vertices, segment 3 runs from vertex 3 back to vertex 0.
                    var next = (index + 1) % polyline.NumberOfVertices;
                    var startPoint = polyline.GetPoint2dAt(index);
                    var endPoint = polyline.GetPoint2dAt(next);
                    var start = new Point3d(startPoint.X, startPoint.Y, 0d).TransformBy(transform);
                    var end = new Point3d(endPoint.X, endPoint.Y, 0d).TransformBy(transform);
                    var bulge = polyline.GetBulgeAt(index);
                    // For polylines ExtraValue holds the bulge. A segment counts as curved only
                    // when the absolute bulge exceeds 1e-9, which treats tiny rounding residue as
                    // straight.
                    segments.Add(new GeometrySegmentRecord(path + ".S" + index.ToString("00", CultureInfo.InvariantCulture), entity.Layer, typeName, start, end, bulge, Math.Abs(bulge) > 1e-9));
                }

                return;
            }

            var arc = entity as Arc;
            if (arc != null)
            {
                var center = arc.Center.TransformBy(transform);
                var start = arc.StartPoint.TransformBy(transform);
                var end = arc.EndPoint.TransformBy(transform);
                builder.AppendLine(indent + "  Center=" + FormatPoint(center) + "  Radius=" + arc.Radius.ToString("0.###", CultureInfo.InvariantCulture));
                builder.AppendLine(indent + "  Start=" + FormatPoint(start) + "  End=" + FormatPoint(end));
                // For arcs ExtraValue holds the radius, not a bulge, so the Curved value in the
                // segment list means a different thing for arcs and for polyline segments.
                segments.Add(new GeometrySegmentRecord(path, entity.Layer, typeName, start, end, arc.Radius, true));
                points.Add(new GeometryPointRecord(path, "Center", center));
                points.Add(new GeometryPointRecord(path, "Start", start));
                points.Add(new GeometryPointRecord(path, "End", end));
                return;
            }

            var circle = entity as Circle;
            if (circle != null)
            {
                // Circles add only a center point and no segment, so the overall extent in the
                // summary does not include their rim.
                var center = circle.Center.TransformBy(transform);
                builder.AppendLine(indent + "  Center=" + FormatPoint(center) + "  Radius=" + circle.Radius.ToString("0.###", CultureInfo.InvariantCulture));
                points.Add(new GeometryPointRecord(path, "Center", center));
                return;
            }

            var dbText = entity as DBText;
            if (dbText != null)
            {
                var position = dbText.Position.TransformBy(transform);
                builder.AppendLine(indent + "  Text=\"" + (dbText.TextString ?? string.Empty) + "\"  Pos=" + FormatPoint(position));
                points.Add(new GeometryPointRecord(path, "TextPos", position));
                return;
            }

            var mText = entity as MText;
            if (mText != null)
            {
                var location = mText.Location.TransformBy(transform);
                builder.AppendLine(indent + "  Text=\"" + NormalizeDumpText(mText.Contents) + "\"  Pos=" + FormatPoint(location));
                points.Add(new GeometryPointRecord(path, "MTextPos", location));
                return;
            }

            var reference = entity as BlockReference;
            if (reference != null)
            {
                // The block name is only used in the report line. A definition that cannot be read
                // gives an empty name, not an exception.
                var blockName = ResolveBlockName(transaction, reference);
                builder.AppendLine(indent + "  Block=" + blockName + "  Pos=" + FormatPoint(reference.Position.TransformBy(transform)) + "  Rot=" + reference.Rotation.ToString("0.###", CultureInfo.InvariantCulture));
                var blockDef = transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                if (blockDef == null)
                {
                    return;
                }

                // The outer transform is composed with the reference's own block transform. Child
                // coordinates, which are in definition space, are then mapped all the way to the
                // outermost frame at any nesting depth.
                var nestedTransform = transform * reference.BlockTransform;
                var index = 0;
                foreach (ObjectId objectId in blockDef)
                {
                    var child = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                    if (child == null)
                    {
                        continue;
                    }

                    // The index only advances for children that open as entities. Child paths are
                    // therefore numbered B01, B02 and so on without gaps, even if other objects
                    // are skipped.
                    index++;
                    AppendEntityGeometryReport(builder, transaction, child, nestedTransform, depth + 1, path + ".B" + index.ToString("00", CultureInfo.InvariantCulture), segments, points, typeCounter);
                }

                return;
            }

            // Other entity types report only their bounding box. The try/catch exists because
            // reading GeometricExtents can throw for some entities; in that case the line says the
            // extents are unavailable and the walk continues. These entities add no segments or
            // points.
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
        /// Prints type counts in case-insensitive order by name, then the segment and point totals.
        /// The overall range is the minimum and maximum X and Y over the recorded points only, so
        /// lines and arcs count only through their endpoints and centers, and text through its
        /// insertion point.
        /// </summary>
        private static void AppendSummarySection(
            StringBuilder builder,
            Dictionary<string, int> typeCounter,
            List<GeometrySegmentRecord> segments,
            List<GeometryPointRecord> points)
        {
            builder.AppendLine();
            builder.AppendLine("==== 统计摘要 ====");
            foreach (var item in typeCounter.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
            {
                builder.AppendLine(item.Key + ": " + item.Value.ToString(CultureInfo.InvariantCulture));
            }

            builder.AppendLine("扁平线段数: " + segments.Count.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("角点记录数: " + points.Count.ToString(CultureInfo.InvariantCulture));
            // With no points, Min and Max would throw on an empty sequence. The range line is
            // therefore only written when at least one point exists.
            if (points.Count > 0)
            {
                var minX = points.Min(item => item.Position.X);
                var minY = points.Min(item => item.Position.Y);
                var maxX = points.Max(item => item.Position.X);
                var maxY = points.Max(item => item.Position.Y);
                builder.AppendLine("整体范围: Min=" + FormatPoint(new Point3d(minX, minY, 0d)) + "  Max=" + FormatPoint(new Point3d(maxX, maxY, 0d)));
            }
        }

        /// <summary>
        /// Numbers each segment from 001 in the order the walk recorded it. The Curved column only
        /// appears for arcs and curved polyline segments.
        /// </summary>
        private static void AppendSegmentSection(StringBuilder builder, List<GeometrySegmentRecord> segments)
        {
            builder.AppendLine();
            builder.AppendLine("==== 扁平线段清单 ====");
            if (segments.Count <= 0)
            {
                builder.AppendLine("(无)");
                return;
            }

            for (var index = 0; index < segments.Count; index++)
            {
                var item = segments[index];
                // The three-digit format is a minimum width. From 1000 onward the number simply
                // gets a fourth digit.
                builder.AppendLine(
                    (index + 1).ToString("000", CultureInfo.InvariantCulture) +
                    " | " + item.Path +
                    " | " + (item.Layer ?? string.Empty) +
                    " | " + item.EntityType +
                    " | " + FormatPoint(item.Start) + " -> " + FormatPoint(item.End) +
                    (item.IsCurved ? " | Curved=" + item.ExtraValue.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty));
            }
        }

        /// <summary>
        /// Lists points in walk order with their role, such as Start, End, Center or VertexNN,
        /// numbered from 001 like the segment section.
        /// </summary>
        private static void AppendPointSection(StringBuilder builder, List<GeometryPointRecord> points)
        {
            builder.AppendLine();
            builder.AppendLine("==== 扁平角点清单 ====");
            if (points.Count <= 0)
            {
                builder.AppendLine("(无)");
                return;
            }

            for (var index = 0; index < points.Count; index++)
            {
                var item = points[index];
                builder.AppendLine((index + 1).ToString("000", CultureInfo.InvariantCulture) + " | " + item.Path + " | " + item.Role + " | " + FormatPoint(item.Position));
            }
        }

        /// <summary>
        /// Any failure to open the referenced definition, and any null argument, gives an empty
        /// string. A bad reference therefore never stops the report.
        /// </summary>
        private static string ResolveBlockName(Transaction transaction, BlockReference blockReference)
        {
            if (transaction == null || blockReference == null)
            {
                return string.Empty;
            }

            try
            {
                var btr = transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                return btr == null ? string.Empty : (btr.Name ?? string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Replaces MText paragraph codes (\P) and raw line breaks with spaces so that each entity
        /// stays on one report line. Other inline MText format codes are left as they are.
        /// </summary>
        private static string NormalizeDumpText(string text)
        {
            return (text ?? string.Empty)
                .Replace("\\P", " ")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
        }

        private static string FormatPoint(Point3d point)
        {
            // Uses invariant culture with up to three decimals and no trailing zeros. Example:
            // (1.23456, 2, 0) becomes "(1.235,2,0)".
            return string.Format(CultureInfo.InvariantCulture, "({0:0.###},{1:0.###},{2:0.###})", point.X, point.Y, point.Z);
        }

        /// <summary>
        /// DataContractJsonSerializer does not run property initializers when it reads an item. A
        /// member missing from the file therefore comes back as null, 0 or false, not as the
        /// defaults below. Normalize then drops items with no number and replaces sizes that are
        /// not positive.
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
        /// Maps a profile to a list item. The item always gets the number LT-01, and the
        /// rest-platform depth becomes LandingWidth.
        /// </summary>
        private static StairItem CreateItemFromProfile(GcadCadSmartStairProfile profile)
        {
            profile = GcadCadSmartStairProfile.Normalize(profile);
            return new StairItem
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
        /// Converts an item back to a profile. A null item, or one with a blank number, is dropped
        /// by Normalize and replaced by the default item. The run type is chosen by substring, and
        /// 剪刀 is tested before 单跑; any other text maps to 双跑. Both platform depths are taken from
        /// LandingWidth, so separate rest and floor depths in a profile do not survive a round trip
        /// through an item.
        /// </summary>
        private static GcadCadSmartStairProfile CreateProfileFromItem(StairItem item)
        {
            var normalized = Normalize(new List<StairItem> { item }).FirstOrDefault() ?? new GcadCadSmartStairService(null).CreateDefaultItem();
            return GcadCadSmartStairProfile.Normalize(new GcadCadSmartStairProfile
            {
                RunType = normalized.StairType.Contains("剪刀") ? "剪刀梯" : normalized.StairType.Contains("单跑") ? "单跑" : "双跑",
                TotalFloorHeight = normalized.FloorHeight,
                StairWidth = normalized.StairWidth,
                TreadDepth = normalized.TreadDepth,
                RiserHeight = normalized.RiserHeight,
                TreadCount = normalized.TreadCount > 0 ? normalized.TreadCount : 10,
                RestPlatformDepth = normalized.LandingWidth,
                FloorPlatformDepth = normalized.LandingWidth,
                BeamWidth = normalized.BeamWidth,
                BeamHeight = normalized.BeamHeight,
                UpdatedTime = normalized.UpdatedTime
            });
        }

        /// <summary>
        /// One flat segment of the geometry report, in transformed coordinates. ExtraValue is 0 for
        /// lines, the bulge for polyline segments and the radius for arcs. Null strings are stored
        /// as empty strings so that report formatting never meets null.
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
        /// One named point of the geometry report, in transformed coordinates. Role tells which
        /// feature of the entity the point marks.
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

        /// <summary>
        /// Holds the saved next insert point. The flag separates a saved point at the origin from
        /// no saved point at all. The explicit member names fix the JSON keys regardless of the
        /// property names.
        /// </summary>
        [DataContract]
        private sealed class StairLayoutPreference
        {
            [DataMember(Name = "hasNextInsertPoint")] public bool HasNextInsertPoint { get; set; }
            [DataMember(Name = "nextInsertPointX")] public double NextInsertPointX { get; set; }
            [DataMember(Name = "nextInsertPointY")] public double NextInsertPointY { get; set; }
        }

        private sealed partial class StairDataStore
        {
            public List<StairItem> LoadItems()
            {
                // A missing, unreadable or malformed file gives an empty list, never null.
                return ReadJson(_itemsPath, typeof(List<StairItem>)) as List<StairItem> ?? new List<StairItem>();
            }

            public void SaveItems(List<StairItem> items)
            {
                WriteJson(_itemsPath, typeof(List<StairItem>), items ?? new List<StairItem>());
            }

            /// <summary>
            /// Unlike LoadItems, this returns null when the file is missing or unreadable, so
            /// callers must supply a fallback.
            /// </summary>
            public GcadCadSmartStairProfile LoadProfile()
            {
                return ReadJson(_profilePath, typeof(GcadCadSmartStairProfile)) as GcadCadSmartStairProfile;
            }

            public void SaveProfile(GcadCadSmartStairProfile profile)
            {
                // A null profile is replaced by the default one, so the file always holds a
                // complete profile.
                WriteJson(_profilePath, typeof(GcadCadSmartStairProfile), profile ?? GcadCadSmartStairProfile.CreateDefault());
            }

            public GcadCadSmartStairProfile LoadTemplate(string path)
            {
                return ReadJson(path, typeof(GcadCadSmartStairProfile)) as GcadCadSmartStairProfile;
            }

            public void SaveTemplate(GcadCadSmartStairProfile profile, string path)
            {
                WriteJson(path, typeof(GcadCadSmartStairProfile), profile ?? GcadCadSmartStairProfile.CreateDefault());
            }

            public CadPoint LoadNextInsertPoint()
            {
                var preference = ReadJson(_layoutPath, typeof(StairLayoutPreference)) as StairLayoutPreference;
                // A file whose flag is false, as written by SaveNextInsertPoint(null), counts as
                // having no point, even though its coordinates are stored as 0.
                if (preference == null || !preference.HasNextInsertPoint)
                {
                    return null;
                }

                return new CadPoint(preference.NextInsertPointX, preference.NextInsertPointY);
            }

            public void SaveNextInsertPoint(CadPoint point)
            {
                WriteJson(_layoutPath, typeof(StairLayoutPreference), new StairLayoutPreference
                {
                    HasNextInsertPoint = point != null,
                    NextInsertPointX = point == null ? 0d : point.X,
                    NextInsertPointY = point == null ? 0d : point.Y
                });
            }

            /// <summary>
            /// Returns null for a blank path, a missing file, or any exception during opening or
            /// deserializing. All load methods can therefore fall back instead of failing on a
            /// damaged file.
            /// </summary>
            private static object ReadJson(string path, Type type)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    {
                        return null;
                    }

                    using (var stream = File.OpenRead(path))
                    {
                        var serializer = new DataContractJsonSerializer(type);
                        return serializer.ReadObject(stream);
                    }
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Creates the parent directory when the path has one. File.Create truncates any
            /// existing file. Exceptions are not caught here, so a failed save reaches the caller.
            /// </summary>
            private static void WriteJson(string path, Type type, object value)
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using (var stream = File.Create(path))
                {
                    var serializer = new DataContractJsonSerializer(type);
                    serializer.WriteObject(stream, value);
                }
            }
        }

        /// <summary>
        /// Returns new copies rather than editing the caller's objects. Items that are null or have
        /// a blank number are dropped, and duplicate numbers are kept. Every size that is not
        /// positive or not finite falls back to the same defaults as CreateDefaultItem. Example for
        /// TreadCount: 0 or -3 becomes 10, 1 becomes 2 because of the floor of 2, and 12 stays 12.
        /// </summary>
        private static List<StairItem> Normalize(List<StairItem> items)
        {
            // All items without a timestamp in one call get the same time.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return (items ?? new List<StairItem>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.StairNo))
                .Select(item => new StairItem
                {
                    StairNo = (item.StairNo ?? string.Empty).Trim(),
                    StairType = string.IsNullOrWhiteSpace(item.StairType) ? "双跑楼梯" : item.StairType.Trim(),
                    FloorHeight = Sanitize(item.FloorHeight, 3300d),
                    StairWidth = Sanitize(item.StairWidth, 1100d),
                    TreadDepth = Sanitize(item.TreadDepth, 280d),
                    RiserHeight = Sanitize(item.RiserHeight, 150d),
                    TreadCount = Math.Max((int)Sanitize(item.TreadCount, 10d), 2),
                    LandingWidth = Sanitize(item.LandingWidth, 1200d),
                    BeamWidth = Sanitize(item.BeamWidth, 200d),
                    BeamHeight = Sanitize(item.BeamHeight, 300d),
                    IsChecked = item.IsChecked,
                    UpdatedTime = string.IsNullOrWhiteSpace(item.UpdatedTime) ? now : item.UpdatedTime
                })
                .ToList();
        }

        /// <summary>
        /// Normalizes the profile and then always overwrites the beam size and both slab
        /// thicknesses, so values stored in the profile for these four fields never reach the
        /// caller. The beam height set here is 400, while item defaults use 300.
        /// </summary>
        private static GcadCadSmartStairProfile EnforceSectionDefaults(GcadCadSmartStairProfile profile)
        {
            var normalized = GcadCadSmartStairProfile.Normalize(profile ?? GcadCadSmartStairProfile.CreateDefault());
            normalized.BeamWidth = 200d;
            normalized.BeamHeight = 400d;
            normalized.StairSlabThickness = 100d;
            normalized.PlatformSlabThickness = 100d;
            return normalized;
        }

        /// <summary>
        /// Rejects NaN, infinities, zero and negatives. Example: Sanitize(-5, 280) gives 280 and
        /// Sanitize(300, 280) gives 300.
        /// </summary>
        private static double Sanitize(double value, double fallback)
        {
            return double.IsNaN(value) || double.IsInfinity(value) || value <= 0
                ? fallback
                : value;
        }

        /// <summary>
        /// Collects every digit in each number into one integer and ignores other characters. LT-07
        /// gives 7, but A2-3 gives 23. Numbers with no digits, or too many digits to fit an int,
        /// fail TryParse and are skipped. An empty list gives LT-01, and results from 100 upward
        /// simply have three digits.
        /// </summary>
        private static string BuildNextNo(List<StairItem> items)
        {
            var maxIndex = 0;
            foreach (var item in items)
            {
                int parsed;
                if (int.TryParse(new string((item.StairNo ?? string.Empty).Where(char.IsDigit).ToArray()), out parsed))
                {
                    maxIndex = Math.Max(maxIndex, parsed);
                }
            }

            return "LT-" + (maxIndex + 1).ToString("D2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Trims the input and matches two known run types exactly. Anything else, including null
        /// or empty input, maps to 双跑楼梯.
        /// </summary>
        private static string GetStairTypeName(string runType)
        {
            var normalized = (runType ?? string.Empty).Trim();
            if (string.Equals(normalized, "单跑", StringComparison.OrdinalIgnoreCase))
            {
                return "单跑楼梯";
            }

            if (string.Equals(normalized, "剪刀梯", StringComparison.OrdinalIgnoreCase))
            {
                return "剪刀楼梯";
            }

            return "双跑楼梯";
        }
    }
}
