/*
 * Shows an explosion-relief calculation dialog and draws the returned report into the active
 * drawing as a framed sheet. Option lookup and calculation are passed straight to the catalog and
 * calculator types. Insertion runs in order: dialog, point prompt, document lock, one transaction,
 * layer check, then frame, header rule, title and one MText row per report line. Every drawn
 * entity goes on the one calculation layer, so that layer must exist before any entity is added.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Industry;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;

namespace Bribevo.Host.ZWCAD
{
    internal sealed class ZwCadIndustrialExplosionReliefService
    {
        /// <summary>
        /// Layer for all sheet geometry; EnsureLayer creates it once per drawing and later inserts
        /// reuse it.
        /// </summary>
        private const string CalculationLayerName = "BRIBEVO_智慧工业_泄爆";
        private const double TitleTextHeight = 450D;
        private const double BodyTextHeight = 280D;
        private const double SheetWidth = 16000D;
        private const double SheetPadding = 260D;
        private const double RowHeight = 720D;

        private readonly ZwCadHostEnvironment _environment;
        private readonly IndustrialExplosionReliefCalculator _calculator;
        private readonly IndustrialExplosionReliefReportBuilder _reportBuilder;

        public ZwCadIndustrialExplosionReliefService(ZwCadHostEnvironment environment)
        {
            // A null environment is replaced by a fresh one, so _environment is never null later.
            _environment = environment ?? new ZwCadHostEnvironment();
            _calculator = new IndustrialExplosionReliefCalculator();
            _reportBuilder = new IndustrialExplosionReliefReportBuilder();
        }

        public IReadOnlyList<IndustrialExplosionHazardOption> GetHazardOptions() { return IndustrialExplosionReliefCatalog.GetDefaultHazardOptions(); }

        public IndustrialExplosionReliefResult Calculate(IndustrialExplosionReliefInput input) { return _calculator.Calculate(input); }

        public void ShowDialogAndInsert()
        {
            using (var dialog = new ZwCadIndustrialExplosionReliefDialog(this))
            {
                // Insertion happens only on OK with a non-null result; otherwise the drawing is
                // unchanged, and the dialog is disposed either way.
                if (dialog.ShowDialog() != DialogResult.OK || dialog.ResultCalculation == null) return;
                InsertCalculation(dialog.ResultCalculation);
            }
        }

        private void InsertCalculation(IndustrialExplosionReliefResult result)
        {
            var point = _environment.DraftingService.PromptForPoint("请选择工业泄爆计算书插入点");
            // A cancelled point prompt returns null and ends the insert before the document is
            // touched.
            if (point == null) return;
            var document = ZwSoft.ZwCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                EnsureLayer(document.Database, transaction);
                // Entities go into whichever space is current; if it cannot be opened the method
                // returns without Commit, so disposing the transaction discards the new layer too.
                var modelSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                if (modelSpace == null) return;
                var lines = _reportBuilder.BuildLines(result);
                var origin = new Point3d(point.X, point.Y, 0D);
                // Example: 10 report lines give 1200 + 10 × 720 = 8400 drawing units of height.
                var sheetHeight = 1200D + lines.Count * RowHeight;
                var bottomRight = new Point3d(origin.X + SheetWidth, origin.Y - sheetHeight, origin.Z);
                AppendRectangle(modelSpace, transaction, origin, bottomRight);
                AppendHorizontalLine(modelSpace, transaction, origin.X, origin.Y - 900D, origin.X + SheetWidth);
                // X + 8000 is the sheet's horizontal centre, and Y − 450 centres the title in the
                // 900-unit band above the rule.
                AppendMText(modelSpace, transaction, "工业泄爆计算书", new Point3d(origin.X + 8000D, origin.Y - TitleTextHeight, origin.Z), TitleTextHeight, 0D, AttachmentPoint.MiddleCenter);
                // Body starts 250 below the rule; with 10 lines the last row's top sits at Y −
                // 7630, 770 above the frame bottom.
                var y = origin.Y - 1150D;
                foreach (var line in lines)
                {
                    // Each row wraps within the width left after both paddings, 16000 − 520 =
                    // 15480.
                    AppendMText(modelSpace, transaction, line, new Point3d(origin.X + SheetPadding, y, origin.Z), BodyTextHeight, SheetWidth - SheetPadding * 2D, AttachmentPoint.TopLeft);
                    y -= RowHeight;
                }
                transaction.Commit();
            }
        }

        private static void EnsureLayer(Database database, Transaction transaction)
        {
            var layerTable = transaction.GetObject(database.LayerTableId, OpenMode.ForRead) as LayerTable;
            // Returns early when the layer exists, so repeated inserts do not add it twice; the
            // table is upgraded for writing only when adding.
            if (layerTable == null || layerTable.Has(CalculationLayerName)) return;
            layerTable.UpgradeOpen();
            var layer = new LayerTableRecord { Name = CalculationLayerName, Color = Color.FromColorIndex(ColorMethod.ByAci, 2) };
            layerTable.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, true);
        }

        /// <summary>
        /// Closed four-vertex polyline traced clockwise from the top-left corner, with zero bulge
        /// and widths.
        /// </summary>
        private static void AppendRectangle(BlockTableRecord modelSpace, Transaction transaction, Point3d topLeft, Point3d bottomRight)
        {
            var polyline = new Polyline();
            polyline.AddVertexAt(0, new Point2d(topLeft.X, topLeft.Y), 0D, 0D, 0D);
            polyline.AddVertexAt(1, new Point2d(bottomRight.X, topLeft.Y), 0D, 0D, 0D);
            polyline.AddVertexAt(2, new Point2d(bottomRight.X, bottomRight.Y), 0D, 0D, 0D);
            polyline.AddVertexAt(3, new Point2d(topLeft.X, bottomRight.Y), 0D, 0D, 0D);
            polyline.Closed = true;
            ApplyEntityStyle(polyline);
            modelSpace.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
        }

        private static void AppendHorizontalLine(BlockTableRecord modelSpace, Transaction transaction, double startX, double y, double endX)
        {
            var line = new Line(new Point3d(startX, y, 0D), new Point3d(endX, y, 0D));
            ApplyEntityStyle(line);
            modelSpace.AppendEntity(line);
            transaction.AddNewlyCreatedDBObject(line, true);
        }

        private static void AppendMText(BlockTableRecord modelSpace, Transaction transaction, string text, Point3d location, double textHeight, double width, AttachmentPoint attachment)
        {
            // Text is escaped first so report content shows literally instead of being read as
            // MText formatting codes.
            var mtext = new MText { Location = location, Attachment = attachment, TextHeight = textHeight, Width = width, Contents = EscapeMText(text) };
            mtext.Layer = CalculationLayerName;
            mtext.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            modelSpace.AppendEntity(mtext);
            transaction.AddNewlyCreatedDBObject(mtext, true);
        }

        /// <summary>
        /// Takes colour and linetype from the calculation layer and sets a fixed lineweight; MText
        /// sets its layer and colour itself.
        /// </summary>
        private static void ApplyEntityStyle(Entity entity)
        {
            entity.Layer = CalculationLayerName;
            entity.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            entity.Linetype = "ByLayer";
            entity.LineWeight = LineWeight.LineWeight025;
        }

        /// <summary>
        /// Backslashes are doubled before braces are escaped, so the added backslashes stay single:
        /// a{b}\c becomes a\{b\}\\c; null becomes empty.
        /// </summary>
        private static string EscapeMText(string text) { return (text ?? string.Empty).Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}"); }
    }
}
