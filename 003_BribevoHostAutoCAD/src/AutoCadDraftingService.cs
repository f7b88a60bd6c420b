/*
 * Gives shared drafting code a way to prompt for 2D points and to add polylines, single-line text
 * and aligned dimensions to the active AutoCAD drawing, with every Z fixed at 0. The polyline and
 * text methods build the entity in memory, set its layer and ACI colour, and pass it to
 * AppendEntity. AppendEntity locks the active document, opens its current space for write, appends
 * the entity and commits, all in one transaction. The dimension method repeats that sequence
 * inline. With no active document, prompts return null and drawing calls return without adding
 * anything; null or too-short input is also ignored without raising.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.AutoCAD
{
    public sealed class AutoCadDraftingService : ICadDraftingService
    {
        /// <summary>
        /// Passes no default, so pressing Enter or cancelling gives null rather than a fallback
        /// point.
        /// </summary>
        public CadPoint PromptForPoint(string promptMessage)
        {
            return PromptForPoint(promptMessage, null);
        }

        /// <summary>
        /// Returns the picked point, or the default when the user presses Enter, or null on cancel,
        /// on any other non-OK status, or when no editor is available.
        /// </summary>
        public CadPoint PromptForPoint(string promptMessage, CadPoint defaultPoint)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            var editor = document?.Editor;
            if (editor == null)
            {
                return null;
            }

            // A blank message is replaced with a generic prompt, so the user is never shown an
            // empty prompt line.
            var prompt = string.IsNullOrWhiteSpace(promptMessage) ? "Pick point:" : promptMessage;
            if (defaultPoint != null)
            {
                // The default is shown with at most three decimals in invariant culture, so the
                // point (12.5, 3) appears as " <12.5,3>" whatever the user's locale decimal
                // separator is.
                prompt = prompt + " <" +
                         defaultPoint.X.ToString("0.###", CultureInfo.InvariantCulture) + "," +
                         defaultPoint.Y.ToString("0.###", CultureInfo.InvariantCulture) + ">";
            }

            var options = new PromptPointOptions("\n" + prompt);
            if (defaultPoint != null)
            {
                // AllowNone lets Enter end the prompt with PromptStatus.None, which the code below
                // maps to the default. The base point makes AutoCAD draw a rubber-band line from
                // the default to the cursor.
                options.AllowNone = true;
                options.UseBasePoint = true;
                options.BasePoint = new Point3d(defaultPoint.X, defaultPoint.Y, 0);
            }

            var result = editor.GetPoint(options);
            // This check must come before the OK test; otherwise pressing Enter would fall through
            // to the null return.
            if (defaultPoint != null && result.Status == PromptStatus.None)
            {
                return new CadPoint(defaultPoint.X, defaultPoint.Y);
            }

            if (result.Status != PromptStatus.OK)
            {
                return null;
            }

            // The Z of the picked point is dropped.
            return new CadPoint(result.Value.X, result.Value.Y);
        }

        public void DrawPolyline(IReadOnlyList<CadPoint> vertices, bool closed, string layerName, short colorIndex)
        {
            // A polyline needs at least two vertices, so a null list or a list with fewer than two
            // points draws nothing.
            if (vertices == null || vertices.Count < 2)
            {
                return;
            }

            var polyline = new Polyline();
            for (var index = 0; index < vertices.Count; index++)
            {
                var vertex = vertices[index];
                // Vertices are inserted at consecutive indexes with bulge 0 and zero start and end
                // widths, so every segment is a straight, thin line.
                polyline.AddVertexAt(index, new Point2d(vertex.X, vertex.Y), 0, 0, 0);
            }

            polyline.Closed = closed;
            polyline.Layer = layerName;
            polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            polyline.Linetype = "ByLayer";
            AppendEntity(polyline);
        }

        public void DrawText(string text, CadPoint position, double textHeight, string layerName, short colorIndex, CadTextAlignment alignment)
        {
            DrawText(text, position, textHeight, layerName, colorIndex, alignment, 0);
        }

        public void DrawText(string text, CadPoint position, double textHeight, string layerName, short colorIndex, CadTextAlignment alignment, double rotationRadians)
        {
            // A null position or blank text draws nothing. The height is passed through unchecked.
            if (position == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var dbText = new DBText
            {
                TextString = text,
                Height = textHeight,
                Layer = layerName,
                Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
                Rotation = rotationRadians
            };

            // Any alignment other than Middle is treated as left-aligned.
            if (alignment == CadTextAlignment.Middle)
            {
                dbText.HorizontalMode = TextHorizontalMode.TextCenter;
                dbText.VerticalMode = TextVerticalMode.TextVerticalMid;
                dbText.AlignmentPoint = new Point3d(position.X, position.Y, 0);
            }
            else
            {
                dbText.HorizontalMode = TextHorizontalMode.TextLeft;
                dbText.VerticalMode = TextVerticalMode.TextVerticalMid;
                dbText.AlignmentPoint = new Point3d(position.X, position.Y, 0);
                // Left text in AutoCAD is placed by Position, so it is set to the same point as
                // AlignmentPoint.
                dbText.Position = new Point3d(position.X, position.Y, 0);
            }

            // AdjustAlignment recomputes the insertion point from the alignment point; without it,
            // centred text keeps a stale position until regeneration. Nothing is drawn without an
            // open document.
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            dbText.AdjustAlignment(document.Database);
            AppendEntity(dbText);
        }

        /// <summary>
        /// Measures the distance from A to B and places the dimension line through the third point.
        /// Null points or no active document draw nothing.
        /// </summary>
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
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var currentSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                if (currentSpace == null)
                {
                    // Returning here disposes the transaction without committing it, so nothing is
                    // written.
                    return;
                }

                // An empty dimension text makes AutoCAD show the measured value, and the drawing's
                // current dimension style is used.
                var dimension = new AlignedDimension(
                    new Point3d(pointA.X, pointA.Y, 0),
                    new Point3d(pointB.X, pointB.Y, 0),
                    new Point3d(dimensionLinePoint.X, dimensionLinePoint.Y, 0),
                    string.Empty,
                    document.Database.Dimstyle);
                // SetDatabaseDefaults must run before the layer and colour are set; called
                // afterwards, it would overwrite them with the database defaults.
                dimension.SetDatabaseDefaults();
                dimension.Layer = layerName;
                dimension.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);

                currentSpace.AppendEntity(dimension);
                transaction.AddNewlyCreatedDBObject(dimension, true);
                transaction.Commit();
            }
        }

        /// <summary>
        /// This is the single commit path for entities built outside a transaction. The entity is
        /// attached to the database only when a document exists and its current space can be
        /// opened.
        /// </summary>
        private static void AppendEntity(Entity entity)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null || entity == null)
            {
                return;
            }

            // Locking the document lets the database be changed even when the call does not come
            // from inside an AutoCAD command.
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var currentSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                if (currentSpace == null)
                {
                    return;
                }

                currentSpace.AppendEntity(entity);
                // AddNewlyCreatedDBObject must follow AppendEntity so that the transaction takes
                // ownership of the new entity and commits it.
                transaction.AddNewlyCreatedDBObject(entity, true);
                transaction.Commit();
            }
        }
    }
}
