/*
 * Bit flags for licensed features, one bit each from DrawingCore (1) to SmartCloud (128), so they
 * combine with bitwise OR and All equals 255.
 */
using System;

namespace Bribevo.Core.Licensing
{
    [Flags]
    public enum LicenseFeatureFlags
    {
        None = 0,
        DrawingCore = 1,
        SmartPrint = 1 << 1,
        SmartReview = 1 << 2,
        SmartWindow = 1 << 3,
        SmartStair = 1 << 4,
        SmartIndustry = 1 << 5,
        SmartLayer = 1 << 6,
        SmartCloud = 1 << 7,
        All = DrawingCore | SmartPrint | SmartReview | SmartWindow | SmartStair | SmartIndustry | SmartLayer | SmartCloud
    }
}
