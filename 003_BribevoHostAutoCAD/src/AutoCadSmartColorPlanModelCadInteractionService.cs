/*
 * Supplies the drawing operations for the color-plan workflow in AutoCAD. These are a precheck of
 * the active drawing, a pass that moves entities to Z = 0 and can also erase zero-length and
 * repeated entities, and a dashed preview of the chosen export boundary. Each public method
 * fetches the active document itself, locks it and works inside its own transaction, so callers
 * pass in no drawing state. The preview lives only on the temporary layer. PreviewExportRange
 * clears any earlier preview before it draws a new one, and ClearTemporaryPreview and the global
 * range both use IsTemporaryPreview to find those entities. Boundaries come back as lists of 2D
 * GeometryPoint corners for the caller to keep.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Core.SmartRender;
using ApplicationColor = Autodesk.AutoCAD.Colors.Color;

namespace Bribevo.Host.AutoCAD
{
    internal sealed class AutoCadSmartColorPlanModelCadInteractionService
    {
        /// <summary>
        /// Layer that holds the dashed preview. Matching against it ignores case, and
        /// EnsureTemporaryLayer creates the layer the first time a preview is drawn.
        /// </summary>
        private const string TemporaryLayerName = "BRIBEVO_COLORPLAN_TEMP";

        /// <summary>
        /// The preview's own entities, which ClearTemporaryPreview erases and which recognition, the
        /// global range and the sheet-frame scan skip.
        /// </summary>
        internal static bool IsTemporaryPreview(Entity entity)
        {
            // Only the layer name is tested, so any entity placed on this layer counts as preview
            // and is erased by ClearTemporaryPreview.
            return string.Equals(entity.Layer, TemporaryLayerName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a report on the active drawing without changing it. With no active document it
        /// returns at once with one message, and the flags stay as the result object starts them.
        /// The read-only flag comes from the file on disk, so a drawing that was never saved, or
        /// whose file is missing, counts as writable.
        /// </summary>
        public SmartColorPlanPrecheckResult RunDrawingPrecheck()
        {
            var result = new SmartColorPlanPrecheckResult();
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null || document.Database == null)
            {
                result.Messages.Add("未找到活动图纸。");
                return result;
            }

            var fileName = document.Database.Filename ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(fileName) && File.Exists(fileName))
            {
                try
                {
                    var attributes = File.GetAttributes(fileName);
                    result.IsReadOnly = (attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
                }
                catch
                {
                    // An attribute read that throws is reported as writable rather than ending the
                    // precheck.
                    result.IsReadOnly = false;
                }
            }

            using (document.LockDocument())
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    result.HasExternalReference = HasExternalReference(document.Database, transaction);
                    result.HasProxyGraphics = HasProxyGraphics(document.Database, transaction);
                    // Unsaved changes are not inspected here, and this flag is set to false on
                    // every run.
                    result.HasUnsavedChanges = false;
                    transaction.Commit();
                }
            }

            if (result.IsReadOnly)
            {
                result.Messages.Add("图纸为只读。");
            }

            if (result.HasExternalReference)
            {
                result.Messages.Add("存在外部参照图元。");
            }

            if (result.HasProxyGraphics)
            {
                result.Messages.Add("存在代理图形。");
            }

            // Each detected issue adds its own message, and the all-clear message is added only
            // when none was. The returned list therefore always has at least one entry.
            if (result.Messages.Count == 0)
            {
                result.Messages.Add("预检完成，未发现明显问题。");
            }

            return result;
        }

        /// <summary>
        /// Walks every local block definition, including model space, the layouts and ordinary
        /// blocks. For each entity not on a locked layer it first tries the optional cleanups and
        /// then flattens whatever remains. Counts of flattened entities, zero-length removals and
        /// duplicate removals go into the result, and all changes land in one transaction committed
        /// at the end.
        /// </summary>
        public SmartColorPlanFlattenResult FlattenAllToZero(bool cleanZeroLengthSegments)
        {
            var result = new SmartColorPlanFlattenResult();
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null || document.Database == null)
            {
                result.Messages.Add("未找到活动图纸。");
                return result;
            }

            using (document.LockDocument())
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId blockId in blockTable)
                    {
                        var record = transaction.GetObject(blockId, OpenMode.ForWrite, false) as BlockTableRecord;
                        // Definitions that come from an attached or overlaid reference, and
                        // dependent ones, are left untouched.
                        if (record == null || record.IsFromExternalReference || record.IsFromOverlayReference || record.IsDependent)
                        {
                            continue;
                        }

                        // Each block definition has its own set, so the first copy found in a
                        // block is kept and only a later match in the same block is erased. The
                        // comparison ignores case, so layer names that differ only in case
                        // produce matching keys.
                        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // The ids are copied into a list first, so entities erased during the loop
                        // do not alter the sequence being walked.
                        foreach (var id in record.Cast<ObjectId>().ToList())
                        {
                            var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                            // Entities already erased earlier in the pass, and those on a locked
                            // layer, are skipped.
                            if (entity == null || entity.IsErased || ((LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead)).IsLocked)
                            {
                                continue;
                            }

                            // The entity was opened for read to test its layer, so it is upgraded
                            // here before any erase or edit.
                            entity.UpgradeOpen();

                            // Zero-length entities are handled first, so an erased one never
                            // enters the duplicate keys. When the erase fails, the entity falls
                            // through to the duplicate check and flattening.
                            if (cleanZeroLengthSegments && TryEraseZeroLengthEntity(entity))
                            {
                                result.ZeroLengthRemoved += 1;
                                continue;
                            }

                            // Keys are built before flattening, from the original Z values. Lines
                            // (0,0,0)-(1,0,0) and (0,0,5)-(1,0,5) get different keys, so both
                            // survive this pass and only afterwards lie on the same place.
                            if (cleanZeroLengthSegments && IsDuplicateEntity(entity, seenKeys))
                            {
                                entity.Erase();
                                result.DuplicateRemoved += 1;
                                continue;
                            }

                            // Only a true answer is counted. FlattenEntity answers true for every
                            // lightweight polyline it reaches, so each of those is counted.
                            if (FlattenEntity(entity))
                            {
                                result.FlattenedCount += 1;
                            }
                        }
                    }

                    transaction.Commit();
                }
            }

            result.Messages.Add("压平完成，已处理 " + result.FlattenedCount + " 个图元。");
            if (result.ZeroLengthRemoved > 0)
            {
                result.Messages.Add("已清理零长度图元 " + result.ZeroLengthRemoved + " 个。");
            }
            if (result.DuplicateRemoved > 0)
            {
                result.Messages.Add("已清理重叠图元 " + result.DuplicateRemoved + " 个。");
            }

            return result;
        }

        /// <summary>
        /// Turns the requested range into boundary corners, draws them as a dashed preview and
        /// returns them. The mode is compared, ignoring case, with two fixed texts: one for the
        /// whole-drawing range and one for a mouse-drawn rectangle. Any other value, including
        /// null, leads to picking a closed polyline, and only that path fills SourceHandle. On a
        /// missing document or a cancelled prompt it returns a failure, and an earlier preview
        /// stays in place.
        /// </summary>
        public SmartColorPlanRangePreviewResult PreviewExportRange(string mode)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null || document.Database == null || document.Editor == null)
            {
                return SmartColorPlanRangePreviewResult.CreateFailure("未找到活动图纸。");
            }

            List<GeometryPoint> points;
            string sourceHandle = string.Empty;
            // A null mode is stored in the result as empty text.
            string sourceMode = mode ?? string.Empty;

            if (string.Equals(mode, "整张图纸全局范围", StringComparison.OrdinalIgnoreCase))
            {
                string warning;
                points = BuildGlobalBoundary(document, out warning);
                // BuildGlobalBoundary sets a warning whenever it returns no corners, so a blank
                // warning means four corners came back.
                if (!string.IsNullOrWhiteSpace(warning))
                {
                    return SmartColorPlanRangePreviewResult.CreateFailure(warning);
                }
            }
            else if (string.Equals(mode, "鼠标手动框选矩形范围", StringComparison.OrdinalIgnoreCase))
            {
                points = PromptRectangleBoundary(document.Editor);
                // A cancel at either corner prompt yields an empty list, never null.
                if (points == null || points.Count < 4)
                {
                    return SmartColorPlanRangePreviewResult.CreateFailure("矩形范围已取消。");
                }
            }
            else
            {
                string warning;
                points = PromptPolylineBoundary(document, out sourceHandle, out warning);
                // This path signals failure with null, usually along with a warning. The fixed
                // cancel text covers the case where the warning is blank.
                if (points == null || points.Count < 3)
                {
                    return SmartColorPlanRangePreviewResult.CreateFailure(string.IsNullOrWhiteSpace(warning) ? "多段线范围已取消。" : warning);
                }
            }

            // Catches any path that arrives here with fewer than three corners before anything is
            // drawn.
            if (points == null || points.Count < 3)
            {
                return SmartColorPlanRangePreviewResult.CreateFailure("未能获取有效边界。");
            }

            // Clearing before drawing keeps at most one preview outline in the drawing at a time.
            ClearTemporaryPreview();
            DrawTemporaryPreview(points);

            return new SmartColorPlanRangePreviewResult
            {
                Success = true,
                SourceMode = sourceMode,
                SourceHandle = sourceHandle,
                BoundaryPoints = points,
                Messages = new List<string>
                {
                    "已生成导出范围虚线预览。",
                    "边界点数: " + points.Count
                }
            };
        }

        /// <summary>
        /// Erases every entity on the temporary layer across all local block definitions, not just
        /// the current space. It opens each entity even when its layer is locked. With no active
        /// drawing it returns quietly, and it leaves reference-based and dependent definitions
        /// alone.
        /// </summary>
        public void ClearTemporaryPreview()
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null || document.Database == null)
            {
                return;
            }

            using (document.LockDocument())
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                    // A table with neither model space nor paper space has nowhere a preview could
                    // sit, so the method stops after committing the read.
                    if (!blockTable.Has(BlockTableRecord.ModelSpace) && !blockTable.Has(BlockTableRecord.PaperSpace))
                    {
                        transaction.Commit();
                        return;
                    }

                    foreach (ObjectId blockId in blockTable)
                    {
                        var record = transaction.GetObject(blockId, OpenMode.ForWrite, false) as BlockTableRecord;
                        if (record == null || record.IsFromExternalReference || record.IsFromOverlayReference || record.IsDependent)
                        {
                            continue;
                        }

                        foreach (var id in record.Cast<ObjectId>().ToList())
                        {
                            // Opening is forced, as an entity on a locked layer does not open for
                            // write otherwise.
                            var entity = transaction.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                            if (entity == null || entity.IsErased)
                            {
                                continue;
                            }

                            if (IsTemporaryPreview(entity))
                            {
                                entity.Erase();
                            }
                        }
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Returns true at the first block definition that comes from an attached or overlaid
        /// reference, without opening the reference's contents.
        /// </summary>
        private static bool HasExternalReference(Database database, Transaction transaction)
        {
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId blockId in blockTable)
            {
                var record = transaction.GetObject(blockId, OpenMode.ForRead, false) as BlockTableRecord;
                if (record == null)
                {
                    continue;
                }

                if (record.IsFromExternalReference || record.IsFromOverlayReference)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans every entity of each non-reference block definition, including the layouts, and
        /// returns at the first ProxyEntity. A drawing without proxies is walked in full.
        /// </summary>
        private static bool HasProxyGraphics(Database database, Transaction transaction)
        {
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId blockId in blockTable)
            {
                var record = transaction.GetObject(blockId, OpenMode.ForRead, false) as BlockTableRecord;
                if (record == null || record.IsFromExternalReference || record.IsFromOverlayReference)
                {
                    continue;
                }

                foreach (ObjectId id in record)
                {
                    var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (entity == null)
                    {
                        continue;
                    }

                    if (entity is ProxyEntity)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Moves one entity's defining points to Z = 0 according to its type and returns whether
        /// anything was set. Types not listed here, such as hatches or dimensions, are left alone
        /// and give false. Each check uses IsZero, so a Z smaller than 1e-8 in size already counts
        /// as flat. Any exception from the host is swallowed, and the flag as set so far is
        /// returned.
        /// </summary>
        private static bool FlattenEntity(Entity entity)
        {
            if (entity == null)
            {
                return false;
            }

            bool changed = false;
            try
            {
                if (entity is Line line)
                {
                    var start = line.StartPoint;
                    var end = line.EndPoint;
                    // Both ends are set even when only one has a nonzero Z, so (0,0,3)-(4,0,0)
                    // becomes (0,0,0)-(4,0,0).
                    if (!IsZero(start.Z) || !IsZero(end.Z))
                    {
                        line.StartPoint = new Point3d(start.X, start.Y, 0);
                        line.EndPoint = new Point3d(end.X, end.Y, 0);
                        changed = true;
                    }
                }
                else if (entity is Polyline polyline)
                {
                    // A lightweight polyline keeps all its vertices at one elevation, so zeroing
                    // Elevation flattens the whole outline.
                    if (!IsZero(polyline.Elevation))
                    {
                        polyline.Elevation = 0;
                        changed = true;
                    }

                    for (int i = 0; i < polyline.NumberOfVertices; i++)
                    {
                        var point = polyline.GetPoint2dAt(i);
                        polyline.SetPointAt(i, new Point2d(point.X, point.Y));
                    }

                    changed = true;
                }
                else if (entity is Polyline3d polyline3d)
                {
                    foreach (ObjectId vertexId in polyline3d)
                    {
                        // Each vertex is opened for write through its own id, and an id that is
                        // not a 3D vertex is skipped.
                        var vertex = vertexId.GetObject(OpenMode.ForWrite, false) as PolylineVertex3d;
                        if (vertex == null)
                        {
                            continue;
                        }

                        var position = vertex.Position;
                        if (!IsZero(position.Z))
                        {
                            vertex.Position = new Point3d(position.X, position.Y, 0);
                            changed = true;
                        }
                    }
                }
                else if (entity is Circle circle)
                {
                    // Only the center's Z is changed, and the Normal is not touched; the arc and
                    // ellipse branches below work the same way.
                    var center = circle.Center;
                    if (!IsZero(center.Z))
                    {
                        circle.Center = new Point3d(center.X, center.Y, 0);
                        changed = true;
                    }
                }
                else if (entity is Arc arc)
                {
                    var center = arc.Center;
                    if (!IsZero(center.Z))
                    {
                        arc.Center = new Point3d(center.X, center.Y, 0);
                        changed = true;
                    }
                }
                else if (entity is Ellipse ellipse)
                {
                    var center = ellipse.Center;
                    if (!IsZero(center.Z))
                    {
                        ellipse.Center = new Point3d(center.X, center.Y, 0);
                        changed = true;
                    }
                }
                else if (entity is DBText text)
                {
                    var position = text.Position;
                    if (!IsZero(position.Z))
                    {
                        text.Position = new Point3d(position.X, position.Y, 0);
                        changed = true;
                    }
                }
                else if (entity is MText mText)
                {
                    var location = mText.Location;
                    if (!IsZero(location.Z))
                    {
                        mText.Location = new Point3d(location.X, location.Y, 0);
                        changed = true;
                    }
                }
                else if (entity is BlockReference blockReference)
                {
                    // Moving the insertion point lowers the whole reference. The block
                    // definition's own entities are flattened when the outer loop reaches that
                    // record.
                    var position = blockReference.Position;
                    if (!IsZero(position.Z))
                    {
                        blockReference.Position = new Point3d(position.X, position.Y, 0);
                        changed = true;
                    }
                }
                else if (entity is Spline spline)
                {
                    try
                    {
                        // The whole spline is shifted by minus its start point's Z, so the start
                        // lands at zero and every other point keeps its height relative to it. A
                        // spline running from Z = 2 to Z = 5 ends up running from 0 to 3. The
                        // change is reported whenever the transform does not throw.
                        spline.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, -spline.StartPoint.Z)));
                        changed = true;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return changed;
        }

        /// <summary>
        /// Erases the entity when its geometry has no length within 1e-8 and reports whether it was
        /// erased. Only lines, lightweight polylines and 3D polylines are judged; every other type
        /// returns false.
        /// </summary>
        private static bool TryEraseZeroLengthEntity(Entity entity)
        {
            if (entity == null)
            {
                return false;
            }

            if (entity is Line line)
            {
                return line.StartPoint.DistanceTo(line.EndPoint) <= 1e-8 && TryErase(entity);
            }

            if (entity is Polyline polyline)
            {
                // A polyline with zero or one vertex is erased without being measured.
                if (polyline.NumberOfVertices < 2)
                {
                    return TryErase(entity);
                }

                // Length is the sum of straight vertex-to-vertex distances, plus the closing
                // segment when Closed is set. Vertices (0,0),(0,0),(0,0) sum to 0 and are erased,
                // while (0,0),(3,4) sums to 5 and stays.
                double length = 0d;
                for (int i = 1; i < polyline.NumberOfVertices; i++)
                {
                    length += polyline.GetPoint2dAt(i - 1).GetDistanceTo(polyline.GetPoint2dAt(i));
                }

                if (polyline.Closed)
                {
                    length += polyline.GetPoint2dAt(polyline.NumberOfVertices - 1).GetDistanceTo(polyline.GetPoint2dAt(0));
                }

                return length <= 1e-8 && TryErase(entity);
            }

            if (entity is Polyline3d polyline3d)
            {
                // 3D polylines are judged by vertex count alone: fewer than two vertex ids means
                // the polyline is erased, whatever the vertex positions.
                var count = polyline3d.Cast<ObjectId>().Count();
                return count < 2 && TryErase(entity);
            }

            return false;
        }

        /// <summary>
        /// Stores the entity's key in the block's set on first sight and answers true for any later
        /// entity with the same key. Types without a key are never duplicates and add nothing to
        /// the set.
        /// </summary>
        private static bool IsDuplicateEntity(Entity entity, HashSet<string> seen)
        {
            var key = BuildEntityKey(entity);
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            if (seen.Contains(key))
            {
                return true;
            }

            seen.Add(key);
            return false;
        }

        /// <summary>
        /// Builds a text key from a type tag, the layer name and rounded geometry, for lines,
        /// lightweight polylines and circles. Every other type gets an empty key.
        /// </summary>
        private static string BuildEntityKey(Entity entity)
        {
            if (entity == null)
            {
                return string.Empty;
            }

            if (entity is Line line)
            {
                var a = line.StartPoint;
                var b = line.EndPoint;
                var pointA = FormatPoint(a);
                var pointB = FormatPoint(b);
                // The ends are put in ordinal order so a line and its reverse share a key. For
                // (1,2,0)-(0,0,0), pointA "1,2,0" sorts after "0,0,0", so the two are swapped.
                if (string.CompareOrdinal(pointA, pointB) > 0)
                {
                    var temp = pointA;
                    pointA = pointB;
                    pointB = temp;
                }

                return "LINE|" + entity.Layer + "|" + pointA + "|" + pointB;
            }

            if (entity is Polyline polyline)
            {
                var points = new List<string>();
                for (int i = 0; i < polyline.NumberOfVertices; i++)
                {
                    // Vertices keep their order and take the polyline's elevation as Z. The same
                    // outline drawn from another start vertex, or in reverse, therefore gets a
                    // different key.
                    points.Add(FormatPoint(new Point3d(polyline.GetPoint2dAt(i).X, polyline.GetPoint2dAt(i).Y, polyline.Elevation)));
                }

                return "PL|" + entity.Layer + "|" + string.Join(";", points);
            }

            if (entity is Circle circle)
            {
                // The radius is rounded to five decimals, one more than FormatPoint gives
                // coordinates.
                return "C|" + entity.Layer + "|" + FormatPoint(circle.Center) + "|" + circle.Radius.ToString("0.#####", CultureInfo.InvariantCulture);
            }

            return string.Empty;
        }

        /// <summary>
        /// Computes the bounding rectangle of all entities in the current space, whether model
        /// space or a layout, skipping erased and preview entities. It returns four corners running
        /// counter-clockwise from the lower left. When the space can't be read or no entity
        /// supplied extents, it returns an empty list with a warning.
        /// </summary>
        private static List<GeometryPoint> BuildGlobalBoundary(Document document, out string warning)
        {
            warning = string.Empty;
            var result = new List<GeometryPoint>();
            using (document.LockDocument())
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var modelSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                    if (modelSpace == null)
                    {
                        warning = "未能读取当前空间。";
                        return result;
                    }

                    // Once this flag turns true, the first entity's box replaces the default
                    // Extents3d instead of being merged into it, so the default box plays no part.
                    bool first = false;
                    Extents3d extents = new Extents3d();
                    foreach (ObjectId id in modelSpace)
                    {
                        var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                        if (entity == null || entity.IsErased || IsTemporaryPreview(entity))
                        {
                            continue;
                        }

                        try
                        {
                            // An entity whose extents cannot be computed throws here and is left
                            // out of the range.
                            var e = entity.GeometricExtents;
                            if (!first)
                            {
                                extents = e;
                                first = true;
                            }
                            else
                            {
                                extents.AddExtents(e);
                            }
                        }
                        catch
                        {
                        }
                    }

                    transaction.Commit();
                    if (!first)
                    {
                        warning = "当前图纸没有可用于全局范围的图元。";
                        return result;
                    }

                    // Z is dropped: extents (0,0,0)-(10,5,2) give the corners (0,0), (10,0),
                    // (10,5), (0,5).
                    result.Add(new GeometryPoint(extents.MinPoint.X, extents.MinPoint.Y));
                    result.Add(new GeometryPoint(extents.MaxPoint.X, extents.MinPoint.Y));
                    result.Add(new GeometryPoint(extents.MaxPoint.X, extents.MaxPoint.Y));
                    result.Add(new GeometryPoint(extents.MinPoint.X, extents.MaxPoint.Y));
                }
            }

            return result;
        }

        /// <summary>
        /// Asks for two opposite corners, the second shown as a rubber-band rectangle from the
        /// first. It returns the axis-aligned rectangle they span, or an empty list when either
        /// prompt ends with anything other than OK.
        /// </summary>
        private static List<GeometryPoint> PromptRectangleBoundary(Editor editor)
        {
            var result = new List<GeometryPoint>();
            var first = editor.GetPoint("\n指定矩形第一角点: ");
            if (first.Status != PromptStatus.OK)
            {
                return result;
            }

            var options = new PromptCornerOptions("\n指定矩形对角点: ", first.Value);
            var second = editor.GetCorner(options);
            if (second.Status != PromptStatus.OK)
            {
                return result;
            }

            // Coordinates are used as the prompts return them. Min and max make the order of picks
            // irrelevant: picking (10,5) then (2,8) yields (2,5), (10,5), (10,8), (2,8).
            double minX = Math.Min(first.Value.X, second.Value.X);
            double minY = Math.Min(first.Value.Y, second.Value.Y);
            double maxX = Math.Max(first.Value.X, second.Value.X);
            double maxY = Math.Max(first.Value.Y, second.Value.Y);

            result.Add(new GeometryPoint(minX, minY));
            result.Add(new GeometryPoint(maxX, minY));
            result.Add(new GeometryPoint(maxX, maxY));
            result.Add(new GeometryPoint(minX, maxY));
            return result;
        }

        /// <summary>
        /// Lets the user pick a closed lightweight polyline and returns its vertex positions, with
        /// bulges dropped, along with its handle as text. On cancel, a wrong type or an open
        /// polyline it returns null with a warning and leaves the handle empty.
        /// </summary>
        private static List<GeometryPoint> PromptPolylineBoundary(Document document, out string sourceHandle, out string warning)
        {
            sourceHandle = string.Empty;
            warning = string.Empty;

            var options = new PromptEntityOptions("\n选择闭合多段线作为导出边界: ");
            // Picking on a locked layer is allowed because the boundary is only read.
            options.AllowObjectOnLockedLayer = true;
            // The host takes an allowed class only once a reject message is set.
            options.SetRejectMessage("\n所选对象不是多段线。");
            // The true argument asks for an exact type match, so older 2D and 3D polylines are
            // rejected at the prompt.
            options.AddAllowedClass(typeof(Polyline), true);
            var entity = document.Editor.GetEntity(options);
            if (entity.Status != PromptStatus.OK)
            {
                warning = "已取消多段线边界选择。";
                return null;
            }

            using (document.LockDocument())
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var polyline = transaction.GetObject(entity.ObjectId, OpenMode.ForRead, false) as Polyline;
                    if (polyline == null)
                    {
                        warning = "所选对象不是多段线。";
                        return null;
                    }

                    if (!polyline.Closed)
                    {
                        warning = "所选多段线不是闭合边界。";
                        return null;
                    }

                    // The handle is written as the polyline's database handle in hexadecimal text.
                    sourceHandle = polyline.Handle.ToString();
                    var points = new List<GeometryPoint>();
                    for (int i = 0; i < polyline.NumberOfVertices; i++)
                    {
                        var point = polyline.GetPoint2dAt(i);
                        points.Add(new GeometryPoint(point.X, point.Y));
                    }

                    transaction.Commit();
                    return points;
                }
            }
        }

        /// <summary>
        /// Draws the boundary as one closed dashed polyline in the current space, on the temporary
        /// layer, colored ACI 1 with a 0.30 mm lineweight. With fewer than two points or no active
        /// drawing, nothing is drawn.
        /// </summary>
        private static void DrawTemporaryPreview(IReadOnlyList<GeometryPoint> points)
        {
            if (points == null || points.Count < 2)
            {
                return;
            }

            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null || document.Database == null)
            {
                return;
            }

            using (document.LockDocument())
            {
                // The layer is created in its own committed transaction before this one starts, so
                // setting the Layer property below finds it.
                EnsureTemporaryLayer(document.Database);
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var modelSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    if (modelSpace == null)
                    {
                        // Leaving without a commit drops the transaction, so nothing is added.
                        return;
                    }

                    // The dashed linetype has to be loaded before the polyline's Linetype property
                    // is set, and a drawing need not have it.
                    var linetypes = (LinetypeTable)transaction.GetObject(document.Database.LinetypeTableId, OpenMode.ForRead);
                    if (!linetypes.Has("DASHED"))
                    {
                        document.Database.LoadLineTypeFile("DASHED", "acad.lin");
                    }

                    var polyline = new Polyline();
                    for (int i = 0; i < points.Count; i++)
                    {
                        // Zero bulge and zero widths give straight, widthless segments between the
                        // given corners.
                        polyline.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
                    }

                    // Closed adds the segment from the last corner back to the first, so a
                    // rectangle needs only its four corners.
                    polyline.Closed = true;
                    polyline.Layer = TemporaryLayerName;
                    polyline.Color = ApplicationColor.FromColorIndex(ColorMethod.ByAci, 1);
                    polyline.Linetype = "DASHED";
                    polyline.LineWeight = LineWeight.LineWeight030;
                    modelSpace.AppendEntity(polyline);
                    transaction.AddNewlyCreatedDBObject(polyline, true);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Creates the temporary layer, colored ACI 1, only when the layer table lacks it, and
        /// opens the table for write only in that case. It relies on the document lock its caller
        /// already holds.
        /// </summary>
        private static void EnsureTemporaryLayer(Database database)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
                if (!layerTable.Has(TemporaryLayerName))
                {
                    layerTable.UpgradeOpen();
                    var layer = new LayerTableRecord
                    {
                        Name = TemporaryLayerName,
                        Color = ApplicationColor.FromColorIndex(ColorMethod.ByAci, 1)
                    };
                    layerTable.Add(layer);
                    transaction.AddNewlyCreatedDBObject(layer, true);
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the host refuses the erase, so the caller goes on
        /// processing the entity.
        /// </summary>
        private static bool TryErase(Entity entity)
        {
            try
            {
                entity.Erase();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An absolute tolerance of 1e-8 drawing units, not scaled to the drawing's size.
        /// </summary>
        private static bool IsZero(double value)
        {
            return Math.Abs(value) < 1e-8;
        }

        private static string FormatPoint(Point3d point)
        {
            // Each coordinate gets at most four decimals in invariant culture, with trailing zeros
            // dropped. (1.23456, 2, 0) becomes "1.2346,2,0", so points closer than about 0.00005
            // can share a string.
            return point.X.ToString("0.####", CultureInfo.InvariantCulture) + "," +
                   point.Y.ToString("0.####", CultureInfo.InvariantCulture) + "," +
                   point.Z.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
