/*
 * Turns rectangular frames drawn in the active AutoCAD drawing's model space into an ordered list
 * of smart-print jobs. BuildJobs first collects closed four-vertex polylines on the frame layer
 * (or the insert-frame layer) as print areas, taking any frame name and scale stored in their
 * XData. It then gives frames that lack a declared name the best-scoring nearby paper-size text
 * label on the same layers. Next it optionally saves the scan to the extraction store and fills
 * further fields from that store. Only after that does it optionally narrow the set to a
 * user-picked window and hand it to SmartPrintRuleService for ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Core.Printing;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// 根据当前图纸中的图框识别结果创建智慧打印任务。
    /// </summary>
    internal sealed class AutoCadSmartPrintJobBuilder
    {
        /// <summary>
        /// XData application name under which a frame polyline carries its declared frame name
        /// (item 1) and scale denominator (item 2).
        /// </summary>
        private const string FrameMetadataAppName = "BRIBEVO_TITLEBLOCK_FRAME";
        private const string DefaultFrameLayerName = "奕辰建筑图框";
        private const string InsertFrameLayerName = "BRIBEVO-INSERT-FRAME";
        /// <summary>
        /// A configured layer name equal to this exact string is treated like a blank one and
        /// replaced by DefaultFrameLayerName in ResolveFrameLayerName.
        /// </summary>
        private const string LegacyCorruptedFrameLayerName = "濂曡景寤虹瓚鍥炬\uE50B";

        /// <summary>
        /// 从图纸中读取图签框和图名标注，并生成打印任务列表。
        /// </summary>
        public IReadOnlyList<SmartPrintJob> BuildJobs(SmartPrintSettings settings)
        {
            // Convenience overload: skips the store sync and discards the record snapshot.
            return this.BuildJobs(settings, false, out _);
        }

        /// <summary>
        /// 从图纸中读取图签框和图名标注，并生成打印任务列表；
        /// 若 syncExtractionStore 为 true，则先用本次扫描结果刷新数据库，再进行补录。
        /// </summary>
        public IReadOnlyList<SmartPrintJob> BuildJobs(SmartPrintSettings settings, bool syncExtractionStore, out List<SmartPrintRecord> recordsSnapshot)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            // With no active document the method returns an empty list instead of throwing, unlike
            // the empty-result cases further down.
            if (document == null)
            {
                recordsSnapshot = new List<SmartPrintRecord>();
                return Array.Empty<SmartPrintJob>();
            }

            var records = LoadRecordsFromFrameLayer(document, settings?.FrameLayerName);
            if (records.Count == 0)
            {
                recordsSnapshot = records;
                throw new InvalidOperationException("未找到可打印的智慧图签识别框。");
            }

            // Label matching runs before the store calls, so frames named only by nearby text are
            // saved and enriched with that name too.
            EnrichRecordsWithFrameLabels(document, records, settings?.FrameLayerName);
            if (syncExtractionStore)
            {
                // 先把本次扫描写进图纸专属数据库；
                // 后续就算当前图框没有正文 TEXT/MTEXT，也还能从数据库接力补录。
                var syncService = new TitleBlockExtractionSyncService();
                syncService.SaveCurrentRecords(records);
            }
            // Enrichment runs on every call, whether or not the sync above ran, so stored values
            // can fill gaps even when this scan is not written back.
            var enrichService = new TitleBlockExtractionStoreService();
            enrichService.EnrichRecords(records);

            // Window filtering comes after the sync, so the store receives every frame in model
            // space rather than only those in the picked window.
            if (settings?.RangeMode == SmartPrintRangeMode.Window)
            {
                records = FilterByWindow(records, document.Editor);
            }

            // Also reached when the user cancels either window prompt, because FilterByWindow then
            // returns an empty list.
            if (records.Count == 0)
            {
                recordsSnapshot = new List<SmartPrintRecord>();
                throw new InvalidOperationException("当前选择范围内没有可打印的施工图。");
            }

            // The snapshot is a separate list taken before rule ordering, so callers see the
            // filtered records in scan order.
            recordsSnapshot = new List<SmartPrintRecord>(records);
            var jobs = new List<SmartPrintJob>(new SmartPrintRuleService()
                .BuildJobs(records, settings?.OrderMode ?? SmartPrintOrderMode.PageArrangement));
            // Jobs with a blank drawing name or number fall back to their sequence text, so every
            // returned job has non-empty values for both, provided SequenceText is non-empty.
            for (int i = 0; i < jobs.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(jobs[i].DrawingName))
                {
                    jobs[i].DrawingName = jobs[i].SequenceText;
                }

                if (string.IsNullOrWhiteSpace(jobs[i].DrawingNo))
                {
                    jobs[i].DrawingNo = jobs[i].SequenceText;
                }
            }

            return jobs;
        }

        /// <summary>
        /// 从图框图层中读取打印用矩形框。
        /// </summary>
        private static List<SmartPrintRecord> LoadRecordsFromFrameLayer(Document document, string frameLayerName)
        {
            string resolvedFrameLayerName = ResolveFrameLayerName(frameLayerName);
            var records = new List<SmartPrintRecord>();
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(
                    blockTable[BlockTableRecord.ModelSpace],
                    OpenMode.ForRead);

                // Every model-space entity is opened read-only; only polylines can become print
                // frames, and other entity types are skipped.
                foreach (ObjectId objectId in modelSpace)
                {
                    if (!(transaction.GetObject(objectId, OpenMode.ForRead) is Polyline polyline))
                    {
                        continue;
                    }

                    if (!IsPrintFramePolyline(polyline, resolvedFrameLayerName))
                    {
                        continue;
                    }

                    Extents3d extents;
                    // GeometricExtents can throw for degenerate geometry; such a polyline is
                    // skipped rather than aborting the whole scan.
                    try
                    {
                        extents = polyline.GeometricExtents;
                    }
                    catch
                    {
                        continue;
                    }

                    // The frame is stored as its axis-aligned 2D bounding box in world
                    // coordinates, with Z dropped, plus its handle so it can be traced back to the
                    // polyline.
                    var record = new SmartPrintRecord
                    {
                        FrameHandle = polyline.Handle.ToString(),
                        FrameLayer = polyline.Layer,
                        MinPoint = new Bribevo.Cad.Abstractions.CadPoint(extents.MinPoint.X, extents.MinPoint.Y),
                        MaxPoint = new Bribevo.Cad.Abstractions.CadPoint(extents.MaxPoint.X, extents.MaxPoint.Y),
                    };

                    TryReadFrameMetadata(polyline, record);
                    records.Add(record);
                }

                // Nothing was opened for write, so committing only ends the read transaction.
                transaction.Commit();
            }

            return records;
        }

        /// <summary>
        /// Collects every DBText or MText on a recognized frame layer that names a paper size, then
        /// gives each unnamed record the best-scoring candidate. A single label may be assigned to
        /// several frames, because nothing removes a used label from the list.
        /// </summary>
        private static void EnrichRecordsWithFrameLabels(Document document, List<SmartPrintRecord> records, string frameLayerName)
        {
            if (records == null || records.Count == 0)
            {
                return;
            }

            string resolvedFrameLayerName = ResolveFrameLayerName(frameLayerName);

            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(
                    blockTable[BlockTableRecord.ModelSpace],
                    OpenMode.ForRead);

                var labels = new List<FrameLabelInfo>();
                foreach (ObjectId objectId in modelSpace)
                {
                    if (!(transaction.GetObject(objectId, OpenMode.ForRead) is Entity entity))
                    {
                        continue;
                    }

                    if (!IsRecognizedFrameLayer(entity.Layer, resolvedFrameLayerName))
                    {
                        continue;
                    }

                    var label = TryCreateFrameLabel(entity);
                    if (label != null)
                    {
                        labels.Add(label);
                    }
                }

                foreach (var record in records)
                {
                    // A name read from XData wins; text labels only fill frames that have no
                    // declared name.
                    if (!string.IsNullOrWhiteSpace(record.DeclaredFrameName))
                    {
                        continue;
                    }

                    ApplyNearestFrameLabel(record, labels);
                }

                transaction.Commit();
            }
        }

        private static void TryReadFrameMetadata(Polyline polyline, SmartPrintRecord record)
        {
            if (polyline == null || record == null)
            {
                return;
            }

            // The returned buffer begins with the application-name entry, so the payload starts at
            // index 1.
            using (ResultBuffer buffer = polyline.GetXDataForApplication(FrameMetadataAppName))
            {
                if (buffer == null)
                {
                    return;
                }

                TypedValue[] values = buffer.AsArray();
                if (values.Length > 1 && values[1].Value != null)
                {
                    record.DeclaredFrameName = values[1].Value.ToString();
                }

                if (values.Length > 2 && values[2].Value != null)
                {
                    // A value that fails to parse leaves scaleDenominator at 0, and that 0 is
                    // still written to the record.
                    double.TryParse(values[2].Value.ToString(), out double scaleDenominator);
                    record.DeclaredScaleDenominator = scaleDenominator;
                }

                // Built whenever the XData exists, e.g. name "A1" and scale 100 give "A1 1:100";
                // the 0.## format drops trailing zeros, so 50.5 prints as "50.5".
                record.DeclaredLabelText = $"{record.DeclaredFrameName} 1:{record.DeclaredScaleDenominator:0.##}";
            }
        }

        private static FrameLabelInfo TryCreateFrameLabel(Entity entity)
        {
            string text = null;
            Point3d location = Point3d.Origin;

            // For MText, the Text property is used rather than Contents, so the regexes below run
            // against the plain text.
            if (entity is DBText dbText)
            {
                text = dbText.TextString;
                location = dbText.Position;
            }
            else if (entity is MText mText)
            {
                text = mText.Text;
                location = mText.Location;
            }
            else
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Matches a standalone A0 to A4 size, case-insensitive, optionally with a lengthening
            // suffix such as "A2+1" or "A1+1/4"; text without such a token is not a label.
            var frameMatch = Regex.Match(text, @"\bA[0-4](?:\+\d+(?:/\d+)?)?\b", RegexOptions.IgnoreCase);
            if (!frameMatch.Success)
            {
                return null;
            }

            double scaleDenominator = 0d;
            // Takes the first "1:N" ratio, spaces allowed around the colon, e.g. "1 : 50.5" gives
            // 50.5; if there is none, the scale stays 0 and scoring later assumes 100.
            var scaleMatch = Regex.Match(text, @"1\s*:\s*(?<scale>\d+(?:\.\d+)?)");
            if (scaleMatch.Success)
            {
                double.TryParse(scaleMatch.Groups["scale"].Value, out scaleDenominator);
            }

            return new FrameLabelInfo
            {
                FrameName = frameMatch.Value,
                ScaleDenominator = scaleDenominator,
                RawText = text,
                Position = new Point2d(location.X, location.Y)
            };
        }

        private static void ApplyNearestFrameLabel(SmartPrintRecord record, List<FrameLabelInfo> labels)
        {
            if (record == null || labels == null || labels.Count == 0)
            {
                return;
            }

            // Labels are searched only in the frame's box grown by 12% of its longer side, but by
            // at least 1000 units; e.g. an 84100-wide frame gets a 10092 margin, while a 420x297
            // frame gets 1000.
            double searchMargin = Math.Max(Math.Max(record.Width, record.Height) * 0.12, 1000d);
            Point2d center = new Point2d(record.Center.X, record.Center.Y);
            FrameLabelInfo best = null;
            double bestScore = double.MaxValue;

            foreach (var label in labels)
            {
                if (label.Position.X < record.MinPoint.X - searchMargin ||
                    label.Position.X > record.MaxPoint.X + searchMargin ||
                    label.Position.Y < record.MinPoint.Y - searchMargin ||
                    label.Position.Y > record.MaxPoint.Y + searchMargin)
                {
                    continue;
                }

                double score = ScoreFrameLabelPosition(record, label, center);
                // Lowest score wins, and on equal scores the label found first in model space is
                // kept.
                if (score < bestScore)
                {
                    bestScore = score;
                    best = label;
                }
            }

            if (best == null)
            {
                return;
            }

            record.DeclaredFrameName = best.FrameName;
            record.DeclaredScaleDenominator = best.ScaleDenominator;
            record.DeclaredLabelText = best.RawText;
        }

        /// <summary>
        /// Scores a label by its distance to an expected anchor point, scaled by the label's own
        /// drawing scale; smaller is better.
        /// </summary>
        private static double ScoreFrameLabelPosition(SmartPrintRecord record, FrameLabelInfo label, Point2d center)
        {
            double scale = label.ScaleDenominator > 0 ? label.ScaleDenominator : 100d;
            // With scale 100 (also the default when none was parsed), outsideOffset is 1200 and
            // insideOffset is 200 drawing units.
            double outsideOffset = 12d * scale;
            double insideOffset = 2d * scale;

            double target;
            // Landscape or square frames expect the label above the top-left corner; e.g. with
            // scale 100 the anchor is (MinX+200, MaxY+1200).
            if (record.Width >= record.Height)
            {
                target = Distance(label.Position, record.MinPoint.X + insideOffset, record.MaxPoint.Y + outsideOffset);
                if (label.Position.X >= record.MinPoint.X - outsideOffset * 3 &&
                    label.Position.X <= record.MinPoint.X + record.Width * 0.35 &&
                    label.Position.Y >= record.MaxPoint.Y)
                {
                    // A label in the band above the top edge, starting three outside offsets left
                    // of the frame and reaching 35% of the width in, has its distance cut to a
                    // quarter; e.g. 800 becomes 200.
                    target *= 0.25;
                }
            }
            else
            {
                // Portrait frames expect the label to the right of the top-right corner, at
                // (MaxX+outsideOffset, MaxY-insideOffset).
                target = Distance(label.Position, record.MaxPoint.X + outsideOffset, record.MaxPoint.Y - insideOffset);
                if (label.Position.X >= record.MaxPoint.X &&
                    label.Position.Y <= record.MaxPoint.Y + outsideOffset * 3 &&
                    label.Position.Y >= record.MaxPoint.Y - record.Height * 0.35)
                {
                    target *= 0.25;
                }
            }

            // Adding 5% of the distance to the frame centre breaks near-ties toward labels closer
            // to this frame.
            return target + center.GetDistanceTo(label.Position) * 0.05;
        }

        private static double Distance(Point2d point, double x, double y)
        {
            double dx = point.X - x;
            double dy = point.Y - y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static bool IsPrintFramePolyline(Polyline polyline, string frameLayerName)
        {
            // Only closed polylines with exactly four vertices count as frames; their extents are
            // used later, so their shape is not checked further.
            if (!polyline.Closed || polyline.NumberOfVertices != 4)
            {
                return false;
            }

            if (!IsRecognizedFrameLayer(polyline.Layer, frameLayerName))
            {
                return false;
            }

            return true;
        }

        private static string ResolveFrameLayerName(string frameLayerName)
        {
            // Blank names and the special name above both resolve to the default layer; any other
            // name is trimmed.
            if (string.IsNullOrWhiteSpace(frameLayerName) ||
                string.Equals(frameLayerName, LegacyCorruptedFrameLayerName, StringComparison.Ordinal))
            {
                return DefaultFrameLayerName;
            }

            return frameLayerName.Trim();
        }

        private static bool IsRecognizedFrameLayer(string entityLayerName, string configuredFrameLayerName)
        {
            if (string.IsNullOrWhiteSpace(entityLayerName))
            {
                return false;
            }

            // The insert-frame layer is accepted whatever layer is configured, and all layer
            // comparisons ignore case.
            if (string.Equals(entityLayerName, InsertFrameLayerName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(configuredFrameLayerName))
            {
                configuredFrameLayerName = DefaultFrameLayerName;
            }

            return string.Equals(entityLayerName, configuredFrameLayerName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 根据用户选择的窗口范围过滤图框。
        /// </summary>
        private static List<SmartPrintRecord> FilterByWindow(List<SmartPrintRecord> records, Editor editor)
        {
            // Editor.GetPoint and GetCorner return points in the current UCS, so the window
            // corners are normalised to a min/max box in UCS.
            PromptPointResult first = editor.GetPoint("\n请选择打印范围第一角点: ");
            if (first.Status != PromptStatus.OK)
            {
                // Cancelling or any other non-OK status yields an empty result, which the caller
                // reports as an empty selection.
                return new List<SmartPrintRecord>();
            }

            var corner = new PromptCornerOptions("\n请选择打印范围对角点: ", first.Value);
            PromptPointResult second = editor.GetCorner(corner);
            if (second.Status != PromptStatus.OK)
            {
                return new List<SmartPrintRecord>();
            }

            Point2d min = new Point2d(
                Math.Min(first.Value.X, second.Value.X),
                Math.Min(first.Value.Y, second.Value.Y));
            Point2d max = new Point2d(
                Math.Max(first.Value.X, second.Value.X),
                Math.Max(first.Value.Y, second.Value.Y));

            var filtered = new List<SmartPrintRecord>();
            // Frame centres are stored in world coordinates, so they are moved into the UCS before
            // being compared with the window.
            Matrix3d wcsToUcs = editor.CurrentUserCoordinateSystem.Inverse();
            foreach (var record in records)
            {
                Point3d center = new Point3d(record.Center.X, record.Center.Y, 0d).TransformBy(wcsToUcs);
                // A frame is kept when its centre lies inside the window, edges included, even if
                // parts of the frame extend beyond it.
                if (center.X >= min.X &&
                    center.X <= max.X &&
                    center.Y >= min.Y &&
                    center.Y <= max.Y)
                {
                    filtered.Add(record);
                }
            }

            return filtered;
        }

        /// <summary>
        /// Candidate title label: the matched paper-size token, its parsed scale (0 when absent),
        /// the full text, and its 2D insertion point in world coordinates.
        /// </summary>
        private sealed class FrameLabelInfo
        {
            public string FrameName { get; set; }
            public double ScaleDenominator { get; set; }
            public string RawText { get; set; }
            public Point2d Position { get; set; }
        }
    }
}
