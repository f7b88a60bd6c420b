/*
 * Gets explosion-relief inputs through a modal dialog that is given this service, then draws the
 * chosen result as a framed report in the active drawing. Hazard options and calculations are
 * passed straight to the core catalog and calculator. After the dialog returns OK with a result,
 * the user picks an insertion point. One document lock and one transaction then cover all drawing:
 * the layer is ensured first, then the frame rectangle, the title divider, the centred title and
 * one MText row per report line, stacked downward. All entities go on the calculation layer with
 * ByLayer colour, and text is escaped so backslashes and braces display literally.
 */
using System;
using System.Collections.Generic;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Industry;
using GrxCAD.ApplicationServices;
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using GrxCAD.Runtime;

namespace Bribevo.Host.GstarCAD
{
    internal sealed class GcadCadIndustrialExplosionReliefService
    {
        private const string CalculationLayerName = "BRIBEVO_智慧工业_泄爆";
        private const double TitleTextHeight = 450.0;
        private const double BodyTextHeight = 280.0;
        private const double SheetWidth = 16000.0;
        private const double SheetPadding = 260.0;
        private const double RowHeight = 720.0;

        private readonly GcadCadHostEnvironment _environment;
        private readonly IndustrialExplosionReliefCalculator _calculator;
        private readonly IndustrialExplosionReliefReportBuilder _reportBuilder;

        public GcadCadIndustrialExplosionReliefService(GcadCadHostEnvironment environment)
        {
            // A null environment falls back to a newly constructed one, so _environment is never
            // null after construction.
            _environment = environment ?? new GcadCadHostEnvironment();
            _calculator = new IndustrialExplosionReliefCalculator();
            _reportBuilder = new IndustrialExplosionReliefReportBuilder();
        }

        public IReadOnlyList<IndustrialExplosionHazardOption> GetHazardOptions()
        {
            return IndustrialExplosionReliefCatalog.GetDefaultHazardOptions();
        }

        public IndustrialExplosionReliefResult Calculate(IndustrialExplosionReliefInput input)
        {
            return _calculator.Calculate(input);
        }

        public void ShowDialogAndInsert()
        {
            using (var dialog = new GcadCadIndustrialExplosionReliefDialog(this))
            {
                // Any non-OK close, or OK without a result calculation, ends without inserting
                // anything.
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK || dialog.ResultCalculation == null)
                {
                    return;
                }

                InsertCalculation(dialog.ResultCalculation);
            }
        }

        private void InsertCalculation(IndustrialExplosionReliefResult result)
        {
            // A null point ends insertion before the document is locked or a transaction is
            // started.
            CadPoint basePoint = _environment.DraftingService.PromptForPoint("请选择工业泄爆计算书插入点");
            if (basePoint == null)
            {
                return;
            }

            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            // The document lock and the transaction wrap every write. Leaving without Commit, as
            // the early return below does, discards everything, including a layer just added by
            // EnsureLayer.
            using (document.LockDocument())
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                // The layer must exist before ApplyEntityStyle and AppendMText assign entities to
                // it.
                EnsureLayer(document.Database, transaction);
                // CurrentSpaceId is whichever space is active, which may be a paper-space layout
                // rather than model space.
                BlockTableRecord modelSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                if (modelSpace == null)
                {
                    return;
                }

                IReadOnlyList<string> lines = _reportBuilder.BuildLines(result);
                // The sheet height is 1200 for the title band plus one RowHeight per line. For
                // example, 10 lines give 1200 + 7200 = 8400.
                double totalHeight = 1200.0 + lines.Count * RowHeight;
                Point3d topLeft = new Point3d(basePoint.X, basePoint.Y, 0.0);
                // The picked point becomes the top-left corner, and the sheet extends right by
                // SheetWidth and downward by totalHeight.
                Point3d bottomRight = new Point3d(topLeft.X + SheetWidth, topLeft.Y - totalHeight, topLeft.Z);

                AppendRectangle(modelSpace, transaction, topLeft, bottomRight);
                // The divider sits 900 below the top edge and closes off the title band.
                AppendHorizontalLine(modelSpace, transaction, topLeft.X, topLeft.Y - 900.0, topLeft.X + SheetWidth);
                // The title is centred at half the sheet width (8000 of 16000), with its middle
                // TitleTextHeight (450) below the top.
                AppendMText(
                    modelSpace,
                    transaction,
                    "工业泄爆计算书",
                    new Point3d(topLeft.X + 8000.0, topLeft.Y - TitleTextHeight, topLeft.Z),
                    TitleTextHeight,
                    0.0,
                    AttachmentPoint.MiddleCenter);

                // The first row's top is 1150 below the sheet top, 250 under the divider. For 10
                // lines the last row starts at 7630 and the sheet bottom is at 8400.
                double y = topLeft.Y - 1150.0;
                foreach (string line in lines)
                {
                    // The wrap width 15480 equals SheetWidth minus SheetPadding on both sides
                    // (16000 − 2×260). Each row still advances by a fixed RowHeight, however many
                    // lines it wraps to.
                    AppendMText(
                        modelSpace,
                        transaction,
                        line,
                        new Point3d(topLeft.X + SheetPadding, y, topLeft.Z),
                        BodyTextHeight,
                        15480.0,
                        AttachmentPoint.TopLeft);
                    y -= RowHeight;
                }

                // Only this Commit keeps the layer and entities added above.
                transaction.Commit();
            }
        }

        private static void EnsureLayer(Database database, Transaction transaction)
        {
            LayerTable layerTable = transaction.GetObject(database.LayerTableId, OpenMode.ForRead) as LayerTable;
            // Both a missing layer table and an existing layer leave things untouched, so an
            // existing layer keeps its own colour.
            if (layerTable == null || layerTable.Has(CalculationLayerName))
            {
                return;
            }

            // The table is upgraded to write only when a record will actually be added.
            layerTable.UpgradeOpen();
            // A new layer gets ACI colour 2 (yellow), which entities inherit through their ByLayer
            // colour.
            var record = new LayerTableRecord
            {
                Name = CalculationLayerName,
                Color = Color.FromColorIndex(ColorMethod.ByAci, 2)
            };
            layerTable.Add(record);
            // Registering the record ties it to the transaction's commit or abort.
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        private static void AppendRectangle(BlockTableRecord modelSpace, Transaction transaction, Point3d topLeft, Point3d bottomRight)
        {
            var polyline = new Polyline();
            // The vertices go top-left, top-right, bottom-right, bottom-left, and Closed adds the
            // edge back to the start.
            polyline.AddVertexAt(0, new Point2d(topLeft.X, topLeft.Y), 0.0, 0.0, 0.0);
            polyline.AddVertexAt(1, new Point2d(bottomRight.X, topLeft.Y), 0.0, 0.0, 0.0);
            polyline.AddVertexAt(2, new Point2d(bottomRight.X, bottomRight.Y), 0.0, 0.0, 0.0);
            polyline.AddVertexAt(3, new Point2d(topLeft.X, bottomRight.Y), 0.0, 0.0, 0.0);
            polyline.Closed = true;
            ApplyEntityStyle(polyline);
            modelSpace.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
        }

        private static void AppendHorizontalLine(BlockTableRecord modelSpace, Transaction transaction, double startX, double y, double endX)
        {
            var line = new Line(new Point3d(startX, y, 0.0), new Point3d(endX, y, 0.0));
            ApplyEntityStyle(line);
            modelSpace.AppendEntity(line);
            transaction.AddNewlyCreatedDBObject(line, true);
        }

        private static void AppendMText(BlockTableRecord modelSpace, Transaction transaction, string text, Point3d location, double textHeight, double width, AttachmentPoint attachment)
        {
            var mText = new MText
            {
                Location = location,
                Attachment = attachment,
                TextHeight = textHeight,
                Width = width,
                Contents = EscapeMText(text)
            };
            mText.Layer = CalculationLayerName;
            // Colour index 256 with ByLayer means the text follows the layer colour. Unlike
            // ApplyEntityStyle, linetype and lineweight are not set here.
            mText.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            modelSpace.AppendEntity(mText);
            transaction.AddNewlyCreatedDBObject(mText, true);
        }

        /// <summary>
        /// Shared by the frame and the divider so both follow the calculation layer's colour and
        /// linetype.
        /// </summary>
        private static void ApplyEntityStyle(Entity entity)
        {
            entity.Layer = CalculationLayerName;
            entity.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            entity.Linetype = "ByLayer";
            entity.LineWeight = LineWeight.LineWeight025;
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added before braces are not doubled
        /// again. For example, "a{b}" becomes "a\{b\}", and null becomes empty.
        /// </summary>
        private static string EscapeMText(string text)
        {
            return (text ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("{", "\\{")
                .Replace("}", "\\}");
        }
    }
}
