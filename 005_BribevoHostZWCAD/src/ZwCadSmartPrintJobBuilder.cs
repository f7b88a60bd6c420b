/*
 * Turns the print frames in the active ZWCAD drawing into ordered smart-print jobs. It first scans
 * model space for closed four-vertex polylines and reads their extents and any xdata. In a second
 * scan it collects text labels that name a sheet size, and gives each frame without an xdata name
 * the best-scoring nearby label. The records are then optionally synced, enriched from the
 * extraction store and optionally filtered by a picked window. The rule service orders them into
 * jobs, and a blank drawing name or number falls back to the job's sequence text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;
using ZcadDocument = ZwSoft.ZwCAD.ApplicationServices.Document;
using ZcadApp = ZwSoft.ZwCAD.ApplicationServices.Application;
using ZcadBlockTable = ZwSoft.ZwCAD.DatabaseServices.BlockTable;
using ZcadBlockTableRecord = ZwSoft.ZwCAD.DatabaseServices.BlockTableRecord;
using ZcadDBText = ZwSoft.ZwCAD.DatabaseServices.DBText;
using ZcadEntity = ZwSoft.ZwCAD.DatabaseServices.Entity;
using ZcadExtents3d = ZwSoft.ZwCAD.DatabaseServices.Extents3d;
using ZcadMatrix3d = ZwSoft.ZwCAD.Geometry.Matrix3d;
using ZcadMText = ZwSoft.ZwCAD.DatabaseServices.MText;
using ZcadObjectId = ZwSoft.ZwCAD.DatabaseServices.ObjectId;
using ZcadPoint2d = ZwSoft.ZwCAD.Geometry.Point2d;
using ZcadPoint3d = ZwSoft.ZwCAD.Geometry.Point3d;
using ZcadPolyline = ZwSoft.ZwCAD.DatabaseServices.Polyline;
using ZcadPromptCornerOptions = ZwSoft.ZwCAD.EditorInput.PromptCornerOptions;
using ZcadPromptPointResult = ZwSoft.ZwCAD.EditorInput.PromptPointResult;
using ZcadPromptStatus = ZwSoft.ZwCAD.EditorInput.PromptStatus;
using ZcadResultBuffer = ZwSoft.ZwCAD.DatabaseServices.ResultBuffer;
using ZcadTypedValue = ZwSoft.ZwCAD.DatabaseServices.TypedValue;

namespace Bribevo.Host.ZWCAD;

internal sealed class ZwCadSmartPrintJobBuilder
{
    /// <summary>
    /// Registered xdata application name on a frame polyline. TryReadFrameMetadata takes value
    /// index 1 as the frame name and index 2 as the scale denominator, and never reads index 0.
    /// </summary>
    private const string FrameMetadataAppName = "BRIBEVO_TITLEBLOCK_FRAME";

    /// <summary>
    /// Convenience overload that never syncs the extraction store and discards the record snapshot.
    /// </summary>
    public IReadOnlyList<SmartPrintJob> BuildJobs(SmartPrintSettings settings)
    {
        return BuildJobs(settings, false, out _);
    }

    /// <summary>
    /// recordsSnapshot is assigned on every path, including before each throw, so callers can
    /// inspect what was found even when no job is built.
    /// </summary>
    public IReadOnlyList<SmartPrintJob> BuildJobs(
        SmartPrintSettings settings,
        bool syncExtractionStore,
        out List<SmartPrintRecord> recordsSnapshot)
    {
        ZcadDocument document = ZcadApp.DocumentManager.MdiActiveDocument;
        // With no active document the result is empty rather than an exception.
        if (document == null)
        {
            recordsSnapshot = new List<SmartPrintRecord>();
            return Array.Empty<SmartPrintJob>();
        }

        // A null settings object or a blank layer name disables layer filtering, so any closed
        // four-vertex polyline counts as a frame.
        List<SmartPrintRecord> records = LoadRecordsFromFrameLayer(document, settings?.FrameLayerName);
        if (records.Count == 0)
        {
            recordsSnapshot = records;
            throw new InvalidOperationException("未找到可打印的智慧图签识别框。");
        }

        // Label matching runs before the sync, so the records it saves already carry any
        // label-derived frame names.
        EnrichRecordsWithFrameLabels(document, records, settings?.FrameLayerName);
        if (syncExtractionStore)
        {
            new TitleBlockExtractionSyncService().SaveCurrentRecords(records);
        }

        new TitleBlockExtractionStoreService().EnrichRecords(records);

        // Window picking happens last, after all enrichment. A cancelled pick yields an empty
        // list, which then throws below.
        if (settings != null && settings.RangeMode == SmartPrintRangeMode.Window)
        {
            records = FilterByWindow(records, document.Editor);
        }

        if (records.Count == 0)
        {
            recordsSnapshot = new List<SmartPrintRecord>();
            throw new InvalidOperationException("当前选择范围内没有可打印的施工图。");
        }

        // The snapshot is a separate list holding the filtered records, taken before the rule
        // service builds jobs from them.
        recordsSnapshot = new List<SmartPrintRecord>(records);
        List<SmartPrintJob> jobs = new List<SmartPrintJob>(
            new SmartPrintRuleService().BuildJobs(records, settings?.OrderMode ?? SmartPrintOrderMode.BusinessRule));

        for (int index = 0; index < jobs.Count; index++)
        {
            if (string.IsNullOrWhiteSpace(jobs[index].DrawingName))
            {
                jobs[index].DrawingName = jobs[index].SequenceText;
            }

            if (string.IsNullOrWhiteSpace(jobs[index].DrawingNo))
            {
                jobs[index].DrawingNo = jobs[index].SequenceText;
            }
        }

        return jobs;
    }

    /// <summary>
    /// Creates one record per qualifying polyline, holding its handle, its layer and its 2D
    /// extents, with Z dropped.
    /// </summary>
    private static List<SmartPrintRecord> LoadRecordsFromFrameLayer(ZcadDocument document, string frameLayerName)
    {
        List<SmartPrintRecord> records = new List<SmartPrintRecord>();
        using (var tr = document.Database.TransactionManager.StartTransaction())
        {
            ZcadBlockTable blockTable = (ZcadBlockTable)tr.GetObject(document.Database.BlockTableId, ZwSoft.ZwCAD.DatabaseServices.OpenMode.ForRead);
            ZcadBlockTableRecord modelSpace = (ZcadBlockTableRecord)tr.GetObject(blockTable[ZcadBlockTableRecord.ModelSpace], ZwSoft.ZwCAD.DatabaseServices.OpenMode.ForRead);

            foreach (ZcadObjectId entityId in modelSpace)
            {
                ZcadPolyline polyline = tr.GetObject(entityId, ZwSoft.ZwCAD.DatabaseServices.OpenMode.ForRead) as ZcadPolyline;
                if (polyline == null || !IsPrintFramePolyline(polyline, frameLayerName))
                {
                    continue;
                }

                ZcadExtents3d extents;
                // If reading the extents throws, only that polyline is skipped and the scan
                // continues.
                try
                {
                    extents = polyline.GeometricExtents;
                }
                catch
                {
                    continue;
                }

                SmartPrintRecord record = new SmartPrintRecord
                {
                    FrameHandle = polyline.Handle.ToString(),
                    FrameLayer = polyline.Layer,
                    MinPoint = new CadPoint(extents.MinPoint.X, extents.MinPoint.Y),
                    MaxPoint = new CadPoint(extents.MaxPoint.X, extents.MaxPoint.Y),
                };

                TryReadFrameMetadata(polyline, record);

                records.Add(record);
            }

            tr.Commit();
        }

        return records;
    }

    /// <summary>
    /// Collects every text label in model space (on the frame layer when one is given), then
    /// assigns labels to frames that have no xdata-declared name.
    /// </summary>
    private static void EnrichRecordsWithFrameLabels(ZcadDocument document, List<SmartPrintRecord> records, string frameLayerName)
    {
        if (records == null || records.Count == 0)
        {
            return;
        }

        using (var tr = document.Database.TransactionManager.StartTransaction())
        {
            ZcadBlockTable blockTable = (ZcadBlockTable)tr.GetObject(document.Database.BlockTableId, ZwSoft.ZwCAD.DatabaseServices.OpenMode.ForRead);
            ZcadBlockTableRecord modelSpace = (ZcadBlockTableRecord)tr.GetObject(blockTable[ZcadBlockTableRecord.ModelSpace], ZwSoft.ZwCAD.DatabaseServices.OpenMode.ForRead);
            List<FrameLabelInfo> labels = new List<FrameLabelInfo>();

            foreach (ZcadObjectId entityId in modelSpace)
            {
                ZcadEntity entity = tr.GetObject(entityId, ZwSoft.ZwCAD.DatabaseServices.OpenMode.ForRead) as ZcadEntity;
                if (entity == null)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(frameLayerName) &&
                    !string.Equals(entity.Layer, frameLayerName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                FrameLabelInfo label = TryCreateFrameLabel(entity);
                if (label != null)
                {
                    labels.Add(label);
                }
            }

            foreach (SmartPrintRecord record in records)
            {
                // A name declared in xdata takes precedence, so such a record is never overwritten
                // by a nearby label.
                if (!string.IsNullOrWhiteSpace(record.DeclaredFrameName))
                {
                    continue;
                }

                ApplyNearestFrameLabel(record, labels);
            }

            tr.Commit();
        }
    }

    /// <summary>
    /// Fills the declared name, scale and label text from the frame's xdata, if the polyline has
    /// any under the application name.
    /// </summary>
    private static void TryReadFrameMetadata(ZcadPolyline polyline, SmartPrintRecord record)
    {
        if (polyline == null || record == null)
        {
            return;
        }

        using (ZcadResultBuffer buffer = polyline.GetXDataForApplication(FrameMetadataAppName))
        {
            if (buffer == null)
            {
                return;
            }

            ZcadTypedValue[] values = buffer.AsArray();
            // A value that is missing or null leaves that field unchanged.
            if (values.Length > 1 && values[1].Value != null)
            {
                record.DeclaredFrameName = values[1].Value.ToString();
            }

            if (values.Length > 2 && values[2].Value != null)
            {
                double scaleDenominator;
                // If parsing fails, TryParse sets the out value to 0, so an unreadable scale is
                // stored as 0. Parsing follows the current culture.
                double.TryParse(values[2].Value.ToString(), out scaleDenominator);
                record.DeclaredScaleDenominator = scaleDenominator;
            }

            // Built whenever xdata exists, even with parts missing. For example, "A1" with 100
            // gives "A1 1:100", and a missing scale gives "A1 1:0".
            record.DeclaredLabelText = record.DeclaredFrameName + " 1:" + record.DeclaredScaleDenominator.ToString("0.##");
        }
    }

    /// <summary>
    /// Only single-line and multiline text can become labels. Position is the text's insertion
    /// point, and every other entity type returns null.
    /// </summary>
    private static FrameLabelInfo TryCreateFrameLabel(ZcadEntity entity)
    {
        string text = null;
        ZcadPoint2d position = new ZcadPoint2d(0, 0);

        if (entity is ZcadDBText dbText)
        {
            text = dbText.TextString;
            position = new ZcadPoint2d(dbText.Position.X, dbText.Position.Y);
        }
        else if (entity is ZcadMText mText)
        {
            text = mText.Text;
            position = new ZcadPoint2d(mText.Location.X, mText.Location.Y);
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Requires a sheet size A0 to A4, optionally followed by "+n" or "+n/m", such as "A1",
        // "a2+1" or "A3+1/4". Text without one is not a label.
        Match nameMatch = Regex.Match(text, @"\bA[0-4](?:\+\d+(?:/\d+)?)?\b", RegexOptions.IgnoreCase);
        if (!nameMatch.Success)
        {
            return null;
        }

        double scaleDenominator = 0;
        // The scale is optional. "1 : 50" yields 50 and "1:12.5" yields 12.5, while no match
        // leaves 0.
        Match scaleMatch = Regex.Match(text, @"1\s*:\s*(?<scale>\d+(?:\.\d+)?)");
        if (scaleMatch.Success)
        {
            double.TryParse(scaleMatch.Groups["scale"].Value, out scaleDenominator);
        }

        return new FrameLabelInfo
        {
            FrameName = nameMatch.Value,
            ScaleDenominator = scaleDenominator,
            RawText = text,
            Position = position,
        };
    }

    /// <summary>
    /// Picks the lowest-scoring label whose position lies within the frame's extents grown by a
    /// margin, and copies its name, scale and raw text onto the record.
    /// </summary>
    private static void ApplyNearestFrameLabel(SmartPrintRecord record, List<FrameLabelInfo> labels)
    {
        if (record == null || labels == null || labels.Count == 0)
        {
            return;
        }

        // The margin is 12% of the larger side but at least 1000. An 84100-wide frame gets 10092,
        // and a 420-wide one gets 1000.
        double searchMargin = Math.Max(Math.Max(record.Width, record.Height) * 0.12, 1000);
        ZcadPoint2d center = new ZcadPoint2d(record.Center.X, record.Center.Y);

        FrameLabelInfo best = null;
        double bestScore = double.MaxValue;

        foreach (FrameLabelInfo label in labels)
        {
            if (label.Position.X < record.MinPoint.X - searchMargin ||
                label.Position.X > record.MaxPoint.X + searchMargin ||
                label.Position.Y < record.MinPoint.Y - searchMargin ||
                label.Position.Y > record.MaxPoint.Y + searchMargin)
            {
                continue;
            }

            double score = ScoreFrameLabelPosition(record, label, center);
            // The comparison is strict, so on equal scores the earlier label in model-space order
            // wins.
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
    /// Lower is better. The score is the distance to an expected label spot plus 5% of the distance
    /// to the frame centre, which acts as a tie-breaker.
    /// </summary>
    private static double ScoreFrameLabelPosition(SmartPrintRecord record, FrameLabelInfo label, ZcadPoint2d center)
    {
        // An unknown scale (0) is treated as 1:100. That gives a gap of 1200 and an edge offset of
        // 200.
        double scale = label.ScaleDenominator > 0 ? label.ScaleDenominator : 100;
        double gap = 12 * scale;
        double offsetFromEdge = 2 * scale;
        double targetDistance;

        // In landscape or square frames, the expected spot is above the top-left corner. At scale
        // 100 that is 200 right of the left edge and 1200 above the top.
        if (record.Width >= record.Height)
        {
            double targetX = record.MinPoint.X + offsetFromEdge;
            double targetY = record.MaxPoint.Y + gap;
            targetDistance = Distance(label.Position, targetX, targetY);

            if (label.Position.X >= record.MinPoint.X - gap * 3 &&
                label.Position.X <= record.MinPoint.X + record.Width * 0.35 &&
                label.Position.Y >= record.MaxPoint.Y)
            {
                // A label in the band above the top edge, spanning from three gaps left of the
                // frame to 35% of its width, has its target distance cut to a quarter.
                targetDistance *= 0.25;
            }
        }
        else
        {
            // In portrait frames, the expected spot is right of the top-right corner: one gap to
            // the right and 200 below the top at scale 100.
            double targetX = record.MaxPoint.X + gap;
            double targetY = record.MaxPoint.Y - offsetFromEdge;
            targetDistance = Distance(label.Position, targetX, targetY);

            if (label.Position.X >= record.MaxPoint.X &&
                label.Position.Y <= record.MaxPoint.Y + gap * 3 &&
                label.Position.Y >= record.MaxPoint.Y - record.Height * 0.35)
            {
                // A label right of the frame, between three gaps above the top and 35% of the
                // height below it, gets the same quarter-distance bonus.
                targetDistance *= 0.25;
            }
        }

        return targetDistance + center.GetDistanceTo(label.Position) * 0.05;
    }

    /// <summary>
    /// Plain Euclidean distance from the point to (x, y).
    /// </summary>
    private static double Distance(ZcadPoint2d point, double x, double y)
    {
        double dx = point.X - x;
        double dy = point.Y - y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static bool IsPrintFramePolyline(ZcadPolyline polyline, string frameLayerName)
    {
        // Only polylines flagged as closed with exactly four vertices count. A rectangle whose
        // last vertex repeats the first without the closed flag is rejected.
        if (!polyline.Closed || polyline.NumberOfVertices != 4)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(frameLayerName) &&
            !string.Equals(polyline.Layer, frameLayerName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Asks for two corners and keeps only records whose centre falls inside the rectangle, so a
    /// frame that only partly overlaps the window is dropped. Cancelling either prompt returns an
    /// empty list.
    /// </summary>
    private static List<SmartPrintRecord> FilterByWindow(List<SmartPrintRecord> records, ZwSoft.ZwCAD.EditorInput.Editor editor)
    {
        ZcadPromptPointResult first = editor.GetPoint("\n请选择打印范围第一角点: ");
        if (first.Status != ZcadPromptStatus.OK)
        {
            return new List<SmartPrintRecord>();
        }

        ZcadPromptCornerOptions options = new ZcadPromptCornerOptions("\n请选择打印范围对角点: ", first.Value);
        ZcadPromptPointResult second = editor.GetCorner(options);
        if (second.Status != ZcadPromptStatus.OK)
        {
            return new List<SmartPrintRecord>();
        }

        // Normalises the corners so the picks work in any order.
        ZcadPoint2d min = new ZcadPoint2d(Math.Min(first.Value.X, second.Value.X), Math.Min(first.Value.Y, second.Value.Y));
        ZcadPoint2d max = new ZcadPoint2d(Math.Max(first.Value.X, second.Value.X), Math.Max(first.Value.Y, second.Value.Y));
        List<SmartPrintRecord> filtered = new List<SmartPrintRecord>();
        // Picked points are in the current UCS while record centres are in world coordinates, so
        // each centre is converted into the UCS before the inside test.
        ZcadMatrix3d wcsToUcs = editor.CurrentUserCoordinateSystem.Inverse();

        foreach (SmartPrintRecord record in records)
        {
            ZcadPoint3d center = new ZcadPoint3d(record.Center.X, record.Center.Y, 0d).TransformBy(wcsToUcs);
            if (center.X >= min.X && center.X <= max.X && center.Y >= min.Y && center.Y <= max.Y)
            {
                filtered.Add(record);
            }
        }

        return filtered;
    }

    /// <summary>
    /// One parsed text label that can be matched to a frame: its sheet-size token, its scale (0
    /// when absent), its original text and its insertion point.
    /// </summary>
    private sealed class FrameLabelInfo
    {
        public string FrameName { get; set; }

        public double ScaleDenominator { get; set; }

        public string RawText { get; set; }

        public ZcadPoint2d Position { get; set; }
    }
}
