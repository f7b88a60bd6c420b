/*
 * Reads entities from the active ZWCAD drawing, found by an interactive pick, a multi-selection, a
 * layer name or a handle string, and turns each into a CadSelectedEntityInfo with its layer,
 * handle, type name, text and 2D extents. Each public entry point opens a transaction under a
 * document lock and passes each entity through BuildEntityInfo and then TryAssignExtents. Text
 * comes from CollectTextFragments, which descends into block references and orders the pieces top
 * to bottom, then left to right. Several selected texts are merged into one info by
 * BuildCombinedTextInfo. The class holds no state and looks up MdiActiveDocument on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bribevo.Cad.Abstractions;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using DbTransaction = ZwSoft.ZwCAD.DatabaseServices.Transaction;

namespace Bribevo.Host.ZWCAD
{
    public sealed class ZwCadSelectionService : ICadSelectionService
    {
        /// <summary>
        /// Only projects LayerName, so it yields null whenever PromptForEntityInfo does: no active
        /// editor, a cancelled pick, or a picked object that is not an Entity.
        /// </summary>
        public string PromptForEntityLayerName(string promptMessage)
        {
            return PromptForEntityInfo(promptMessage)?.LayerName;
        }

        public CadSelectedEntityInfo PromptForEntityInfo(string promptMessage)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document?.Editor == null)
            {
                return null;
            }

            // The leading newline starts the prompt on a fresh command-line row, and a blank
            // message falls back to a default. Entities on locked layers may be picked because
            // they are only read.
            PromptEntityOptions options = new PromptEntityOptions("\n" + (string.IsNullOrWhiteSpace(promptMessage) ? "Select entity:" : promptMessage))
            {
                AllowObjectOnLockedLayer = true,
            };

            PromptEntityResult result = document.Editor.GetEntity(options);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }

            // The prompt runs before the lock is taken, so the lock and transaction cover only the
            // read. Objects are opened ForRead and nothing is written before Commit.
            using (document.LockDocument())
            using (DbTransaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                // A non-entity object becomes null here. BuildEntityInfo then returns null, and
                // the extents step is skipped.
                Entity entity = transaction.GetObject(result.ObjectId, OpenMode.ForRead, false) as Entity;
                CadSelectedEntityInfo info = BuildEntityInfo(entity, transaction);
                if (info != null)
                {
                    TryAssignExtents(entity, info);
                }
                transaction.Commit();
                return info;
            }
        }

        /// <summary>
        /// With one selection this defers to PromptForEntityInfo, so it uses that prompt and
        /// returns any entity, even one without text. The multi path keeps only entities with text
        /// and merges them.
        /// </summary>
        public CadSelectedEntityInfo PromptForTextInfo(string promptMessage, bool allowMultipleSelection)
        {
            if (!allowMultipleSelection)
            {
                return PromptForEntityInfo(promptMessage);
            }

            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document?.Editor == null)
            {
                return null;
            }

            PromptSelectionOptions options = new PromptSelectionOptions
            {
                MessageForAdding = "\n" + (string.IsNullOrWhiteSpace(promptMessage)
                    ? "请选择文字对象，可单选建筑文字或多选多个单行文字:"
                    : promptMessage),
            };

            PromptSelectionResult result = document.Editor.GetSelection(options);
            // An empty or cancelled selection returns null, not an empty merged info.
            if (result.Status != PromptStatus.OK || result.Value == null || result.Value.Count <= 0)
            {
                return null;
            }

            using (document.LockDocument())
            using (DbTransaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                List<CadSelectedEntityInfo> infos = new List<CadSelectedEntityInfo>();
                foreach (SelectedObject selectedObject in result.Value)
                {
                    if (selectedObject == null)
                    {
                        continue;
                    }

                    Entity entity = transaction.GetObject(selectedObject.ObjectId, OpenMode.ForRead, false) as Entity;
                    CadSelectedEntityInfo info = BuildEntityInfo(entity, transaction);
                    // Entities without text, such as lines, are dropped. If nothing survives,
                    // BuildCombinedTextInfo returns null.
                    if (info == null || string.IsNullOrWhiteSpace(info.TextContent))
                    {
                        continue;
                    }

                    TryAssignExtents(entity, info);
                    infos.Add(info);
                }

                transaction.Commit();
                return BuildCombinedTextInfo(infos);
            }
        }

        /// <summary>
        /// Scans only the direct contents of the current space, not entities nested in blocks, and
        /// matches the layer case-insensitively. Sorting is textual on type name and then on
        /// handle, so handle "100" comes before "1A" even though 0x100 is larger than 0x1A.
        /// </summary>
        public IReadOnlyList<CadSelectedEntityInfo> GetEntityInfosByLayer(string layerName)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null || string.IsNullOrWhiteSpace(layerName))
            {
                return Array.Empty<CadSelectedEntityInfo>();
            }

            List<CadSelectedEntityInfo> results = new List<CadSelectedEntityInfo>();
            using (document.LockDocument())
            using (DbTransaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                BlockTableRecord currentSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                if (currentSpace == null)
                {
                    // Returns early without committing; disposing the transaction ends it.
                    return results;
                }

                foreach (ObjectId objectId in currentSpace)
                {
                    Entity entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                    if (entity == null)
                    {
                        continue;
                    }

                    if (!string.Equals(entity.Layer ?? string.Empty, layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The entity is non-null here, so BuildEntityInfo always returns an info.
                    CadSelectedEntityInfo info = BuildEntityInfo(entity, transaction);
                    TryAssignExtents(entity, info);
                    results.Add(info);
                }

                transaction.Commit();
            }

            return results
                .OrderBy(item => item.EntityType, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Handle, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Expects the hex text that BuildEntityInfo stores, such as "2F". A blank, unparsable or
        /// unknown handle, or one naming a non-entity object, yields null.
        /// </summary>
        public CadSelectedEntityInfo GetEntityInfoByHandle(string handle)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null || string.IsNullOrWhiteSpace(handle))
            {
                return null;
            }

            using (document.LockDocument())
            using (DbTransaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                ObjectId objectId = TryGetObjectId(document.Database, handle);
                if (objectId.IsNull)
                {
                    return null;
                }

                Entity entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                CadSelectedEntityInfo info = BuildEntityInfo(entity, transaction);
                if (info != null)
                {
                    TryAssignExtents(entity, info);
                }
                transaction.Commit();
                return info;
            }
        }

        /// <summary>
        /// EntityType is the managed class name, for example "DBText" or "Polyline". A null layer
        /// is stored as an empty string.
        /// </summary>
        private static CadSelectedEntityInfo BuildEntityInfo(Entity entity, DbTransaction transaction)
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
                TextContent = ExtractTextContent(entity, transaction),
            };
        }

        /// <summary>
        /// Reading GeometricExtents can throw for some entities. The catch resets all four geometry
        /// fields so no partly assigned state is left behind. Only a Polyline can report a closed
        /// outline.
        /// </summary>
        private static void TryAssignExtents(Entity entity, CadSelectedEntityInfo info)
        {
            try
            {
                Extents3d extents = entity.GeometricExtents;
                info.MinPoint = new CadPoint(extents.MinPoint.X, extents.MinPoint.Y);
                info.MaxPoint = new CadPoint(extents.MaxPoint.X, extents.MaxPoint.Y);
                info.OutlinePoints = ExtractOutlinePoints(entity);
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
        /// Orders items by the centre of their boxes, higher Y first and then lower X. Centres
        /// (0,10), (5,10) and (0,5) therefore give reading order A, B, C. Texts are trimmed and
        /// joined with no separator, handles are joined with "|", and more than one item gives the
        /// type "TextGroup".
        /// </summary>
        private static CadSelectedEntityInfo BuildCombinedTextInfo(IReadOnlyList<CadSelectedEntityInfo> infos)
        {
            List<CadSelectedEntityInfo> sorted = (infos ?? Array.Empty<CadSelectedEntityInfo>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.TextContent))
                .OrderByDescending(item => GetSortY(item))
                .ThenBy(item => GetSortX(item))
                .ToList();
            if (sorted.Count == 0)
            {
                return null;
            }

            // The merged box is the union of the items that have extents. If none has them,
            // DefaultIfEmpty makes it (0,0)-(0,0).
            double minX = sorted.Where(item => item.MinPoint != null).Select(item => item.MinPoint.X).DefaultIfEmpty(0d).Min();
            double minY = sorted.Where(item => item.MinPoint != null).Select(item => item.MinPoint.Y).DefaultIfEmpty(0d).Min();
            double maxX = sorted.Where(item => item.MaxPoint != null).Select(item => item.MaxPoint.X).DefaultIfEmpty(0d).Max();
            double maxY = sorted.Where(item => item.MaxPoint != null).Select(item => item.MaxPoint.Y).DefaultIfEmpty(0d).Max();

            return new CadSelectedEntityInfo
            {
                LayerName = sorted.Select(item => item.LayerName).FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)) ?? string.Empty,
                Handle = string.Join("|", sorted.Select(item => item.Handle).Where(item => !string.IsNullOrWhiteSpace(item))),
                EntityType = sorted.Count == 1 ? sorted[0].EntityType : "TextGroup",
                TextContent = string.Concat(sorted.Select(item => (item.TextContent ?? string.Empty).Trim())),
                MinPoint = new CadPoint(minX, minY),
                MaxPoint = new CadPoint(maxX, maxY),
                OutlinePoints = new List<CadPoint>(),
                IsClosedOutline = false,
            };
        }

        /// <summary>
        /// Parses plain hex digits; a "0x" prefix fails NumberStyles.HexNumber. Parse errors,
        /// overflow and lookup exceptions all become ObjectId.Null, which callers test with IsNull.
        /// </summary>
        private static ObjectId TryGetObjectId(Database database, string handleText)
        {
            if (database == null || string.IsNullOrWhiteSpace(handleText))
            {
                return ObjectId.Null;
            }

            try
            {
                long rawValue = long.Parse(handleText.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return database.GetObjectId(false, new Handle(rawValue), 0);
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Only a lightweight Polyline with at least two vertices gives points, and only its
        /// vertices as GetPoint2dAt reports them; arc bulges are not kept. Any other entity gives
        /// an empty list.
        /// </summary>
        private static List<CadPoint> ExtractOutlinePoints(Entity entity)
        {
            List<CadPoint> points = new List<CadPoint>();
            if (entity is Polyline polyline && polyline.NumberOfVertices >= 2)
            {
                for (int i = 0; i < polyline.NumberOfVertices; i++)
                {
                    Point2d point = polyline.GetPoint2dAt(i);
                    points.Add(new CadPoint(point.X, point.Y));
                }
            }

            return points;
        }

        /// <summary>
        /// Fragments are sorted by transformed position, higher Y first and then lower X, cleaned
        /// by NormalizeText, and the blank ones dropped before joining. For example, "A" at y=10
        /// and "B" at y=5 give "AB".
        /// </summary>
        private static string ExtractTextContent(Entity entity, DbTransaction transaction)
        {
            List<TextFragment> fragments = new List<TextFragment>();
            CollectTextFragments(fragments, entity, transaction, Matrix3d.Identity, 0);
            return string.Concat(fragments
                .OrderByDescending(item => item.Position.Y)
                .ThenBy(item => item.Position.X)
                .Select(item => NormalizeText(item.Text))
                .Where(item => !string.IsNullOrWhiteSpace(item)));
        }

        private static void CollectTextFragments(List<TextFragment> fragments, Entity entity, DbTransaction transaction, Matrix3d transform, int depth)
        {
            // The top-level entity is depth 0, so nested blocks are entered down to depth 4 and
            // anything deeper is ignored.
            if (entity == null || transaction == null || depth > 4)
            {
                return;
            }

            switch (entity)
            {
                case AttributeDefinition definition when !definition.Constant:
                    // Non-constant attribute definitions hold only default values; the attribute
                    // references on the block reference carry the actual text.
                    break;
                // A constant AttributeDefinition fails the guard above and lands here, since it is
                // a DBText, so its fixed text is collected.
                case DBText text:
                    fragments.Add(new TextFragment(text.Position.TransformBy(transform), text.TextString ?? string.Empty));
                    break;
                case MText mText:
                    fragments.Add(new TextFragment(mText.Location.TransformBy(transform), mText.Contents ?? string.Empty));
                    break;
                case BlockReference blockReference:
                    // Attribute positions already sit in the space that holds the block reference,
                    // so they take the incoming transform and not BlockTransform.
                    foreach (ObjectId attId in blockReference.AttributeCollection)
                    {
                        AttributeReference attribute = transaction.GetObject(attId, OpenMode.ForRead, false) as AttributeReference;
                        if (attribute == null)
                        {
                            continue;
                        }

                        fragments.Add(new TextFragment(attribute.Position.TransformBy(transform), attribute.TextString ?? string.Empty));
                    }

                    BlockTableRecord blockRecord = transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                    if (blockRecord == null)
                    {
                        break;
                    }

                    // Children are stored in block-definition coordinates. The outer transform is
                    // applied after this block's own, so positions in nested blocks end up in the
                    // top-level entity's space.
                    Matrix3d nextTransform = transform * blockReference.BlockTransform;
                    foreach (ObjectId objectId in blockRecord)
                    {
                        Entity childEntity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                        CollectTextFragments(fragments, childEntity, transaction, nextTransform, depth + 1);
                    }
                    break;
            }
        }

        /// <summary>
        /// Removes the MText paragraph code \P and line breaks, then trims, so "Line1\PLine2"
        /// becomes "Line1Line2". Other MText formatting codes are left in the text.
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
        /// A missing corner counts as 0. With MinPoint null and MaxPoint.X = 10 the result is 5.
        /// </summary>
        private static double GetSortX(CadSelectedEntityInfo info)
        {
            return ((info?.MinPoint?.X ?? 0d) + (info?.MaxPoint?.X ?? 0d)) / 2d;
        }

        private static double GetSortY(CadSelectedEntityInfo info)
        {
            return ((info?.MinPoint?.Y ?? 0d) + (info?.MaxPoint?.Y ?? 0d)) / 2d;
        }

        /// <summary>
        /// Keeps only X and Y of the transformed point, dropping Z, and stores null text as an
        /// empty string.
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
