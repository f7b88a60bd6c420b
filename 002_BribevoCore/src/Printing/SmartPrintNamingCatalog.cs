/*
 * Maps each single-file naming mode to its display label and to a default file name pattern built
 * from the same parts as braced placeholders. It also fixes the order in which the modes cycle.
 */
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Printing
{
    public static class SmartPrintNamingCatalog
    {
        /// <summary>
        /// The default branch covers SequenceDrawingNoNameFrame and any other value, so an unlisted
        /// mode shows the full four-part label.
        /// </summary>
        public static string GetDisplayName(SmartPrintSingleFileNameMode mode)
        {
            switch (mode)
            {
                case SmartPrintSingleFileNameMode.DrawingNoNameFrame:
                    return "图号_图名_图幅";
                case SmartPrintSingleFileNameMode.DrawingNoName:
                    return "图号_图名";
                case SmartPrintSingleFileNameMode.SequenceOnly:
                    return "序号";
                default:
                    return "序号_图号_图名_图幅";
            }
        }

        public static string GetDefaultPattern(SmartPrintSingleFileNameMode mode)
        {
            switch (mode)
            {
                // This mode's label omits the sequence, and so does its default pattern.
                case SmartPrintSingleFileNameMode.DrawingNoNameFrame:
                    return "{图号}_{图名}_{图幅}";
                case SmartPrintSingleFileNameMode.DrawingNoName:
                    return "{图号}_{图名}";
                case SmartPrintSingleFileNameMode.SequenceOnly:
                    return "{序号}";
                default:
                    // Any mode without its own case gets the full four-part pattern.
                    return "{序号}_{图号}_{图名}_{图幅}";
            }
        }

        /// <summary>
        /// Cycles SequenceDrawingNoNameFrame, DrawingNoNameFrame, DrawingNoName, SequenceOnly and
        /// back to the start; SequenceOnly and any unlisted value fall to the default branch.
        /// </summary>
        public static SmartPrintSingleFileNameMode GetNextMode(SmartPrintSingleFileNameMode mode)
        {
            switch (mode)
            {
                case SmartPrintSingleFileNameMode.SequenceDrawingNoNameFrame:
                    return SmartPrintSingleFileNameMode.DrawingNoNameFrame;
                case SmartPrintSingleFileNameMode.DrawingNoNameFrame:
                    return SmartPrintSingleFileNameMode.DrawingNoName;
                case SmartPrintSingleFileNameMode.DrawingNoName:
                    return SmartPrintSingleFileNameMode.SequenceOnly;
                default:
                    return SmartPrintSingleFileNameMode.SequenceDrawingNoNameFrame;
            }
        }

        /// <summary>
        /// Entries follow the GetNextMode cycle, so the label at index i + 1 belongs to the mode
        /// that follows the one at index i, and index 0 follows index 3.
        /// </summary>
        public static string[] GetAllDisplayNames()
        {
            return new[]
            {
                GetDisplayName(SmartPrintSingleFileNameMode.SequenceDrawingNoNameFrame),
                GetDisplayName(SmartPrintSingleFileNameMode.DrawingNoNameFrame),
                GetDisplayName(SmartPrintSingleFileNameMode.DrawingNoName),
                GetDisplayName(SmartPrintSingleFileNameMode.SequenceOnly)
            };
        }
    }
}
