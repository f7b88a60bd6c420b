/*
 * Adds user-picked points, polylines, single-line text and aligned dimensions to whichever drawing
 * is active in ZWCAD at the moment of each call. Points come in and go out as 2D values, and Z is
 * always written as 0. Every drawing method builds its entity in memory first. PolyLine and text
 * drawing then go through the shared AppendEntity helper, which locks the document, opens the
 * current space for writing and commits. The dimension method repeats that same
 * lock-and-transaction sequence inline.
 */
using System;
using System.Collections.Generic;
using Bribevo.Cad.Abstractions;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;

namespace Bribevo.Host.ZWCAD
{
    public sealed class ZwCadDraftingService : ICadDraftingService
    {
        /// <summary>
        /// Convenience overload with no default point, so Enter or Esc yields null instead of a
        /// fallback value.
        /// </summary>
        public CadPoint PromptForPoint(string promptMessage)
        {
            return PromptForPoint(promptMessage, null);
        }

        /// <summary>
        /// Returns null when there is no active editor or the prompt is cancelled. When a default
        /// is given, a bare Enter returns that default.
        /// </summary>
        public CadPoint PromptForPoint(string promptMessage, CadPoint defaultPoint)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document?.Editor == null)
            {
                return null;
            }

            // A blank or null prompt is replaced by a generic pick message so the command line
            // never shows an empty prompt.
            var safePrompt = string.IsNullOrWhiteSpace(promptMessage) ? "Pick point:" : promptMessage;
            if (defaultPoint != null)
            {
                // Appends the default in invariant culture with at most three decimals, so a comma
                // decimal separator cannot clash with the X,Y comma. For example, (12.34567, 3)
                // becomes " <12.346,3>".
                safePrompt = safePrompt + " <" + defaultPoint.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "," + defaultPoint.Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ">";
            }

            // The leading newline puts the prompt on a fresh command-line row.
            var options = new PromptPointOptions("\n" + safePrompt);
            if (defaultPoint != null)
            {
                // AllowNone lets Enter finish the prompt with status None. The base point draws a
                // rubber-band line from the default.
                options.AllowNone = true;
                options.UseBasePoint = true;
                options.BasePoint = new Point3d(defaultPoint.X, defaultPoint.Y, 0.0);
            }

            var result = document.Editor.GetPoint(options);
            // Enter on a defaulted prompt is read as accepting the default. This check must come
            // before the OK check, which would otherwise turn None into null.
            if (defaultPoint != null && result.Status == PromptStatus.None)
            {
                return new CadPoint(defaultPoint.X, defaultPoint.Y);
            }

            if (result.Status != PromptStatus.OK)
            {
                return null;
            }

            // The picked Z is discarded.
            return new CadPoint(result.Value.X, result.Value.Y);
        }

        public void DrawPolyline(IReadOnlyList<CadPoint> vertices, bool closed, string layerName, short colorIndex)
        {
            // A polyline needs at least two vertices, so null, empty or single-point input draws
            // nothing and raises no error.
            if (vertices == null || vertices.Count < 2)
            {
                return;
            }

            var polyline = new Polyline();
            for (var i = 0; i < vertices.Count; i = i + 1)
            {
                var point = vertices[i];
                // Zero bulge and zero start/end widths make every segment a straight, thin line,
                // in the same order as the input list.
                polyline.AddVertexAt(i, new Point2d(point.X, point.Y), 0.0, 0.0, 0.0);
            }

            polyline.Closed = closed;
            polyline.Layer = layerName;
            // The colour is set explicitly by ACI index, while the linetype follows the layer.
            polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            polyline.Linetype = "ByLayer";
            AppendEntity(polyline);
        }

        /// <summary>
        /// Overload that draws unrotated text.
        /// </summary>
        public void DrawText(string text, CadPoint position, double textHeight, string layerName, short colorIndex, CadTextAlignment alignment)
        {
            DrawText(text, position, textHeight, layerName, colorIndex, alignment, 0.0);
        }

        public void DrawText(string text, CadPoint position, double textHeight, string layerName, short colorIndex, CadTextAlignment alignment, double rotationRadians)
        {
            // Null position or blank text is silently ignored.
            if (position == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var dbText = new DBText { TextString = text, Height = textHeight };
            dbText.Layer = layerName;
            dbText.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            dbText.Rotation = rotationRadians;
            if (alignment == CadTextAlignment.Middle)
            {
                // Middle centres the text both ways on the given point. Any other alignment
                // anchors its left edge at the point, vertically centred.
                dbText.HorizontalMode = TextHorizontalMode.TextCenter;
                dbText.VerticalMode = TextVerticalMode.TextVerticalMid;
                dbText.AlignmentPoint = new Point3d(position.X, position.Y, 0.0);
            }
            else
            {
                dbText.HorizontalMode = TextHorizontalMode.TextLeft;
                dbText.VerticalMode = TextVerticalMode.TextVerticalMid;
                dbText.AlignmentPoint = new Point3d(position.X, position.Y, 0.0);
                // Position is set as well as AlignmentPoint in the left branch.
                dbText.Position = new Point3d(position.X, position.Y, 0.0);
            }

            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            // AdjustAlignment needs the target database to work out the final geometry from the
            // alignment point. With no active document, the text is built but never added.
            dbText.AdjustAlignment(document.Database);
            AppendEntity(dbText);
        }

        public void DrawAlignedDimension(CadPoint pointA, CadPoint pointB, CadPoint dimensionLinePoint, string layerName, short colorIndex)
        {
            if (pointA == null || pointB == null || dimensionLinePoint == null)
            {
                return;
            }

            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            using (document.LockDocument())
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // Repeats AppendEntity's steps inline. If the current space is not a block
                    // table record, the transaction is disposed without commit, so nothing is
                    // added.
                    var blockTableRecord = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    if (blockTableRecord == null)
                    {
                        return;
                    }

                    // Uses the drawing's current dimension style and passes an empty string as the
                    // dimension text argument.
                    var dimension = new AlignedDimension(new Point3d(pointA.X, pointA.Y, 0.0), new Point3d(pointB.X, pointB.Y, 0.0), new Point3d(dimensionLinePoint.X, dimensionLinePoint.Y, 0.0), string.Empty, document.Database.Dimstyle);
                    // Database defaults are applied before layer and colour; doing it afterwards
                    // would reset them.
                    dimension.SetDatabaseDefaults();
                    dimension.Layer = layerName;
                    dimension.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                    var entity = dimension;
                    blockTableRecord.AppendEntity(entity);
                    transaction.AddNewlyCreatedDBObject(entity, true);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Shared append step for entities built outside a transaction. Locking the document allows
        /// writes from contexts such as modeless UI.
        /// </summary>
        private static void AppendEntity(Entity entity)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null || entity == null)
            {
                return;
            }

            using (document.LockDocument())
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var blockTableRecord = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    if (blockTableRecord == null)
                    {
                        // Returns without commit, so disposing the transaction leaves the drawing
                        // unchanged.
                        return;
                    }

                    blockTableRecord.AppendEntity(entity);
                    transaction.AddNewlyCreatedDBObject(entity, true);
                    transaction.Commit();
                }
            }
        }
    }
}
