/*
 * Measures 2D gaps between line segments given as [[x0,y0],[x1,y1]] arrays, and between two sets
 * of such segments. PointToSegDist projects a point onto a segment. ResolveSegMinDistanceDetail
 * first tests for crossing or touching and otherwise takes the smallest of the point-to-segment
 * and endpoint-to-endpoint distances. GetBuildingMinGap repeats that test for every pair from two
 * segment lists and keeps the minimum. Every result below OverlapTolerance is reported as zero, so
 * near-touching geometry counts as touching. No state is shared; every point handed out is a fresh
 * two-element copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribevo.Core.GeneralPlan
{
    public static class GeneralPlanSegmentGapCalculator
    {
        /// <summary>
        /// Distances below this value become 0, and the intersection tests widen boxes and side
        /// checks by the same amount.
        /// </summary>
        public const double OverlapTolerance = 0.0005;

        /// <summary>
        /// Result of projecting a point onto a segment. FootPoint is the clamped nearest point, and
        /// IsProjectionOnSegment says whether the unclamped projection fell within the segment.
        /// </summary>
        public readonly struct PointToSegDistResult
        {
            public PointToSegDistResult(double distance, bool isProjectionOnSegment, double[] footPoint)
            {
                Distance = distance;
                IsProjectionOnSegment = isProjectionOnSegment;
                FootPoint = footPoint;
            }

            public double Distance { get; }
            public bool IsProjectionOnSegment { get; }
            public double[] FootPoint { get; }
        }

        /// <summary>
        /// Gap between two segments together with the nearest point on each; both points are the
        /// same copy when the segments touch.
        /// </summary>
        internal readonly struct SegmentMinDistanceDetail
        {
            public SegmentMinDistanceDetail(double distance, double[] pointOnSeg1, double[] pointOnSeg2)
            {
                Distance = distance;
                PointOnSeg1 = pointOnSeg1;
                PointOnSeg2 = pointOnSeg2;
            }

            public double Distance { get; }
            public double[] PointOnSeg1 { get; }
            public double[] PointOnSeg2 { get; }
        }

        public static double PointDist(double[] p, double[] q)
        {
            ValidatePoint(p, nameof(p));
            ValidatePoint(q, nameof(q));

            var dx = q[0] - p[0];
            var dy = q[1] - p[1];
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Example: seg (0,0)-(10,0) and p (3,4) give abx 10, aby 0 and a squared length of 100.
        /// Then uRaw is 30/100 = 0.3, the foot is (3,0), the distance is 4 and the projection lies
        /// on the segment. With p (-2,1), uRaw is -0.2 and is clamped to 0, so the foot is (0,0),
        /// the distance is √5 and the flag is false.
        /// </summary>
        public static PointToSegDistResult PointToSegDist(double[] p, double[][] seg)
        {
            ValidatePoint(p, nameof(p));
            ValidateSegment(seg, nameof(seg));

            var a = seg[0];
            var b = seg[1];
            var abx = b[0] - a[0];
            var aby = b[1] - a[1];
            var segmentLengthSquared = abx * abx + aby * aby;

            // Validation only demands a length above 1e-12, so segments shorter than about 1e-6
            // still reach this branch and are treated as the point a.
            if (segmentLengthSquared <= 1e-12)
            {
                return new PointToSegDistResult(PointDist(p, a), false, CopyPoint(a));
            }

            var uRaw = ((p[0] - a[0]) * abx + (p[1] - a[1]) * aby) / segmentLengthSquared;
            var u = Math.Max(0.0, Math.Min(1.0, uRaw));
            var projection = new[] { a[0] + u * abx, a[1] + u * aby };
            // The on-segment flag uses the unclamped uRaw, so endpoints of the segment count as on
            // it.
            return new PointToSegDistResult(PointDist(p, projection), uRaw >= 0 && uRaw <= 1, projection);
        }

        public static double SegMinDistance(double[][] seg1, double[][] seg2)
        {
            return ResolveSegMinDistanceDetail(seg1, seg2).Distance;
        }

        /// <summary>
        /// ValidateSegment throws ArgumentException for null, short, or zero-length input, unlike
        /// GetBuildingMinGap, which skips such segments.
        /// </summary>
        internal static SegmentMinDistanceDetail ResolveSegMinDistanceDetail(double[][] seg1, double[][] seg2)
        {
            ValidateSegment(seg1, nameof(seg1));
            ValidateSegment(seg2, nameof(seg2));

            var a = seg1[0];
            var b = seg1[1];
            var c = seg2[0];
            var d = seg2[1];

            // A crossing or touch ends the search at distance 0, with both output points at the
            // contact.
            if (TryResolveSegmentIntersectionPoint(seg1, seg2, out var intersection))
            {
                return new SegmentMinDistanceDetail(0.0, CopyPoint(intersection), CopyPoint(intersection));
            }

            // For segments that do not meet, the minimum lies at an endpoint of one of them. It is
            // either a perpendicular foot on the other segment or another endpoint, so these eight
            // candidates cover every case.
            var best = double.MaxValue;
            var bestA = CopyPoint(a);
            var bestB = CopyPoint(c);

            var résultatAC = PointToSegDist(a, seg2);
            TryUpdateProjectionCandidate(a, résultatAC, ref best, ref bestA, ref bestB, sourceIsPointOnSeg1: true);

            var résultatAD = PointToSegDist(b, seg2);
            TryUpdateProjectionCandidate(b, résultatAD, ref best, ref bestA, ref bestB, sourceIsPointOnSeg1: true);

            var résultatCA = PointToSegDist(c, seg1);
            TryUpdateProjectionCandidate(c, résultatCA, ref best, ref bestA, ref bestB, sourceIsPointOnSeg1: false);

            var résultatCB = PointToSegDist(d, seg1);
            TryUpdateProjectionCandidate(d, résultatCB, ref best, ref bestA, ref bestB, sourceIsPointOnSeg1: false);

            // Endpoint pairs handle the case where no perpendicular foot lands inside the other
            // segment.
            TryUpdateEndpointCandidate(a, c, ref best, ref bestA, ref bestB);
            TryUpdateEndpointCandidate(a, d, ref best, ref bestA, ref bestB);
            TryUpdateEndpointCandidate(b, c, ref best, ref bestA, ref bestB);
            TryUpdateEndpointCandidate(b, d, ref best, ref bestA, ref bestB);

            // The nearest points are kept even when the distance is rounded down to 0.
            return new SegmentMinDistanceDetail(best < OverlapTolerance ? 0.0 : best, bestA, bestB);
        }

        /// <summary>
        /// Null or empty lists return 0, the same value as touching outlines. Segments that fail
        /// IsValidSegment are skipped instead of throwing.
        /// </summary>
        public static double GetBuildingMinGap(IReadOnlyList<double[][]> segListA, IReadOnlyList<double[][]> segListB)
        {
            if (segListA == null || segListB == null || segListA.Count == 0 || segListB.Count == 0)
            {
                return 0.0;
            }

            var best = double.MaxValue;
            foreach (var segA in segListA.Where(IsValidSegment))
            {
                foreach (var segB in segListB.Where(IsValidSegment))
                {
                    var distance = SegMinDistance(segA, segB);
                    // A pair must beat the current best by more than 1e-12, so the first of two
                    // nearly equal pairs is kept. The scan stops as soon as a gap under tolerance
                    // shows the outlines touch.
                    if (distance + 1e-12 < best)
                    {
                        best = distance;
                        if (best < OverlapTolerance)
                        {
                            return 0.0;
                        }
                    }
                }
            }

            // No valid pair was compared, so 0 is returned instead of double.MaxValue.
            if (best == double.MaxValue)
            {
                return 0.0;
            }

            return best < OverlapTolerance ? 0.0 : best;
        }

        private static void TryUpdateProjectionCandidate(
            double[] point,
            PointToSegDistResult candidate,
            ref double best,
            ref double[] bestA,
            ref double[] bestB,
            bool sourceIsPointOnSeg1)
        {
            // Feet that were clamped to an endpoint are ignored here, because
            // TryUpdateEndpointCandidate already covers them. The 1e-12 margin keeps the earlier
            // candidate on near ties.
            if (!candidate.IsProjectionOnSegment || candidate.Distance + 1e-12 >= best)
            {
                return;
            }

            best = candidate.Distance;
            // sourceIsPointOnSeg1 puts each point in the right output slot, so bestA always lies
            // on seg1 and bestB on seg2.
            if (sourceIsPointOnSeg1)
            {
                bestA = CopyPoint(point);
                bestB = CopyPoint(candidate.FootPoint);
                return;
            }

            bestA = CopyPoint(candidate.FootPoint);
            bestB = CopyPoint(point);
        }

        private static void TryUpdateEndpointCandidate(double[] pointA, double[] pointB, ref double best, ref double[] bestSeg1Point, ref double[] bestSeg2Point)
        {
            var candidate = PointDist(pointA, pointB);
            if (candidate + 1e-12 >= best)
            {
                return;
            }

            best = candidate;
            bestSeg1Point = CopyPoint(pointA);
            bestSeg2Point = CopyPoint(pointB);
        }

        private static bool TryResolveSegmentIntersectionPoint(double[][] seg1, double[][] seg2, out double[] intersection)
        {
            intersection = null;
            // Bounding boxes more than tolerance apart cannot touch, so the side tests are
            // skipped.
            if (AreSegmentBoundsSeparated(seg1, seg2, OverlapTolerance))
            {
                return false;
            }

            var a0 = seg1[0];
            var a1 = seg1[1];
            var b0 = seg2[0];
            var b1 = seg2[1];

            var aStartSign = SignedLineDistance(a0, b0, b1);
            var aEndSign = SignedLineDistance(a1, b0, b1);
            var bStartSign = SignedLineDistance(b0, a0, a1);
            var bEndSign = SignedLineDistance(b1, a0, a1);

            // A strict cross needs each segment's endpoints to lie clearly on opposite sides of
            // the other segment's line. Example: seg1 (0,0)-(10,0) and seg2 (5,-5)-(5,5) give
            // signs -5 and 5 for seg1's ends against seg2's line, and 5 and -5 for seg2's ends
            // against seg1's line. That is a cross, and the intersection is (5,0).
            var strictCross =
                ((aStartSign > OverlapTolerance && aEndSign < -OverlapTolerance) ||
                 (aStartSign < -OverlapTolerance && aEndSign > OverlapTolerance)) &&
                ((bStartSign > OverlapTolerance && bEndSign < -OverlapTolerance) ||
                 (bStartSign < -OverlapTolerance && bEndSign > OverlapTolerance));

            if (strictCross)
            {
                intersection = ResolveLineIntersection(a0, a1, b0, b1);
                return true;
            }

            // Touching or collinear overlap is found by testing each endpoint against the other
            // segment, in the order b0, b1, a0, a1. For overlapping collinear segments, the first
            // endpoint found is returned as the contact.
            if (IsPointOnSegment(a0, a1, b0, OverlapTolerance))
            {
                intersection = CopyPoint(b0);
                return true;
            }

            if (IsPointOnSegment(a0, a1, b1, OverlapTolerance))
            {
                intersection = CopyPoint(b1);
                return true;
            }

            if (IsPointOnSegment(b0, b1, a0, OverlapTolerance))
            {
                intersection = CopyPoint(a0);
                return true;
            }

            if (IsPointOnSegment(b0, b1, a1, OverlapTolerance))
            {
                intersection = CopyPoint(a1);
                return true;
            }

            return false;
        }

        private static bool IsPointOnSegment(double[] start, double[] end, double[] point, double tolerance)
        {
            var segment = new[] { start, end };
            if (PointToSegDist(point, segment).Distance > tolerance)
            {
                return false;
            }

            // Besides being within tolerance of the segment, the point must lie inside the
            // segment's bounding box widened by tolerance.
            return point[0] >= Math.Min(start[0], end[0]) - tolerance &&
                   point[0] <= Math.Max(start[0], end[0]) + tolerance &&
                   point[1] >= Math.Min(start[1], end[1]) - tolerance &&
                   point[1] <= Math.Max(start[1], end[1]) + tolerance;
        }

        /// <summary>
        /// The sign tells which side of the directed line the point is on, and the size is the
        /// perpendicular distance. For a degenerate line it returns 0, which can never pass the
        /// strict-cross test.
        /// </summary>
        private static double SignedLineDistance(double[] point, double[] lineStart, double[] lineEnd)
        {
            var dx = lineEnd[0] - lineStart[0];
            var dy = lineEnd[1] - lineStart[1];
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length <= 1e-12)
            {
                return 0.0;
            }

            var cross = (point[0] - lineStart[0]) * dy - (point[1] - lineStart[1]) * dx;
            return cross / length;
        }

        private static bool AreSegmentBoundsSeparated(double[][] seg1, double[][] seg2, double tolerance)
        {
            var minX1 = Math.Min(seg1[0][0], seg1[1][0]);
            var maxX1 = Math.Max(seg1[0][0], seg1[1][0]);
            var minY1 = Math.Min(seg1[0][1], seg1[1][1]);
            var maxY1 = Math.Max(seg1[0][1], seg1[1][1]);
            var minX2 = Math.Min(seg2[0][0], seg2[1][0]);
            var maxX2 = Math.Max(seg2[0][0], seg2[1][0]);
            var minY2 = Math.Min(seg2[0][1], seg2[1][1]);
            var maxY2 = Math.Max(seg2[0][1], seg2[1][1]);

            return maxX1 < minX2 - tolerance ||
                   maxX2 < minX1 - tolerance ||
                   maxY1 < minY2 - tolerance ||
                   maxY2 < minY1 - tolerance;
        }

        /// <summary>
        /// t is the parameter along a0→a1 where the two infinite lines meet.
        /// </summary>
        private static double[] ResolveLineIntersection(double[] a0, double[] a1, double[] b0, double[] b1)
        {
            var dax = a1[0] - a0[0];
            var day = a1[1] - a0[1];
            var dbx = b1[0] - b0[0];
            var dby = b1[1] - b0[1];
            var denominator = dax * dby - day * dbx;

            // For near-parallel lines there is no stable solution, so the mean of the four
            // endpoints is returned instead.
            if (Math.Abs(denominator) <= 1e-12)
            {
                return new[] { (a0[0] + a1[0] + b0[0] + b1[0]) / 4.0, (a0[1] + a1[1] + b0[1] + b1[1]) / 4.0 };
            }

            var t = ((b0[0] - a0[0]) * dby - (b0[1] - a0[1]) * dbx) / denominator;
            return new[] { a0[0] + t * dax, a0[1] + t * day };
        }

        private static bool IsValidSegment(double[][] seg)
        {
            // Coordinates after the first two are ignored everywhere, and CopyPoint drops them
            // too.
            return seg != null && seg.Length >= 2 && IsValidPoint(seg[0]) && IsValidPoint(seg[1]) && PointDist(seg[0], seg[1]) > 1e-12;
        }

        private static bool IsValidPoint(double[] point)
        {
            return point != null && point.Length >= 2;
        }

        private static void ValidatePoint(double[] point, string paramName)
        {
            if (!IsValidPoint(point))
            {
                throw new ArgumentException("Point must be a 2D array like [x,y].", paramName);
            }
        }

        private static void ValidateSegment(double[][] seg, string paramName)
        {
            if (!IsValidSegment(seg))
            {
                throw new ArgumentException("Segment must be [[x0,y0],[x1,y1]] and non-zero length.", paramName);
            }
        }

        private static double[] CopyPoint(double[] point)
        {
            return new[] { point[0], point[1] };
        }
    }
}
