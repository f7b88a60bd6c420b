/*
 * Geometry helpers for color plan drawing: distances and path lengths, shifting point lists, and
 * mapping between world coordinates and pixel coordinates. Null points and null lists are
 * tolerated and become zero distances, empty lists or default points rather than exceptions.
 * WorldToPixel and PixelToWorld undo each other for the same scale, flag and canvas height.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribevo.Core.SmartRender
{
    public static class SmartColorPlanGeometryTools
    {
        public static GeometryPoint CreatePoint(double x, double y)
        {
            return new GeometryPoint(x, y);
        }

        public static double Distance(GeometryPoint first, GeometryPoint second)
        {
            // A missing point counts as distance 0 rather than throwing.
            if (first == null || second == null)
            {
                return 0;
            }

            var dx = first.X - second.X;
            var dy = first.Y - second.Y;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }

        public static double PolylineLength(IReadOnlyList<GeometryPoint> points, bool closed = false)
        {
            if (points == null || points.Count < 2)
            {
                return 0;
            }

            var total = 0d;
            for (var index = 1; index < points.Count; index++)
            {
                total += Distance(points[index - 1], points[index]);
            }

            // Closing adds the last-to-first segment, so a unit square listed as four corners
            // measures 3 open and 4 closed.
            if (closed)
            {
                total += Distance(points[points.Count - 1], points[0]);
            }

            return total;
        }

        public static List<GeometryPoint> OffsetPoints(IEnumerable<GeometryPoint> points, double offsetX, double offsetY)
        {
            // A null point inside the list becomes (offsetX, offsetY), so the output keeps the
            // input's count.
            return (points ?? Enumerable.Empty<GeometryPoint>())
                .Select(point => new GeometryPoint((point?.X ?? 0) + offsetX, (point?.Y ?? 0) + offsetY))
                .ToList();
        }

        /// <summary>
        /// Shifts points so the smallest X and Y become 0 and returns the subtracted corner in
        /// origin, so callers can add it back; null points are dropped. Example: (1000,2000) and
        /// (1010,1995) become (0,5) and (10,0), with origin (1000,1995).
        /// </summary>
        public static List<GeometryPoint> TranslateLargeCoordinates(IEnumerable<GeometryPoint> points, out GeometryPoint origin)
        {
            var list = (points ?? Enumerable.Empty<GeometryPoint>()).Where(point => point != null).ToList();
            if (list.Count == 0)
            {
                origin = new GeometryPoint(0, 0);
                return new List<GeometryPoint>();
            }

            var minX = list.Min(point => point.X);
            var minY = list.Min(point => point.Y);
            origin = new GeometryPoint(minX, minY);
            return list.Select(point => new GeometryPoint(point.X - minX, point.Y - minY)).ToList();
        }

        public static void ReservePolygonBooleanOperations()
        {
        }

        public static void ReserveRasterizationPipeline()
        {
        }
    }

    public static class SmartColorPlanCoordinateTransform
    {
        /// <summary>
        /// Scales first, then flips within a canvas of the given pixel height. With scale 2 and
        /// height 100, world (10,5) becomes (20,10) and then (20,90).
        /// </summary>
        public static GeometryPoint WorldToPixel(GeometryPoint worldPoint, double scale, bool flipYAxis, double canvasHeight)
        {
            if (worldPoint == null)
            {
                return new GeometryPoint();
            }

            var x = worldPoint.X * scale;
            var y = worldPoint.Y * scale;
            if (flipYAxis)
            {
                y = canvasHeight - y;
            }

            return new GeometryPoint(x, y);
        }

        /// <summary>
        /// Undoes WorldToPixel in reverse order, flipping before dividing by scale: for pixel
        /// (20,90), 100-90 gives 10, and dividing by 2 gives (10,5). A zero scale returns a default
        /// point instead of dividing.
        /// </summary>
        public static GeometryPoint PixelToWorld(GeometryPoint pixelPoint, double scale, bool flipYAxis, double canvasHeight)
        {
            if (pixelPoint == null || scale == 0)
            {
                return new GeometryPoint();
            }

            var x = pixelPoint.X / scale;
            var y = pixelPoint.Y;
            if (flipYAxis)
            {
                y = canvasHeight - y;
            }

            return new GeometryPoint(x, y / scale);
        }

        public static GeometryPoint FlipYAxis(GeometryPoint point, double canvasHeight)
        {
            return point == null ? new GeometryPoint() : new GeometryPoint(point.X, canvasHeight - point.Y);
        }

        public static List<GeometryPoint> TransformWorldToPixel(IEnumerable<GeometryPoint> points, double scale, bool flipYAxis, double canvasHeight)
        {
            return (points ?? Enumerable.Empty<GeometryPoint>())
                .Select(point => WorldToPixel(point, scale, flipYAxis, canvasHeight))
                .ToList();
        }

        public static List<GeometryPoint> TransformPixelToWorld(IEnumerable<GeometryPoint> points, double scale, bool flipYAxis, double canvasHeight)
        {
            return (points ?? Enumerable.Empty<GeometryPoint>())
                .Select(point => PixelToWorld(point, scale, flipYAxis, canvasHeight))
                .ToList();
        }
    }
}
