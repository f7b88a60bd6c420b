/*
 * Lets the user run an industrial explosion relief calculation in a dialog and draws the result
 * into the active drawing as a boxed calculation sheet. ShowDialogAndInsert passes this service to
 * the dialog. GetHazardOptions and Calculate simply forward to the default catalog and the
 * calculator. Only an OK result with a calculation leads on to InsertCalculation. That method asks
 * for an insertion point and then, inside one locked document transaction, makes sure the layer
 * exists. It draws the frame rectangle, the title divider, a centred title and one MText row per
 * report line, and commits at the end. Every entity goes onto one layer and takes its colour from
 * that layer.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Industry;

namespace Bribevo.Host.AutoCAD
{
    internal sealed class AutoCadIndustrialExplosionReliefService
    {
        /// <summary>
        /// EnsureLayer creates this layer when it is missing, and every appended entity is assigned
        /// to it, so EnsureLayer must run before any entity is added.
        /// </summary>
        private const string CalculationLayerName = "BRIBEVO_智慧工业_泄爆";
        private const double TitleTextHeight = 450;
        private const double BodyTextHeight = 280;
        /// <summary>
        /// The title is placed at a fixed offset of 8000, which is half of this width, and the body
        /// text width is this value minus 520, so both must change with it.
        /// </summary>
        private const double SheetWidth = 16000;
        /// <summary>
        /// Left inset for body text; the body width of SheetWidth - 520 leaves this padding on both
        /// sides.
        /// </summary>
        private const double SheetPadding = 260;
        private const double RowHeight = 720;

        private readonly AutoCadHostEnvironment _environment;
        private readonly IndustrialExplosionReliefCalculator _calculator;
        private readonly IndustrialExplosionReliefReportBuilder _reportBuilder;

        public AutoCadIndustrialExplosionReliefService(AutoCadHostEnvironment environment)
        {
            // A null environment is replaced by a default one, so DraftingService is always
            // reachable later.
            _environment = environment ?? new AutoCadHostEnvironment();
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
            using (var dialog = new AutoCadIndustrialExplosionReliefDialog(this))
            {
                // Cancelling, or closing with OK but no calculation, ends here without prompting
                // for a point.
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK || dialog.ResultCalculation == null)
                {
                    return;
                }

                InsertCalculation(dialog.ResultCalculation);
            }
        }

        private void InsertCalculation(IndustrialExplosionReliefResult result)
        {
            CadPoint point = _environment.DraftingService.PromptForPoint("请选择工业泄爆计算书插入点");
            // A null point means no point was obtained, and the method returns before the database
            // is touched.
            if (point == null)
            {
                return;
            }

            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            // Taking the document lock before the transaction allows the write when the call does
            // not come from a command context.
            using (document.LockDocument())
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                EnsureLayer(document.Database, transaction);

                // CurrentSpaceId is whichever space is active, so the sheet can land in a layout
                // as well as model space. Returning here skips Commit, so disposing the
                // transaction also discards a layer that EnsureLayer just added.
                BlockTableRecord modelSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                if (modelSpace == null)
                {
                    return;
                }

                IReadOnlyList<string> lines = _reportBuilder.BuildLines(result);
                // There is a fixed 1200 header band plus one row per report line; for example, 10
                // lines give 1200 + 7200 = 8400.
                double sheetHeight = 1200 + (lines.Count * RowHeight);
                Point3d topLeft = new Point3d(point.X, point.Y, 0);
                // The picked point is the top-left corner, so the sheet grows right and downward.
                Point3d bottomRight = new Point3d(topLeft.X + SheetWidth, topLeft.Y - sheetHeight, topLeft.Z);

                AppendRectangle(modelSpace, transaction, topLeft, bottomRight);
                // This divider sits 900 below the top and closes off the title band.
                AppendHorizontalLine(modelSpace, transaction, topLeft.X, topLeft.Y - 900, topLeft.X + SheetWidth);

                // MiddleCenter at half the width and half the title height below the top centres
                // the title in its band; width 0 turns off wrapping.
                AppendMText(
                    modelSpace,
                    transaction,
                    "工业泄爆计算书",
                    new Point3d(topLeft.X + 8000, topLeft.Y - TitleTextHeight, topLeft.Z),
                    TitleTextHeight,
                    0,
                    AttachmentPoint.MiddleCenter);

                // The first body line's top sits 250 below the divider and each further line is
                // RowHeight lower. With 10 lines, the last top is at 1150 + 9 × 720 = 7630 below
                // the top, against a sheet bottom of 8400.
                double y = topLeft.Y - 1150;
                foreach (string line in lines)
                {
                    AppendMText(
                        modelSpace,
                        transaction,
                        line,
                        new Point3d(topLeft.X + SheetPadding, y, topLeft.Z),
                        BodyTextHeight,
                        SheetWidth - 520,
                        AttachmentPoint.TopLeft);
                    y -= RowHeight;
                }

                // This point is reached only after every entity has been appended, so a partial
                // sheet is never committed.
                transaction.Commit();
            }
        }

        private static void EnsureLayer(Database database, Transaction transaction)
        {
            // The table is opened for read and upgraded only when the layer is missing, which
            // avoids a write open when the layer already exists.
            var layerTable = transaction.GetObject(database.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (layerTable == null || layerTable.Has(CalculationLayerName))
            {
                return;
            }

            layerTable.UpgradeOpen();
            var record = new LayerTableRecord();
            record.Name = CalculationLayerName;
            // ACI colour 2 is the layer colour that every entity inherits through ByLayer.
            record.Color = Color.FromColorIndex(ColorMethod.ByAci, 2);
            layerTable.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        private static void AppendRectangle(BlockTableRecord modelSpace, Transaction transaction, Point3d topLeft, Point3d bottomRight)
        {
            var rectangle = new Polyline();
            // The four vertices run from top-left, across, down and back, and Closed adds the
            // fourth side.
            rectangle.AddVertexAt(0, new Point2d(topLeft.X, topLeft.Y), 0, 0, 0);
            rectangle.AddVertexAt(1, new Point2d(bottomRight.X, topLeft.Y), 0, 0, 0);
            rectangle.AddVertexAt(2, new Point2d(bottomRight.X, bottomRight.Y), 0, 0, 0);
            rectangle.AddVertexAt(3, new Point2d(topLeft.X, bottomRight.Y), 0, 0, 0);
            rectangle.Closed = true;
            ApplyEntityStyle(rectangle);
            modelSpace.AppendEntity(rectangle);
            transaction.AddNewlyCreatedDBObject(rectangle, true);
        }

        private static void AppendHorizontalLine(BlockTableRecord modelSpace, Transaction transaction, double startX, double y, double endX)
        {
            var line = new Line(new Point3d(startX, y, 0), new Point3d(endX, y, 0));
            ApplyEntityStyle(line);
            modelSpace.AppendEntity(line);
            transaction.AddNewlyCreatedDBObject(line, true);
        }

        private static void AppendMText(
            BlockTableRecord modelSpace,
            Transaction transaction,
            string text,
            Point3d location,
            double textHeight,
            double width,
            AttachmentPoint attachment)
        {
            var mtext = new MText();
            mtext.Location = location;
            mtext.Attachment = attachment;
            mtext.TextHeight = textHeight;
            mtext.Width = width;
            mtext.Contents = EscapeMText(text);
            mtext.Layer = CalculationLayerName;
            // Colour index 256 with ByLayer makes the text follow the layer's colour.
            mtext.Color = Color.FromColorIndex(ColorMethod.ByLayer, (short)256);
            modelSpace.AppendEntity(mtext);
            transaction.AddNewlyCreatedDBObject(mtext, true);
        }

        private static void ApplyEntityStyle(Entity entity)
        {
            entity.Layer = CalculationLayerName;
            entity.Color = Color.FromColorIndex(ColorMethod.ByLayer, (short)256);
            entity.Linetype = "ByLayer";
            entity.LineWeight = LineWeight.LineWeight025;
        }

        private static string EscapeMText(string text)
        {
            // Backslashes must be doubled before the braces are escaped, otherwise the backslashes
            // added for the braces would be doubled again. Braces are escaped because MText reads
            // them as formatting groups. A null text becomes empty.
            return (text ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("{", "\\{")
                .Replace("}", "\\}");
        }
    }
}
