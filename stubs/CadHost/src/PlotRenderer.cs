// Stand-in for the CAD host's plot output: draws a plot window's line work on a PDF page.
using System;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CadHost
{
    internal static class PlotRenderer
    {
        private const double PointsPerMillimetre = 72d / 25.4d;

        /// <summary>
        /// The page is the medium (millimetres), turned a quarter when the plot is rotated 90 or
        /// 270 degrees. A window plot maps drawing units to paper by the custom scale, from the
        /// window's lower-left corner, centred on the page when asked; other plots fit the drawing.
        /// </summary>
        public static void AddPage(PdfDocument pdf, PlotSettings settings, Database database)
        {
            if (!PlotSettingsValidator.TryParseMediaSize(settings.CanonicalMediaName, out var mediaWidth, out var mediaHeight))
            {
                throw new HostException(ErrorStatus.InvalidInput, "Plot settings have no medium.");
            }

            // Only the page is turned; the line work keeps its orientation, whereas a real rotated
            // plot turns the drawing with the paper.
            var quarterTurn = settings.PlotRotation == PlotRotation.Degrees090 || settings.PlotRotation == PlotRotation.Degrees270;
            var pageWidth = quarterTurn ? mediaHeight : mediaWidth;
            var pageHeight = quarterTurn ? mediaWidth : mediaHeight;
            var page = pdf.AddPage();
            page.Width = XUnit.FromMillimeter(pageWidth);
            page.Height = XUnit.FromMillimeter(pageHeight);

            var space = (BlockTableRecord)database.Lookup(database.CurrentSpaceId.Value);
            var entities = space.Entities().ToList();
            var window = settings.PlotType == PlotType.Window ? settings.PlotWindowArea : Extents(entities);
            var windowWidth = window.MaxPoint.X - window.MinPoint.X;
            var windowHeight = window.MaxPoint.Y - window.MinPoint.Y;
            var scale = settings.PlotType == PlotType.Window && !settings.UseStandardScale
                ? settings.CustomPrintScale.ScaleFactor
                : Math.Min(pageWidth / Math.Max(windowWidth, 1e-9), pageHeight / Math.Max(windowHeight, 1e-9));
            var offsetX = settings.PlotCentered ? (pageWidth - windowWidth * scale) / 2d : 0d;
            var offsetY = settings.PlotCentered ? (pageHeight - windowHeight * scale) / 2d : 0d;

            using (var graphics = XGraphics.FromPdfPage(page))
            {
                graphics.IntersectClip(new XRect(offsetX * PointsPerMillimetre, (pageHeight - offsetY - windowHeight * scale) * PointsPerMillimetre, windowWidth * scale * PointsPerMillimetre, windowHeight * scale * PointsPerMillimetre));
                var pen = new XPen(XColors.Black, 0.25);
                XPoint Map(double x, double y) => new XPoint(
                    (offsetX + (x - window.MinPoint.X) * scale) * PointsPerMillimetre,
                    (pageHeight - offsetY - (y - window.MinPoint.Y) * scale) * PointsPerMillimetre);
                foreach (var entity in entities)
                {
                    Draw(graphics, pen, entity, Map, scale * PointsPerMillimetre);
                }
            }
        }

        /// <summary>
        /// Only lines, polylines and circles are drawn, all in black with one 0.25-point pen.
        /// Polyline bulges are ignored, so arc segments come out as straight chords. A real plot
        /// draws every entity type with its lineweight and plot style.
        /// </summary>
        private static void Draw(XGraphics graphics, XPen pen, Entity entity, Func<double, double, XPoint> map, double pointsPerUnit)
        {
            switch (entity)
            {
                case Line line:
                    graphics.DrawLine(pen, map(line.StartPoint.X, line.StartPoint.Y), map(line.EndPoint.X, line.EndPoint.Y));
                    break;
                case Polyline polyline:
                    var points = Enumerable.Range(0, polyline.NumberOfVertices).Select(i => polyline.GetPoint2dAt(i)).Select(point => map(point.X, point.Y)).ToList();
                    if (polyline.Closed && points.Count > 2)
                    {
                        points.Add(points[0]);
                    }

                    if (points.Count > 1)
                    {
                        graphics.DrawLines(pen, points.ToArray());
                    }

                    break;
                case Circle circle:
                    var corner = map(circle.Center.X - circle.Radius, circle.Center.Y + circle.Radius);
                    graphics.DrawEllipse(pen, corner.X, corner.Y, circle.Radius * 2 * pointsPerUnit, circle.Radius * 2 * pointsPerUnit);
                    break;
            }
        }

        private static Extents2d Extents(System.Collections.Generic.IEnumerable<Entity> entities)
        {
            var points = entities.SelectMany(entity => entity.DefiningPoints()).ToList();
            return points.Count == 0
                ? new Extents2d(0, 0, 1, 1)
                : new Extents2d(points.Min(point => point.X), points.Min(point => point.Y), points.Max(point => point.X), points.Max(point => point.Y));
        }
    }
}
