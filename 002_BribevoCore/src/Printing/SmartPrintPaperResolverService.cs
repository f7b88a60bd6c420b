/*
 * Works out which drawing frame and plot scale fit a frame record. A declared frame name or scale
 * on the record takes precedence and is matched against DrawingFrameDefinition.All by name, or by
 * the sheet size the declared scale implies. Otherwise every table frame is scored on its
 * proportions and implied scale, and the lowest score wins. A record that no frame fits comes back
 * as Custom at its own size with scale 1.
 */
using System;
using System.Linq;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Printing
{
    public sealed class SmartPrintPaperResolverService
    {
        public SmartPrintPaperMatch Resolve(SmartPrintRecord record)
        {
            if (record == null)
            {
                return new SmartPrintPaperMatch("Custom", 0d, 0d, 1d, false);
            }

            // Folding width and height into long and short sides makes the match independent of
            // the frame's orientation.
            var cadLong = Math.Max(record.Width, record.Height);
            var cadShort = Math.Min(record.Width, record.Height);

            var declared = ResolveDeclared(record, cadLong, cadShort);
            if (declared != null)
            {
                return declared;
            }

            SmartPrintPaperMatch best = null;
            var bestScore = double.MaxValue;

            foreach (var frame in DrawingFrameDefinition.All)
            {
                var scaleLong = cadLong / frame.LongSideMm;
                var scaleShort = cadShort / frame.ShortSideMm;
                var rawScale = (scaleLong + scaleShort) / 2d;
                if (rawScale <= 0.1 || rawScale > 10000d)
                {
                    continue;
                }

                // The frame must have nearly the record's proportions: the two per-side scales may
                // differ by at most 4% of their mean, or of 1 when the mean is below 1. For
                // example, a 1000 × 500 extent against A4 gives 1000/297 = 3.37 and 500/210 =
                // 2.38, mean 2.87 and difference 0.34, so A4 is skipped.
                var ratioDifference = Math.Abs(scaleLong - scaleShort) / Math.Max(rawScale, 1d);
                if (ratioDifference > 0.04)
                {
                    continue;
                }

                var normalizedScale = NormalizeScale(rawScale);
                var scaleDifference = Math.Abs(rawScale - normalizedScale) / Math.Max(normalizedScale, 1d);
                // The score adds the shape mismatch, a fifth of the gap between the raw and
                // snapped scale, and the frame area divided by 1e8, about 0.01 for A0 and 0.0006
                // for A4. Other terms being equal, the smaller frame therefore scores lower, and
                // ties keep the earlier frame in table order.
                var sizePenalty = frame.LongSideMm * frame.ShortSideMm / 100000000d;
                var score = ratioDifference + scaleDifference * 0.2d + sizePenalty;
                if (score >= bestScore)
                {
                    continue;
                }

                bestScore = score;
                best = new SmartPrintPaperMatch(frame.Name, frame.LongSideMm, frame.ShortSideMm, normalizedScale, false);
            }

            return best ?? new SmartPrintPaperMatch("Custom", Math.Round(cadLong, 2), Math.Round(cadShort, 2), 1d, false);
        }

        /// <summary>
        /// Returns null when the record declares neither a name nor a positive scale, or only a
        /// name that matches no table frame, so Resolve falls back to geometry scoring.
        /// </summary>
        private static SmartPrintPaperMatch ResolveDeclared(SmartPrintRecord record, double cadLong, double cadShort)
        {
            if (string.IsNullOrWhiteSpace(record.DeclaredFrameName) && record.DeclaredScaleDenominator <= 0d)
            {
                return null;
            }

            foreach (var frame in DrawingFrameDefinition.All)
            {
                // A name match wins even if the record's extents do not fit that frame; without a
                // declared scale, the scale is derived from the extents and snapped.
                if (IsSameFrameName(frame.Name, record.DeclaredFrameName))
                {
                    var scale = record.DeclaredScaleDenominator > 0d
                        ? record.DeclaredScaleDenominator
                        : NormalizeScale((cadLong / frame.LongSideMm + cadShort / frame.ShortSideMm) / 2d);
                    return new SmartPrintPaperMatch(frame.Name, frame.LongSideMm, frame.ShortSideMm, scale, true);
                }
            }

            // The paper size is the extent divided by the declared scale, for example 59400 ×
            // 42000 at 100 gives 594 × 420, an exact A2. If the nearest frame is more than 4% off
            // on either side, the declared name, or Custom, is kept with the inferred size rounded
            // to 0.01 mm.
            if (record.DeclaredScaleDenominator > 0d)
            {
                var inferredLong = cadLong / record.DeclaredScaleDenominator;
                var inferredShort = cadShort / record.DeclaredScaleDenominator;
                var nearest = FindNearestFrameDefinition(inferredLong, inferredShort);
                var normalizedFrameName = NormalizeFrameName(record.DeclaredFrameName);
                if (nearest != null && FrameDefinitionMatchesSize(nearest, inferredLong, inferredShort, 0.04d))
                {
                    return new SmartPrintPaperMatch(nearest.Name, nearest.LongSideMm, nearest.ShortSideMm, record.DeclaredScaleDenominator, true);
                }

                return new SmartPrintPaperMatch(
                    string.IsNullOrWhiteSpace(normalizedFrameName) ? "Custom" : normalizedFrameName,
                    Math.Round(inferredLong, 2),
                    Math.Round(inferredShort, 2),
                    record.DeclaredScaleDenominator,
                    true);
            }

            return null;
        }

        /// <summary>
        /// Scores each frame by the sum of its relative long-side and short-side gaps; ties keep
        /// the earlier frame.
        /// </summary>
        private static DrawingFrameDefinition FindNearestFrameDefinition(double longMm, double shortMm)
        {
            DrawingFrameDefinition best = null;
            var bestScore = double.MaxValue;
            foreach (var frame in DrawingFrameDefinition.All)
            {
                var score = Math.Abs(frame.LongSideMm - longMm) / Math.Max(frame.LongSideMm, 1d)
                    + Math.Abs(frame.ShortSideMm - shortMm) / Math.Max(frame.ShortSideMm, 1d);
                if (score >= bestScore)
                {
                    continue;
                }

                bestScore = score;
                best = frame;
            }

            return best;
        }

        private static bool FrameDefinitionMatchesSize(DrawingFrameDefinition frame, double longMm, double shortMm, double toleranceRatio)
        {
            if (frame == null)
            {
                return false;
            }

            var longDelta = Math.Abs(frame.LongSideMm - longMm) / Math.Max(frame.LongSideMm, 1d);
            var shortDelta = Math.Abs(frame.ShortSideMm - shortMm) / Math.Max(frame.ShortSideMm, 1d);
            return longDelta <= toleranceRatio && shortDelta <= toleranceRatio;
        }

        /// <summary>
        /// Names compare without regard to case, first as given and then after CanonicalFrameName,
        /// so A1+1 1/4 matches the table's A1+5/4.
        /// </summary>
        private static bool IsSameFrameName(string frameName, string declaredFrameName)
        {
            if (string.Equals(frameName, declaredFrameName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(
                CanonicalFrameName(frameName),
                CanonicalFrameName(declaredFrameName),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Swaps three specific characters for the texts 1/4, 1/2 and 3/4, removes spaces and
        /// trims; null or blank input gives an empty string.
        /// </summary>
        private static string NormalizeFrameName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value
                .Replace("录", "1/4")
                .Replace("陆", "1/2")
                .Replace("戮", "3/4")
                .Replace(" ", string.Empty)
                .Trim();
        }

        /// <summary>
        /// Rewrites the mixed-number suffixes left after space removal as improper fractions, for
        /// example +1 3/8 becomes +13/8 and then +11/8. Because +11/8 is rewritten to +9/8 before
        /// +13/8 turns into +11/8, one step's output is not rewritten again by an earlier step.
        /// </summary>
        private static string CanonicalFrameName(string value)
        {
            var normalized = NormalizeFrameName(value);
            return normalized
                .Replace("+11/8", "+9/8")
                .Replace("+11/4", "+5/4")
                .Replace("+13/8", "+11/8")
                .Replace("+11/2", "+3/2")
                .Replace("+15/8", "+13/8")
                .Replace("+13/4", "+7/4")
                .Replace("+17/8", "+15/8");
        }

        /// <summary>
        /// Snaps to the nearest common denominator when within 8% of it; otherwise rounds to a
        /// whole number from 10 up, or to one decimal below 10, and zero or negative input gives 1.
        /// Equal distances keep the smaller candidate. For example, 98.7 is 1.3% from 100 and
        /// becomes 100, while 120 is 20% from its nearest, 100, and stays 120.
        /// </summary>
        private static double NormalizeScale(double scale)
        {
            if (scale <= 0d)
            {
                return 1d;
            }

            var standardScales = new[] { 1d, 2d, 2.5d, 4d, 5d, 10d, 15d, 20d, 25d, 30d, 40d, 50d, 75d, 100d, 150d, 200d, 250d, 300d, 400d, 500d, 1000d };
            var best = standardScales[0];
            var bestRelative = Math.Abs(scale - best);
            for (var i = 1; i < standardScales.Length; i++)
            {
                var candidate = standardScales[i];
                var relative = Math.Abs(scale - candidate);
                if (relative < bestRelative)
                {
                    best = candidate;
                    bestRelative = relative;
                }
            }

            if (bestRelative / Math.Max(best, 1d) <= 0.08)
            {
                return best;
            }

            if (scale >= 10d)
            {
                return Math.Round(scale, 0);
            }

            return Math.Round(scale, 1);
        }
    }

    /// <summary>
    /// Result of Resolve; the flag is true only for results built from a declared frame name or
    /// scale, and false for geometry scoring and the Custom fallbacks.
    /// </summary>
    public sealed class SmartPrintPaperMatch
    {
        public SmartPrintPaperMatch(string frameName, double paperLongMm, double paperShortMm, double scaleDenominator, bool usesFrameGeometryPaperSize)
        {
            FrameName = frameName ?? string.Empty;
            PaperLongMm = paperLongMm;
            PaperShortMm = paperShortMm;
            ScaleDenominator = scaleDenominator;
            UsesFrameGeometryPaperSize = usesFrameGeometryPaperSize;
        }

        public string FrameName { get; }
        public double PaperLongMm { get; }
        public double PaperShortMm { get; }
        public double ScaleDenominator { get; }
        public bool UsesFrameGeometryPaperSize { get; }
    }
}
