/*
 * Builds smart-print jobs from the active drawing's model space by treating closed four-vertex
 * polylines, optionally only on a named layer, as print frames and recording each one's plan
 * extents and any frame name and scale stored as XData. Frames without an XData name are then
 * matched to nearby DBText or MText labels that carry an A0–A4 sheet code. Frames lying inside a
 * larger frame are dropped, and the rest go to the extraction store services. In window mode the
 * user then picks two corners and only frames whose centers fall inside are kept, before the rule
 * service turns the records into ordered jobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;

namespace Bribevo.Host.GstarCAD
{
    internal sealed class GcadCadSmartPrintJobBuilder
    {
        /// <summary>
        /// XData application name for frame metadata; TryReadFrameMetadata reads the frame name at
        /// value index 1 and the scale at index 2.
        /// </summary>
        private const string FrameMetadataAppName = "BRIBEVO_TITLEBLOCK_FRAME";

        /// <summary>
        /// Never syncs the extraction store and discards the snapshot, but still throws when no
        /// frames are found or the window keeps none.
        /// </summary>
        public IReadOnlyList<SmartPrintJob> BuildJobs(SmartPrintSettings settings)
        {
            List<SmartPrintRecord> extractedRecords;
            return BuildJobs(settings, false, out extractedRecords);
        }

        /// <summary>
        /// recordsSnapshot is the empty list when there is no active document, the empty loaded
        /// list when no frames exist, a fresh empty list when the window keeps nothing, and
        /// otherwise a new list over the final records taken before jobs are built.
        /// </summary>
        public IReadOnlyList<SmartPrintJob> BuildJobs(
            SmartPrintSettings settings,
            bool syncExtractionStore,
            out List<SmartPrintRecord> recordsSnapshot)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                recordsSnapshot = new List<SmartPrintRecord>();
                return Array.Empty<SmartPrintJob>();
            }

            // A null settings object or a blank layer name lets polylines on any layer count as
            // frames.
            var records = LoadRecordsFromFrameLayer(document, settings?.FrameLayerName);
            if (records.Count == 0)
            {
                recordsSnapshot = records;
                throw new InvalidOperationException("未找到可打印的智慧图签识别框。");
            }

            // Labels are assigned before nested frames are removed, so frames that are dropped
            // next also receive a label; the nesting test uses only geometry, so this order does
            // not change which frames survive.
            EnrichRecordsWithFrameLabels(document, records, settings?.FrameLayerName);
            records = FilterNestedPrintFrames(records);
            // Store sync and enrichment both run before the window filter, so they see every
            // non-nested frame in the drawing, not only the ones the user picks.
            if (syncExtractionStore)
            {
                var syncService = new TitleBlockExtractionSyncService(null);
                syncService.SaveCurrentRecords(records);
            }

            var storeService = new TitleBlockExtractionStoreService(null);
            storeService.EnrichRecords(records);

            // With null settings the whole drawing is used and jobs follow CAD order.
            if (settings != null && settings.RangeMode == SmartPrintRangeMode.Window)
            {
                records = FilterByWindow(records, document.Editor);
            }

            // Also reached when the user cancels either corner prompt, because FilterByWindow then
            // returns an empty list.
            if (records.Count == 0)
            {
                recordsSnapshot = new List<SmartPrintRecord>();
                throw new InvalidOperationException("当前选择范围内没有可打印的施工图。");
            }

            recordsSnapshot = new List<SmartPrintRecord>(records);
            var jobs = new List<SmartPrintJob>(new SmartPrintRuleService().BuildJobs(records, settings == null ? SmartPrintOrderMode.CadOrder : settings.OrderMode));
            // A blank DrawingName or DrawingNo is replaced with the job's SequenceText; non-blank
            // values are left as they are.
            for (var i = 0; i < jobs.Count; i++)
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
        /// Scans model space only, so frames in paper-space layouts are not found; Z is dropped
        /// from the extents, giving a plan rectangle per frame.
        /// </summary>
        private static List<SmartPrintRecord> LoadRecordsFromFrameLayer(Document document, string frameLayerName)
        {
            var records = new List<SmartPrintRecord>();
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId objectId in modelSpace)
                {
                    var polyline = transaction.GetObject(objectId, OpenMode.ForRead) as Polyline;
                    if (polyline == null || !IsPrintFramePolyline(polyline, frameLayerName))
                    {
                        continue;
                    }

                    Extents3d extents;
                    // If reading GeometricExtents throws, that polyline is skipped instead of
                    // aborting the whole scan.
                    try
                    {
                        extents = polyline.GeometricExtents;
                    }
                    catch
                    {
                        continue;
                    }

                    var record = new SmartPrintRecord
                    {
                        FrameHandle = polyline.Handle.ToString(),
                        FrameLayer = polyline.Layer,
                        MinPoint = new CadPoint(extents.MinPoint.X, extents.MinPoint.Y),
                        MaxPoint = new CadPoint(extents.MaxPoint.X, extents.MaxPoint.Y)
                    };
                    TryReadFrameMetadata(polyline, record);
                    records.Add(record);
                }

                transaction.Commit();
            }

            return records;
        }

        /// <summary>
        /// Keeps each record that no other record encloses, checking every pair. A null or
        /// single-entry input comes back without filtering, and nulls are removed only when there
        /// are two or more entries. Two identical frames never remove each other, because
        /// ContainsNestedFrame needs the outer area to be more than 2% larger.
        /// </summary>
        private static List<SmartPrintRecord> FilterNestedPrintFrames(List<SmartPrintRecord> records)
        {
            var source = records ?? new List<SmartPrintRecord>();
            if (source.Count <= 1)
            {
                return source;
            }

            return source
                .Where(record => record != null)
                .Where(record => !source.Any(other => other != null && !ReferenceEquals(other, record) && ContainsNestedFrame(other, record)))
                .ToList();
        }

        private static bool ContainsNestedFrame(SmartPrintRecord outer, SmartPrintRecord inner)
        {
            if (outer == null || inner == null)
            {
                return false;
            }

            var outerWidth = outer.Width;
            var outerHeight = outer.Height;
            var innerWidth = inner.Width;
            var innerHeight = inner.Height;
            if (outerWidth <= 0 || outerHeight <= 0 || innerWidth <= 0 || innerHeight <= 0)
            {
                return false;
            }

            // The tolerance is 0.5% of the outer frame's shorter side, with a floor of 5 units.
            // For example, 841×594 gives 2.97, so 5 is used, while 84100×59400 gives 297.
            var tolerance = Math.Max(Math.Min(outerWidth, outerHeight) * 0.005, 5.0);
            var strictlyInside = outer.MinPoint.X <= inner.MinPoint.X + tolerance
                && outer.MinPoint.Y <= inner.MinPoint.Y + tolerance
                && outer.MaxPoint.X >= inner.MaxPoint.X - tolerance
                && outer.MaxPoint.Y >= inner.MaxPoint.Y - tolerance;
            if (!strictlyInside)
            {
                return false;
            }

            // Containment alone is not enough. For an inner frame of 1000×1000, the outer frame's
            // area must exceed 1,020,000.
            var outerArea = outerWidth * outerHeight;
            var innerArea = innerWidth * innerHeight;
            return outerArea > innerArea * 1.02;
        }

        /// <summary>
        /// Collects candidate labels from the frame layer, or from all entities when the layer name
        /// is blank. Labels go only to records whose name did not already come from XData.
        /// </summary>
        private static void EnrichRecordsWithFrameLabels(Document document, List<SmartPrintRecord> records, string frameLayerName)
        {
            if (records == null || records.Count == 0)
            {
                return;
            }

            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                var labels = new List<FrameLabelInfo>();

                foreach (ObjectId objectId in modelSpace)
                {
                    var entity = transaction.GetObject(objectId, OpenMode.ForRead) as Entity;
                    if (entity == null || (!string.IsNullOrWhiteSpace(frameLayerName) && !string.Equals(entity.Layer, frameLayerName, StringComparison.OrdinalIgnoreCase)))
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
                    if (!string.IsNullOrWhiteSpace(record.DeclaredFrameName))
                    {
                        continue;
                    }

                    ApplyNearestFrameLabel(record, labels);
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Value index 0 is skipped and the name and scale are read from indexes 1 and 2. A scale
        /// that fails to parse is stored as 0.
        /// </summary>
        private static void TryReadFrameMetadata(Polyline polyline, SmartPrintRecord record)
        {
            if (polyline == null || record == null)
            {
                return;
            }

            using (var buffer = polyline.GetXDataForApplication(FrameMetadataAppName))
            {
                if (buffer == null)
                {
                    return;
                }

                var values = buffer.AsArray();
                if (values.Length > 1 && values[1].Value != null)
                {
                    record.DeclaredFrameName = values[1].Value.ToString();
                }

                if (values.Length > 2 && values[2].Value != null)
                {
                    double scale;
                    double.TryParse(values[2].Value.ToString(), out scale);
                    record.DeclaredScaleDenominator = scale;
                }

                // The label text is always rebuilt once XData exists. "0.##" trims trailing zeros,
                // so name A1 with scale 100 gives "A1 1:100" and scale 12.5 gives "A1 1:12.5".
                record.DeclaredLabelText = record.DeclaredFrameName + " 1:" + record.DeclaredScaleDenominator.ToString("0.##");
            }
        }

        /// <summary>
        /// Only DBText and MText are considered; for MText the Text property, which holds the
        /// content without formatting codes, is matched, along with its Location.
        /// </summary>
        private static FrameLabelInfo TryCreateFrameLabel(Entity entity)
        {
            string text = null;
            Point3d position = Point3d.Origin;
            var dbText = entity as DBText;
            if (dbText != null)
            {
                text = dbText.TextString;
                position = dbText.Position;
            }
            else
            {
                var mtext = entity as MText;
                if (mtext != null)
                {
                    text = mtext.Text;
                    position = mtext.Location;
                }
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Matches a sheet code A0–A4 with an optional lengthening such as "A1+1/4" or "A2+2",
            // ignoring case. The \b anchors need a non-word character or string edge on both
            // sides, and .NET counts CJK characters as word characters, so a code written directly
            // against them does not match.
            var frameMatch = System.Text.RegularExpressions.Regex.Match(text, @"\bA[0-4](?:\+\d+(?:/\d+)?)?\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!frameMatch.Success)
            {
                return null;
            }

            double scale = 0d;
            // The first "1:n" in the text gives the scale, spaces allowed, so "1 : 50" gives 50
            // and "1:12.5" gives 12.5. Without a match the scale stays 0, which later means "use
            // 100" when scoring.
            var scaleMatch = System.Text.RegularExpressions.Regex.Match(text, @"1\s*:\s*(?<scale>\d+(?:\.\d+)?)");
            if (scaleMatch.Success)
            {
                double.TryParse(scaleMatch.Groups["scale"].Value, out scale);
            }

            return new FrameLabelInfo
            {
                FrameName = frameMatch.Value,
                ScaleDenominator = scale,
                RawText = text,
                Position = new GrxCAD.Geometry.Point2d(position.X, position.Y)
            };
        }

        private static void ApplyNearestFrameLabel(SmartPrintRecord record, List<FrameLabelInfo> labels)
        {
            if (record == null || labels == null || labels.Count == 0)
            {
                return;
            }

            // Labels are searched in the frame's box grown by 12% of its longer side, at least
            // 1000 units. For example, 84100×59400 gives a margin of 10092, and 841×594 gives
            // 1000.
            var searchMargin = Math.Max(Math.Max(record.Width, record.Height) * 0.12, 1000d);
            var center = new GrxCAD.Geometry.Point2d(record.Center.X, record.Center.Y);
            FrameLabelInfo bestLabel = null;
            var bestScore = double.MaxValue;

            foreach (var label in labels)
            {
                if (label.Position.X < record.MinPoint.X - searchMargin
                    || label.Position.X > record.MaxPoint.X + searchMargin
                    || label.Position.Y < record.MinPoint.Y - searchMargin
                    || label.Position.Y > record.MaxPoint.Y + searchMargin)
                {
                    continue;
                }

                var score = ScoreFrameLabelPosition(record, label, center);
                // A strict comparison keeps the earlier label on a tie.
                if (score < bestScore)
                {
                    bestScore = score;
                    bestLabel = label;
                }
            }

            if (bestLabel == null)
            {
                return;
            }

            // The chosen label overwrites name, scale and text, with the text being the label's
            // full raw string.
            record.DeclaredFrameName = bestLabel.FrameName;
            record.DeclaredScaleDenominator = bestLabel.ScaleDenominator;
            record.DeclaredLabelText = bestLabel.RawText;
        }

        /// <summary>
        /// Lower scores win. The scale denominator, or 100 when it is unknown, sets the size of the
        /// expected stamp area. With scale 100, the preferred point for a landscape frame is 200
        /// right of the left edge and 1200 above the top. For a portrait frame it is 1200 right of
        /// the right edge and 200 below the top.
        /// </summary>
        private static double ScoreFrameLabelPosition(SmartPrintRecord record, FrameLabelInfo label, GrxCAD.Geometry.Point2d center)
        {
            var stampBase = label.ScaleDenominator > 0 ? label.ScaleDenominator : 100d;
            var topBandOffset = 12d * stampBase;
            var leftBandInset = 2d * stampBase;
            double score;

            if (record.Width >= record.Height)
            {
                var preferredX = record.MinPoint.X + leftBandInset;
                var preferredY = record.MaxPoint.Y + topBandOffset;
                score = Distance(label.Position, preferredX, preferredY);
                // Landscape: a label at or above the top edge, from 36 stamp units left of the
                // left edge to 35% of the width, gets its score quartered.
                if (label.Position.X >= record.MinPoint.X - topBandOffset * 3
                    && label.Position.X <= record.MinPoint.X + record.Width * 0.35
                    && label.Position.Y >= record.MaxPoint.Y)
                {
                    score *= 0.25;
                }
            }
            else
            {
                var preferredX = record.MaxPoint.X + topBandOffset;
                var preferredY = record.MaxPoint.Y - leftBandInset;
                score = Distance(label.Position, preferredX, preferredY);
                // Portrait: a label at or right of the right edge, from 35% of the height below
                // the top to 36 stamp units above it, gets its score quartered.
                if (label.Position.X >= record.MaxPoint.X
                    && label.Position.Y <= record.MaxPoint.Y + topBandOffset * 3
                    && label.Position.Y >= record.MaxPoint.Y - record.Height * 0.35)
                {
                    score *= 0.25;
                }
            }

            // Adds 5% of the distance to the frame center, so among similar positions the label
            // nearer the center wins.
            return score + center.GetDistanceTo(label.Position) * 0.05;
        }

        private static double Distance(GrxCAD.Geometry.Point2d point, double x, double y)
        {
            var dx = point.X - x;
            var dy = point.Y - y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Accepts any closed polyline with exactly four vertices, rectangular or not. A rectangle
        /// drawn with a repeated closing vertex instead of the Closed flag is rejected. The layer
        /// is compared ignoring case.
        /// </summary>
        private static bool IsPrintFramePolyline(Polyline polyline, string frameLayerName)
        {
            if (!polyline.Closed || polyline.NumberOfVertices != 4)
            {
                return false;
            }

            return string.IsNullOrWhiteSpace(frameLayerName)
                   || string.Equals(polyline.Layer, frameLayerName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The picked points are in the current UCS, so each record's WCS center is moved into UCS
        /// with the inverse matrix before testing. Corners may be picked in any order because min
        /// and max are taken. A frame counts as inside when its center lies in the box, edges
        /// included, even if part of the frame lies outside.
        /// </summary>
        private static List<SmartPrintRecord> FilterByWindow(List<SmartPrintRecord> records, Editor editor)
        {
            var firstPointResult = editor.GetPoint("\n请选择打印范围第一角点: ");
            if (firstPointResult.Status != PromptStatus.OK)
            {
                return new List<SmartPrintRecord>();
            }

            var cornerOptions = new PromptCornerOptions("\n请选择打印范围对角点: ", firstPointResult.Value);
            var secondPointResult = editor.GetCorner(cornerOptions);
            if (secondPointResult.Status != PromptStatus.OK)
            {
                return new List<SmartPrintRecord>();
            }

            var minPoint = new Point2d(Math.Min(firstPointResult.Value.X, secondPointResult.Value.X), Math.Min(firstPointResult.Value.Y, secondPointResult.Value.Y));
            var maxPoint = new Point2d(Math.Max(firstPointResult.Value.X, secondPointResult.Value.X), Math.Max(firstPointResult.Value.Y, secondPointResult.Value.Y));
            var filtered = new List<SmartPrintRecord>();
            var wcsToUcs = editor.CurrentUserCoordinateSystem.Inverse();
            foreach (var record in records)
            {
                var center = new Point3d(record.Center.X, record.Center.Y, 0d).TransformBy(wcsToUcs);
                if (center.X >= minPoint.X && center.X <= maxPoint.X && center.Y >= minPoint.Y && center.Y <= maxPoint.Y)
                {
                    filtered.Add(record);
                }
            }

            return filtered;
        }

        /// <summary>
        /// One text entity read as a frame label, with its plan insertion point; a ScaleDenominator
        /// of 0 means no "1:n" was found.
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
