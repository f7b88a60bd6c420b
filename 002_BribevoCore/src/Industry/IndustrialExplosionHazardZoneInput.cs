/*
 * Settable zone name, class, medium and rectangle width and height for drawing an explosion hazard
 * zone, each with a preset default.
 */
namespace Bribevo.Core.Industry
{
    /// <summary>
    /// 爆炸危险场所区域布置图绘制参数。
    /// </summary>
    public sealed class IndustrialExplosionHazardZoneInput
    {
        public string ZoneName { get; set; } = "EX-ZONE-01";

        public string ZoneClass { get; set; } = "2区";

        public string Medium { get; set; } = "可燃气体";

        public double Width { get; set; } = 6200d;

        public double Height { get; set; } = 3600d;
    }
}
