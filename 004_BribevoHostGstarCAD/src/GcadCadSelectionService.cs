/*
 * Lets the user pick entities in the active GstarCAD document, or looks them up by layer or
 * handle, and reports each as a CadSelectedEntityInfo with its layer, handle, type name, flattened
 * text and 2D geometry. Each public lookup takes the active document, locks it, opens a
 * transaction, reads entities ForRead, then runs BuildEntityInfo and TryAssignExtents on each
 * before committing. Text comes from CollectTextFragments, which walks text, attribute references
 * and nested block contents under their accumulated block transforms. ExtractTextContent then
 * orders those fragments top to bottom and left to right. A multi-pick of text is merged into one
 * result by BuildCombinedTextInfo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using GrxCAD.Runtime;
using Bribevo.Cad.Abstractions;
using Application = GrxCAD.ApplicationServices.Application;

namespace Bribevo.Host.GstarCAD
{
    public sealed class GcadCadSelectionService : ICadSelectionService
    {
        public string PromptForEntityLayerName(string promptMessage)
        {
            // Yields null when no document is active or the pick is cancelled; otherwise the layer
            // name, which BuildEntityInfo turns into an empty string rather than null.
            return PromptForEntityInfo(promptMessage)?.LayerName;
        }

        public CadSelectedEntityInfo PromptForEntityInfo(string promptMessage)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document?.Editor == null)
            {
                return null;
            }

            // A blank prompt falls back to a default message, and the leading newline starts the
            // prompt on a fresh command-line row.
            var options = new PromptEntityOptions("\n" + (string.IsNullOrWhiteSpace(promptMessage) ? "Select entity:" : promptMessage))
            {
                // Entities on locked layers may be picked because they are only opened for
                // reading.
                AllowObjectOnLockedLayer = true
            };
            var result = document.Editor.GetEntity(options);
            // Escape, cancel or any other non-OK status returns null with no transaction opened.
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }

            // The lock is taken before the transaction starts and released after it is disposed,
            // because the using blocks dispose in reverse order.
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // A picked object that is not an Entity becomes null, so BuildEntityInfo returns
                // null and the extents step is skipped.
                var entity = transaction.GetObject(result.ObjectId, OpenMode.ForRead, false) as Entity;
                var info = BuildEntityInfo(entity, transaction);
                if (info != null)
                {
                    // Guarded because TryAssignExtents writes straight into info.
                    TryAssignExtents(entity, info);
                }
                transaction.Commit();
                return info;
            }
        }

        public CadSelectedEntityInfo PromptForTextInfo(string promptMessage, bool allowMultipleSelection)
        {
            // A single pick delegates entirely, so it returns entities even when they hold no
            // text; only the multi-pick path filters on text.
            if (!allowMultipleSelection)
            {
                return PromptForEntityInfo(promptMessage);
            }

            var document = Application.DocumentManager.MdiActiveDocument;
            if (document?.Editor == null)
            {
                return null;
            }

            var options = new PromptSelectionOptions
            {
                MessageForAdding = "\n" + (string.IsNullOrWhiteSpace(promptMessage) ? "请选择文字对象，可单选建筑文字或多选多个单行文字:" : promptMessage)
            };
            var result = document.Editor.GetSelection(options);
            // An empty selection set is treated the same as a cancel.
            if (result.Status != PromptStatus.OK || result.Value == null || result.Value.Count <= 0)
            {
                return null;
            }

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var infos = new List<CadSelectedEntityInfo>();
                foreach (SelectedObject selected in result.Value)
                {
                    if (selected == null)
                    {
                        continue;
                    }

                    var entity = transaction.GetObject(selected.ObjectId, OpenMode.ForRead, false) as Entity;
                    var info = BuildEntityInfo(entity, transaction);
                    // Entities with no extractable text, such as lines, are dropped before extents
                    // are read.
                    if (info == null || string.IsNullOrWhiteSpace(info.TextContent))
                    {
                        continue;
                    }

                    TryAssignExtents(entity, info);
                    infos.Add(info);
                }

                transaction.Commit();
                // Returns null when no selected entity carried text.
                return BuildCombinedTextInfo(infos);
            }
        }

        /// <summary>
        /// Only top-level entities of the current space are matched, case-insensitively by layer;
        /// entities nested inside block definitions are not scanned by layer.
        /// </summary>
        public IReadOnlyList<CadSelectedEntityInfo> GetEntityInfosByLayer(string layerName)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null || string.IsNullOrWhiteSpace(layerName))
            {
                return Array.Empty<CadSelectedEntityInfo>();
            }

            var results = new List<CadSelectedEntityInfo>();
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var btr = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null)
                {
                    return results;
                }

                foreach (ObjectId objectId in btr)
                {
                    var entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                    if (entity == null)
                    {
                        continue;
                    }

                    if (!string.Equals(entity.Layer ?? string.Empty, layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var info = BuildEntityInfo(entity, transaction);
                    TryAssignExtents(entity, info);
                    results.Add(info);
                }
                transaction.Commit();
            }

            // Sorts by type name, then handle, both as ordinal text, so handle order is not
            // numeric: "1A" (26) sorts before "2".
            return results
                .OrderBy(item => item.EntityType, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Handle, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public CadSelectedEntityInfo GetEntityInfoByHandle(string handle)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null || string.IsNullOrWhiteSpace(handle))
            {
                return null;
            }

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // Unparseable or unknown handles come back as ObjectId.Null and give a null
                // result.
                var objectId = TryGetObjectId(document.Database, handle);
                if (objectId.IsNull)
                {
                    return null;
                }

                var entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                var info = BuildEntityInfo(entity, transaction);
                if (info != null)
                {
                    TryAssignExtents(entity, info);
                }

                transaction.Commit();
                return info;
            }
        }

        /// <summary>
        /// EntityType is the runtime class name of the managed entity, such as "DBText" or
        /// "Polyline".
        /// </summary>
        private static CadSelectedEntityInfo BuildEntityInfo(Entity entity, Transaction transaction)
        {
            if (entity == null)
            {
                return null;
            }

            return new CadSelectedEntityInfo
            {
                LayerName = entity.Layer ?? string.Empty,
                Handle = entity.Handle.ToString(),
                EntityType = entity.GetType().Name,
                TextContent = ExtractTextContent(entity, transaction)
            };
        }

        /// <summary>
        /// If reading the extents or outline throws, every geometry field is reset, so callers
        /// never see a partly filled box.
        /// </summary>
        private static void TryAssignExtents(Entity entity, CadSelectedEntityInfo info)
        {
            try
            {
                var extents = entity.GeometricExtents;
                info.MinPoint = new CadPoint(extents.MinPoint.X, extents.MinPoint.Y);
                info.MaxPoint = new CadPoint(extents.MaxPoint.X, extents.MaxPoint.Y);
                info.OutlinePoints = ExtractOutlinePoints(entity);
                // Only a lightweight Polyline can report a closed outline; every other type
                // reports false.
                info.IsClosedOutline = entity is Polyline polyline && polyline.Closed;
            }
            catch
            {
                info.MinPoint = null;
                info.MaxPoint = null;
                info.OutlinePoints = new List<CadPoint>();
                info.IsClosedOutline = false;
            }
        }

        /// <summary>
        /// Reading order is by box centre, Y descending then X ascending; pieces centred at
        /// (10,50), (0,20) and (30,50) come out as (10,50), (30,50), (0,20), and their trimmed
        /// texts are joined with no separator.
        /// </summary>
        private static CadSelectedEntityInfo BuildCombinedTextInfo(IReadOnlyList<CadSelectedEntityInfo> infos)
        {
            var ordered = (infos ?? Array.Empty<CadSelectedEntityInfo>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.TextContent))
                .OrderByDescending(item => GetSortY(item))
                .ThenBy(item => GetSortX(item))
                .ToList();
            if (ordered.Count == 0)
            {
                return null;
            }

            // Each bound is taken separately over the pieces that have extents, so pieces without
            // geometry are ignored; if none have any, the bound falls back to 0.
            var minX = ordered.Where(item => item.MinPoint != null).Select(item => item.MinPoint.X).DefaultIfEmpty(0d).Min();
            var minY = ordered.Where(item => item.MinPoint != null).Select(item => item.MinPoint.Y).DefaultIfEmpty(0d).Min();
            var maxX = ordered.Where(item => item.MaxPoint != null).Select(item => item.MaxPoint.X).DefaultIfEmpty(0d).Max();
            var maxY = ordered.Where(item => item.MaxPoint != null).Select(item => item.MaxPoint.Y).DefaultIfEmpty(0d).Max();
            return new CadSelectedEntityInfo
            {
                LayerName = ordered.Select(item => item.LayerName).FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)) ?? string.Empty,
                Handle = string.Join("|", ordered.Select(item => item.Handle).Where(item => !string.IsNullOrWhiteSpace(item))),
                EntityType = ordered.Count == 1 ? ordered[0].EntityType : "TextGroup",
                TextContent = string.Concat(ordered.Select(item => (item.TextContent ?? string.Empty).Trim())),
                MinPoint = new CadPoint(minX, minY),
                MaxPoint = new CadPoint(maxX, maxY),
                OutlinePoints = new List<CadPoint>(),
                IsClosedOutline = false
            };
        }

        private static ObjectId TryGetObjectId(Database database, string handleText)
        {
            if (database == null || string.IsNullOrWhiteSpace(handleText))
            {
                return ObjectId.Null;
            }

            try
            {
                // Parsed as bare hexadecimal after trimming, so "1F" gives 31 while a "0x" prefix
                // or a value beyond long fails and is caught below.
                var numeric = long.Parse(handleText.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                // The false argument asks for an existing object only; any exception while
                // resolving is turned into ObjectId.Null by the catch.
                return database.GetObjectId(false, new Handle(numeric), 0);
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        private static List<CadPoint> ExtractOutlinePoints(Entity entity)
        {
            var points = new List<CadPoint>();
            // Only lightweight polylines with at least two vertices yield an outline; all other
            // entities give an empty list.
            if (entity is Polyline polyline && polyline.NumberOfVertices >= 2)
            {
                for (var i = 0; i < polyline.NumberOfVertices; i++)
                {
                    var point = polyline.GetPoint2dAt(i);
                    points.Add(new CadPoint(point.X, point.Y));
                }
            }

            return points;
        }

        /// <summary>
        /// Fragments are ordered by transformed Y descending, then X ascending, normalized, and
        /// blank ones dropped; "A" at (0,10) and "B" at (5,0) give "AB".
        /// </summary>
        private static string ExtractTextContent(Entity entity, Transaction transaction)
        {
            var fragments = new List<TextFragment>();
            CollectTextFragments(fragments, entity, transaction, Matrix3d.Identity, 0);
            return string.Concat(fragments
                .OrderByDescending(item => item.Position.Y)
                .ThenBy(item => item.Position.X)
                .Select(item => NormalizeText(item.Text))
                .Where(item => !string.IsNullOrWhiteSpace(item)));
        }

        private static void CollectTextFragments(List<TextFragment> fragments, Entity entity, Transaction transaction, Matrix3d transform, int depth)
        {
            // The top entity is depth 0, so contents nested more than four blocks down are
            // ignored, which also stops a block that contains itself from recursing forever.
            if (entity == null || transaction == null || depth > 4)
            {
                return;
            }

            // Non-constant attribute definitions hold only default values; the attribute references
            // on the block reference carry the actual text.
            if (entity is AttributeDefinition attributeDefinition && !attributeDefinition.Constant)
            {
                return;
            }

            if (entity is DBText dbText)
            {
                // Plain text contributes its insertion Position under the accumulated transform.
                fragments.Add(new TextFragment(dbText.Position.TransformBy(transform), dbText.TextString ?? string.Empty));
                return;
            }

            if (entity is MText mText)
            {
                // MText Contents keeps inline formatting codes; NormalizeText strips only
                // paragraph markers and line breaks.
                fragments.Add(new TextFragment(mText.Location.TransformBy(transform), mText.Contents ?? string.Empty));
                return;
            }

            if (entity is AttributeReference attributeReference)
            {
                fragments.Add(new TextFragment(attributeReference.Position.TransformBy(transform), attributeReference.TextString ?? string.Empty));
                return;
            }

            // Any entity type other than the text kinds above and block references contributes
            // nothing.
            if (!(entity is BlockReference blockReference))
            {
                return;
            }

            // The reference's own attributes are placed with the outer transform only, not
            // BlockTransform, because they belong to the reference rather than to the block
            // definition.
            foreach (ObjectId attributeId in blockReference.AttributeCollection)
            {
                var attribute = transaction.GetObject(attributeId, OpenMode.ForRead, false) as AttributeReference;
                if (attribute == null)
                {
                    continue;
                }

                fragments.Add(new TextFragment(attribute.Position.TransformBy(transform), attribute.TextString ?? string.Empty));
            }

            var blockTableRecord = transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
            if (blockTableRecord == null)
            {
                return;
            }

            // Composing the outer transform with BlockTransform maps the definition's coordinates
            // into the space of the top-level entity, whatever the nesting depth.
            var childTransform = transform * blockReference.BlockTransform;
            foreach (ObjectId childId in blockTableRecord)
            {
                var child = transaction.GetObject(childId, OpenMode.ForRead, false) as Entity;
                CollectTextFragments(fragments, child, transaction, childTransform, depth + 1);
            }
        }

        /// <summary>
        /// Removes MText paragraph markers and line breaks and then trims, so multi-line text
        /// becomes one run; all other formatting codes stay.
        /// </summary>
        private static string NormalizeText(string text)
        {
            return (text ?? string.Empty)
                .Replace("\\P", string.Empty)
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty)
                .Trim();
        }

        /// <summary>
        /// The centre falls back to 0 on a missing side, so an entity without extents sorts as
        /// though centred at X 0.
        /// </summary>
        private static double GetSortX(CadSelectedEntityInfo info)
        {
            return ((info?.MinPoint?.X ?? 0d) + (info?.MaxPoint?.X ?? 0d)) / 2d;
        }

        /// <summary>
        /// Same rule as GetSortX for the Y centre.
        /// </summary>
        private static double GetSortY(CadSelectedEntityInfo info)
        {
            return ((info?.MinPoint?.Y ?? 0d) + (info?.MaxPoint?.Y ?? 0d)) / 2d;
        }

        /// <summary>
        /// Keeps only X and Y of the transformed position, so Z plays no part in fragment ordering.
        /// </summary>
        private sealed class TextFragment
        {
            public TextFragment(Point3d position, string text)
            {
                Position = new CadPoint(position.X, position.Y);
                Text = text ?? string.Empty;
            }

            public CadPoint Position { get; }
            public string Text { get; }
        }
    }
}
