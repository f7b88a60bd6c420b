/*
 * Holds a fixed table of drawing sheet sizes in millimetres: the standard A0 to A4 sheets plus
 * lengthened variants. In each lengthened variant the short side stays the same and the long side
 * grows by a fraction of the base sheet's long side. SmartPrintPaperResolverService walks this
 * table in order, both to match a declared frame name and to score frame geometry, so the order of
 * entries decides which frame wins a tie.
 */
using System.Collections.Generic;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Printing
{
    public sealed class DrawingFrameDefinition
    {
        /// <summary>
        /// Arguments are stored as given with no validation; the short side comes before the long
        /// side, and the resolver divides record extents by both.
        /// </summary>
        public DrawingFrameDefinition(string name, double shortSideMm, double longSideMm)
        {
            Name = name;
            ShortSideMm = shortSideMm;
            LongSideMm = longSideMm;
        }

        public string Name { get; }
        public double ShortSideMm { get; }
        public double LongSideMm { get; }

        /// <summary>
        /// A lengthened entry's long side follows from the base long side times one plus the named
        /// fraction, for example A0+1/4 is 1189 × 1.25 = 1486.25, stored as 1486, and A3+1/2 is 420
        /// × 1.5 = 630. The list is static and shared by every caller.
        /// </summary>
        public static IReadOnlyList<DrawingFrameDefinition> All { get; } = new List<DrawingFrameDefinition>
        {
            new DrawingFrameDefinition("A0", 841, 1189),
            new DrawingFrameDefinition("A0+1/8", 841, 1338),
            new DrawingFrameDefinition("A0+1/4", 841, 1486),
            new DrawingFrameDefinition("A0+3/8", 841, 1635),
            new DrawingFrameDefinition("A0+1/2", 841, 1783),
            new DrawingFrameDefinition("A0+5/8", 841, 1932),
            new DrawingFrameDefinition("A0+3/4", 841, 2080),
            new DrawingFrameDefinition("A0+7/8", 841, 2230),
            new DrawingFrameDefinition("A0+1", 841, 2378),
            new DrawingFrameDefinition("A1", 594, 841),
            new DrawingFrameDefinition("A1+1/4", 594, 1051),
            new DrawingFrameDefinition("A1+1/2", 594, 1261),
            new DrawingFrameDefinition("A1+3/4", 594, 1471),
            new DrawingFrameDefinition("A1+1", 594, 1682),
            new DrawingFrameDefinition("A1+5/4", 594, 1892),
            new DrawingFrameDefinition("A1+3/2", 594, 2102),
            new DrawingFrameDefinition("A1+7/4", 594, 2313),
            new DrawingFrameDefinition("A1+2", 594, 2523),
            new DrawingFrameDefinition("A1+9/4", 594, 2734),
            new DrawingFrameDefinition("A1+5/2", 594, 2944),
            new DrawingFrameDefinition("A2", 420, 594),
            new DrawingFrameDefinition("A2+1/4", 420, 743),
            new DrawingFrameDefinition("A2+1/2", 420, 891),
            new DrawingFrameDefinition("A2+3/4", 420, 1041),
            new DrawingFrameDefinition("A2+1", 420, 1189),
            new DrawingFrameDefinition("A2+5/4", 420, 1338),
            new DrawingFrameDefinition("A2+3/2", 420, 1486),
            new DrawingFrameDefinition("A3", 297, 420),
            new DrawingFrameDefinition("A3+1/4", 297, 525),
            new DrawingFrameDefinition("A3+1/2", 297, 630),
            new DrawingFrameDefinition("A3+3/4", 297, 735),
            new DrawingFrameDefinition("A3+1", 297, 841),
            new DrawingFrameDefinition("A3+3/2", 297, 1051),
            new DrawingFrameDefinition("A3+2", 297, 1261),
            new DrawingFrameDefinition("A3+5/2", 297, 1471),
            new DrawingFrameDefinition("A3+3", 297, 1682),
            new DrawingFrameDefinition("A3+7/2", 297, 1892),
            new DrawingFrameDefinition("A4", 210, 297)
        };
    }
}
