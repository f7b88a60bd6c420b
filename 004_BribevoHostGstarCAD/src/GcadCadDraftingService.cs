/*
 * Adds drafting input and output to the active GstarCAD document: it prompts for a 2D point and
 * adds polylines, single-line text and aligned dimensions to the current space. Each drawing
 * method returns silently when its input is missing or no document is open. Polylines and text are
 * built in memory and passed to AppendEntity, which locks the document, opens the current space
 * for write in its own transaction and commits. The dimension path does the same steps inline and
 * reads the database's current dimension style while building the entity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GrxCAD.ApplicationServices;
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using GrxCAD.Runtime;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.GstarCAD
{
    public sealed class GcadCadDraftingService : ICadDraftingService
    {
        /// <summary>
        /// Passing no default means Enter is not accepted as an answer, so the result is null
        /// unless the user actually picks a point.
        /// </summary>
        public CadPoint PromptForPoint(string promptMessage)
        {
            return PromptForPoint(promptMessage, null);
        }

        public CadPoint PromptForPoint(string promptMessage, CadPoint defaultPoint)
        {
            // A null return covers both "no active document or editor" and "user did not pick", so
            // callers must treat null as no point.
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document?.Editor == null)
            {
                return null;
            }

            // The default is shown in invariant culture with up to three decimals: a default of
            // (12.5, 3.0) gives "Pick point: <12.5,3>" even on systems that use a decimal comma.
            var message = string.IsNullOrWhiteSpace(promptMessage) ? "Pick point:" : promptMessage;
            if (defaultPoint != null)
            {
                message = string.Concat(
                    message,
                    " <",
                    defaultPoint.X.ToString("0.###", CultureInfo.InvariantCulture),
                    ",",
                    defaultPoint.Y.ToString("0.###", CultureInfo.InvariantCulture),
                    ">");
            }

            var options = new PromptPointOptions("\n" + message);
            if (defaultPoint != null)
            {
                // AllowNone lets a bare Enter end the prompt with status None, and the base point
                // makes the editor rubber-band from the default position.
                options.AllowNone = true;
                options.UseBasePoint = true;
                options.BasePoint = new Point3d(defaultPoint.X, defaultPoint.Y, 0);
            }

            var result = document.Editor.GetPoint(options);
            // Status None can only come from the AllowNone branch above, so Enter maps to a fresh
            // copy of the default point.
            if (defaultPoint != null && result.Status == PromptStatus.None)
            {
                return new CadPoint(defaultPoint.X, defaultPoint.Y);
            }

            // Cancel or any other status gives null, and the Z of a picked point is dropped.
            return result.Status == PromptStatus.OK
                ? new CadPoint(result.Value.X, result.Value.Y)
                : null;
        }

        /// <summary>
        /// Fewer than two vertices draws nothing; vertices are added in list order with zero bulge
        /// and zero widths, so every segment is straight and thin, and the linetype is forced to
        /// ByLayer while the colour is an explicit ACI index.
        /// </summary>
        public void DrawPolyline(IReadOnlyList<CadPoint> vertices, bool closed, string layerName, short colorIndex)
        {
            if (vertices == null || vertices.Count < 2)
            {
                return;
            }

            var polyline = new Polyline();
            for (var index = 0; index < vertices.Count; index++)
            {
                var vertex = vertices[index];
                polyline.AddVertexAt(index, new Point2d(vertex.X, vertex.Y), 0, 0, 0);
            }

            polyline.Closed = closed;
            polyline.Layer = layerName;
            polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            polyline.Linetype = "ByLayer";
            AppendEntity(polyline);
        }

        /// <summary>
        /// Same as the rotated overload with a rotation of 0 radians.
        /// </summary>
        public void DrawText(string text, CadPoint position, double textHeight, string layerName, short colorIndex, CadTextAlignment alignment)
        {
            DrawText(text, position, textHeight, layerName, colorIndex, alignment, 0);
        }

        public void DrawText(string text, CadPoint position, double textHeight, string layerName, short colorIndex, CadTextAlignment alignment, double rotationRadians)
        {
            // A null position or blank text draws nothing, and no entity is created.
            if (position == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var entity = new DBText
            {
                TextString = text,
                Height = textHeight
            };
            entity.Layer = layerName;
            entity.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            entity.Rotation = rotationRadians;

            // Centered text is placed by its alignment point alone; left text gets both Position
            // and AlignmentPoint set to the same point, and in both cases the text is vertically
            // centred on it.
            if (alignment == CadTextAlignment.Center)
            {
                entity.HorizontalMode = TextHorizontalMode.TextCenter;
                entity.VerticalMode = TextVerticalMode.TextVerticalMid;
                entity.AlignmentPoint = new Point3d(position.X, position.Y, 0);
            }
            else
            {
                entity.HorizontalMode = TextHorizontalMode.TextLeft;
                entity.VerticalMode = TextVerticalMode.TextVerticalMid;
                entity.AlignmentPoint = new Point3d(position.X, position.Y, 0);
                entity.Position = new Point3d(position.X, position.Y, 0);
            }

            // This recomputes the geometry from the alignment modes. It needs an open document,
            // so nothing is drawn when none is open.
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            entity.AdjustAlignment(document.Database);
            AppendEntity(entity);
        }

        /// <summary>
        /// Adds a dimension measuring from pointA to pointB, with the dimension line passing
        /// through dimensionLinePoint; if any point is null or no document is open, nothing is
        /// drawn.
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
                // If the current space does not open as a block table record, the method returns
                // without Commit, and disposing the transaction drops the new dimension.
                var blockTableRecord = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                if (blockTableRecord == null)
                {
                    return;
                }

                // Empty dimension text lets the dimension display its measured length, and the
                // current Dimstyle of the database is used as the style.
                var dimension = new AlignedDimension(
                    new Point3d(pointA.X, pointA.Y, 0),
                    new Point3d(pointB.X, pointB.Y, 0),
                    new Point3d(dimensionLinePoint.X, dimensionLinePoint.Y, 0),
                    string.Empty,
                    document.Database.Dimstyle);
                // Called before Layer and Color are set, so those two values are not overwritten
                // by the database defaults.
                dimension.SetDatabaseDefaults();
                dimension.Layer = layerName;
                dimension.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                blockTableRecord.AppendEntity(dimension);
                transaction.AddNewlyCreatedDBObject(dimension, true);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Shared by DrawPolyline and DrawText. If there is no document, or the current space
        /// cannot be opened, the entity is never added and the transaction is not committed.
        /// </summary>
        private static void AppendEntity(Entity entity)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null || entity == null)
            {
                return;
            }

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var blockTableRecord = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                if (blockTableRecord == null)
                {
                    return;
                }

                blockTableRecord.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
                transaction.Commit();
            }
        }
    }
}
