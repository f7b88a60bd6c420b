/*
 * Lets the user pick entities in the active AutoCAD document, or finds them by layer or handle,
 * and turns each into a CadSelectedEntityInfo holding its layer, handle, type name, text and
 * geometry. Every public lookup locks the document, reads inside a transaction, and commits before
 * returning. Text is gathered from text entities, attributes and nested block contents, moved into
 * the outer coordinate space, then ordered top to bottom and left to right. A multi-pick of text
 * objects is merged into one combined info whose bounds cover all of its parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.AutoCAD;

public sealed class AutoCadSelectionService : ICadSelectionService
{
    public string? PromptForEntityLayerName(string promptMessage)
    {
        // Null when there is no active document, the prompt is cancelled, or the picked object is
        // not an Entity.
        return PromptForEntityInfo(promptMessage)?.LayerName;
    }

    public CadSelectedEntityInfo? PromptForEntityInfo(string promptMessage)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document?.Editor is null)
        {
            return null;
        }

        // A blank message falls back to a default prompt, and the leading newline starts the
        // prompt on a fresh command line.
        var opts = new PromptEntityOptions("\n" + (string.IsNullOrWhiteSpace(promptMessage) ? "Select entity:" : promptMessage))
        {
            // Picks on locked layers are allowed because the entity is only opened for read.
            AllowObjectOnLockedLayer = true
        };

        var result = document.Editor.GetEntity(opts);
        if (result.Status != PromptStatus.OK)
        {
            return null;
        }

        using (document.LockDocument())
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            var entity = transaction.GetObject(result.ObjectId, OpenMode.ForRead, false) as Entity;
            var info = BuildEntityInfo(entity, transaction);
            if (info is not null)
            {
                // Extents are only read once the object is known to be an Entity.
                TryAssignExtents(entity, info);
            }
            transaction.Commit();
            return info;
        }
    }

    public CadSelectedEntityInfo? PromptForTextInfo(string promptMessage, bool allowMultipleSelection)
    {
        // A single pick goes through the plain entity path, so its result is not merged and keeps
        // its own outline and closed flag.
        if (!allowMultipleSelection)
        {
            return PromptForEntityInfo(promptMessage);
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document?.Editor is null)
        {
            return null;
        }

        // A blank message falls back to the built-in default prompt.
        var options = new PromptSelectionOptions
        {
            MessageForAdding = "\n" + (string.IsNullOrWhiteSpace(promptMessage) ? "请选择文字对象，可单选建筑文字或多选多个单行文字:" : promptMessage)
        };

        var result = document.Editor.GetSelection(options);
        if (result.Status != PromptStatus.OK || result.Value is null || result.Value.Count <= 0)
        {
            return null;
        }

        using (document.LockDocument())
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            var infos = new List<CadSelectedEntityInfo>();
            foreach (SelectedObject selected in result.Value)
            {
                if (selected is null)
                {
                    continue;
                }

                var entity = transaction.GetObject(selected.ObjectId, OpenMode.ForRead, false) as Entity;
                var info = BuildEntityInfo(entity, transaction);
                // Entities without text are dropped. If nothing in the selection carries text,
                // BuildCombinedTextInfo gets an empty list and returns null.
                if (info is not null && !string.IsNullOrWhiteSpace(info.TextContent))
                {
                    TryAssignExtents(entity, info);
                    infos.Add(info);
                }
            }

            transaction.Commit();
            return BuildCombinedTextInfo(infos);
        }
    }

    public IReadOnlyList<CadSelectedEntityInfo> GetEntityInfosByLayer(string layerName)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null || string.IsNullOrWhiteSpace(layerName))
        {
            return Array.Empty<CadSelectedEntityInfo>();
        }

        var results = new List<CadSelectedEntityInfo>();
        using (document.LockDocument())
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            // Only the top-level entities of the current space are scanned. Entities inside blocks
            // are matched by the block reference's own layer.
            if (transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead) is not BlockTableRecord currentSpace)
            {
                return results;
            }

            foreach (ObjectId objectId in currentSpace)
            {
                if (transaction.GetObject(objectId, OpenMode.ForRead, false) is not Entity entity)
                {
                    continue;
                }

                // Layer names match case-insensitively, and a null layer is compared as empty. A
                // blank layerName was already rejected above.
                if (!string.Equals(entity.Layer ?? string.Empty, layerName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var info = BuildEntityInfo(entity, transaction);
                // BuildEntityInfo cannot return null here, because entity is known to be non-null.
                TryAssignExtents(entity, info);
                results.Add(info);
            }

            transaction.Commit();
        }

        // Handles sort as strings, not as numbers. For example "1F" comes before "2", even though
        // 0x1F is 31.
        return results
            .OrderBy(item => item.EntityType, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Handle, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public CadSelectedEntityInfo? GetEntityInfoByHandle(string handle)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null || string.IsNullOrWhiteSpace(handle))
        {
            return null;
        }

        using (document.LockDocument())
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            // The handle is resolved while the document is locked. An unparsable or unknown handle
            // gives ObjectId.Null.
            var objectId = TryGetObjectId(document.Database, handle);
            if (objectId.IsNull)
            {
                return null;
            }

            var entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
            var info = BuildEntityInfo(entity, transaction);
            if (info is not null)
            {
                TryAssignExtents(entity, info);
            }
            transaction.Commit();
            return info;
        }
    }

    /// <summary>
    /// Handle.ToString gives the hex form that TryGetObjectId parses back. EntityType is the .NET
    /// class name, such as "DBText" or "BlockReference".
    /// </summary>
    private static CadSelectedEntityInfo? BuildEntityInfo(Entity? entity, Transaction? transaction)
    {
        if (entity is null)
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
    /// If reading the extents or the outline throws, all four geometry fields are reset. This
    /// ensures no info is left half-filled.
    /// </summary>
    private static void TryAssignExtents(Entity entity, CadSelectedEntityInfo info)
    {
        try
        {
            var extents = entity.GeometricExtents;
            info.MinPoint = new CadPoint(extents.MinPoint.X, extents.MinPoint.Y);
            info.MaxPoint = new CadPoint(extents.MaxPoint.X, extents.MaxPoint.Y);
            info.OutlinePoints = ExtractOutlinePoints(entity);
            // Only a lightweight Polyline can be flagged closed; any other entity is reported
            // open.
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

    private static CadSelectedEntityInfo? BuildCombinedTextInfo(IReadOnlyList<CadSelectedEntityInfo> infos)
    {
        // Parts are ordered by their bounding-box centre, highest Y first, then lowest X. For
        // example, a part centred at (5,10) comes before one at (0,2), and at equal Y the one with
        // smaller X comes first.
        var items = (infos ?? Array.Empty<CadSelectedEntityInfo>())
            .Where(item => item != null && !string.IsNullOrWhiteSpace(item.TextContent))
            .OrderByDescending(item => GetSortY(item))
            .ThenBy(item => GetSortX(item))
            .ToList();
        if (items.Count == 0)
        {
            return null;
        }

        // Bounds use only parts that have points, and fall back to 0 when none do. For example,
        // parts spanning (0,0)-(10,5) and (12,-3)-(20,2) combine to (0,-3)-(20,5).
        var minX = items.Where(item => item.MinPoint != null).Select(item => item.MinPoint!.X).DefaultIfEmpty(0d).Min();
        var minY = items.Where(item => item.MinPoint != null).Select(item => item.MinPoint!.Y).DefaultIfEmpty(0d).Min();
        var maxX = items.Where(item => item.MaxPoint != null).Select(item => item.MaxPoint!.X).DefaultIfEmpty(0d).Max();
        var maxY = items.Where(item => item.MaxPoint != null).Select(item => item.MaxPoint!.Y).DefaultIfEmpty(0d).Max();

        return new CadSelectedEntityInfo
        {
            LayerName = items.Select(item => item.LayerName).FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)) ?? string.Empty,
            Handle = string.Join("|", items.Select(item => item.Handle).Where(item => !string.IsNullOrWhiteSpace(item))),
            EntityType = items.Count == 1 ? items[0].EntityType : "TextGroup",
            TextContent = string.Concat(items.Select(item => (item.TextContent ?? string.Empty).Trim())),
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
            // Handles are hex text, so "2A" parses to 42. Malformed text throws and is caught
            // below.
            var value = long.Parse(handleText.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // The false argument asks for an existing id only; a missing handle also ends in
            // ObjectId.Null.
            return database.GetObjectId(false, new Handle(value), 0);
        }
        catch
        {
            return ObjectId.Null;
        }
    }

    /// <summary>
    /// Vertices are read in 2D from a lightweight Polyline with at least two vertices; bulge arcs
    /// are not captured. Any other entity gives an empty list.
    /// </summary>
    private static List<CadPoint> ExtractOutlinePoints(Entity entity)
    {
        var points = new List<CadPoint>();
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

    private static string ExtractTextContent(Entity? entity, Transaction? transaction)
    {
        var fragments = new List<TextFragment>();
        CollectTextFragments(fragments, entity, transaction, Matrix3d.Identity, 0);

        // Fragments are read top to bottom and left to right by insertion point. Fragments that
        // are blank after normalising are skipped.
        return string.Concat(fragments
            .OrderByDescending(item => item.Position.Y)
            .ThenBy(item => item.Position.X)
            .Select(item => NormalizeText(item.Text))
            .Where(item => !string.IsNullOrWhiteSpace(item)));
    }

    private static void CollectTextFragments(List<TextFragment> fragments, Entity? entity, Transaction? transaction, Matrix3d transform, int depth)
    {
        // The depth cap stops nested block traversal after depth 4, so five levels are read
        // counting the picked entity.
        if (entity is null || transaction is null || depth > 4)
        {
            return;
        }

        // Non-constant attribute definitions hold only default values; the attribute references
        // on the block reference carry the actual text.
        if (entity is AttributeDefinition { Constant: false })
        {
            return;
        }

        // In the AutoCAD API, AttributeDefinition derives from DBText, so the check above must run
        // first. Otherwise default attribute values would be read as text.
        if (entity is DBText text)
        {
            fragments.Add(new TextFragment(text.Position.TransformBy(transform), text.TextString ?? string.Empty));
            return;
        }

        if (entity is MText mtext)
        {
            // MText contents are kept raw; NormalizeText removes only paragraph codes and line
            // breaks, and other formatting codes stay in the text.
            fragments.Add(new TextFragment(mtext.Location.TransformBy(transform), mtext.Contents ?? string.Empty));
            return;
        }

        if (entity is AttributeReference attribute)
        {
            fragments.Add(new TextFragment(attribute.Position.TransformBy(transform), attribute.TextString ?? string.Empty));
            return;
        }

        if (entity is not BlockReference blockReference)
        {
            return;
        }

        // Attribute references already sit in the reference's owner space, so they take the
        // incoming transform and not the block transform.
        foreach (ObjectId attributeId in blockReference.AttributeCollection)
        {
            if (transaction.GetObject(attributeId, OpenMode.ForRead, false) is not AttributeReference childAttribute)
            {
                continue;
            }

            fragments.Add(new TextFragment(childAttribute.Position.TransformBy(transform), childAttribute.TextString ?? string.Empty));
        }

        if (transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead, false) is not BlockTableRecord block)
        {
            return;
        }

        // Block definition contents sit in block coordinates. Putting the block transform on the
        // right applies it first, so positions at any depth end up in the outermost space.
        var worldTransform = transform * blockReference.BlockTransform;
        foreach (ObjectId objectId in block)
        {
            if (transaction.GetObject(objectId, OpenMode.ForRead, false) is not Entity childEntity)
            {
                continue;
            }

            CollectTextFragments(fragments, childEntity, transaction, worldTransform, depth + 1);
        }
    }

    private static string NormalizeText(string text)
    {
        var normalized = text ?? string.Empty;
        // For example, "A\\PB\r\n " becomes "AB".
        return normalized
            .Replace("\\P", string.Empty)
            .Replace("\r", string.Empty)
            .Replace("\n", string.Empty)
            .Trim();
    }

    private static double GetSortX(CadSelectedEntityInfo? info)
    {
        // Uses the bounding-box centre, and a missing corner counts as 0. For example, with only
        // MaxPoint X=10 the result is 5.
        return ((info?.MinPoint?.X ?? 0d) + (info?.MaxPoint?.X ?? 0d)) / 2d;
    }

    private static double GetSortY(CadSelectedEntityInfo? info)
    {
        return ((info?.MinPoint?.Y ?? 0d) + (info?.MaxPoint?.Y ?? 0d)) / 2d;
    }

    /// <summary>
    /// Holds one text piece with its 2D insertion point; Z is dropped, so sorting uses X and Y
    /// only.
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
