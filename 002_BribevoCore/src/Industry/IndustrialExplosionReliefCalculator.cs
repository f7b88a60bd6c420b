/*
 * Validates a room's C value and its length, width and height, then derives plan area, volume, a
 * length-to-section aspect ratio and a relief area of C times volume, and packs them with the
 * inputs into a result object. Any non-positive input throws before anything is computed, and a
 * null hazard category becomes an empty string.
 */
using System;

namespace Bribevo.Core.Industry
{
    public sealed class IndustrialExplosionReliefCalculator
    {
        public IndustrialExplosionReliefResult Calculate(IndustrialExplosionReliefInput input)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            ValidatePositive(input.CValue, nameof(input.CValue));
            ValidatePositive(input.Length, nameof(input.Length));
            ValidatePositive(input.Width, nameof(input.Width));
            ValidatePositive(input.Height, nameof(input.Height));

            double planArea = input.Length * input.Width;
            double volume = planArea * input.Height;
            double sectionPerimeter = 2d * (input.Width + input.Height);
            // Aspect ratio is L times the section perimeter over four times the section area; e.g.
            // L=30, W=10, H=5 gives 30×30/200 = 4.5.
            double aspectRatio = input.Length * sectionPerimeter / (4d * input.Width * input.Height);
            bool requiresSegmentation = aspectRatio > 3d;
            // With the ratio 4.5 above this gives ceil(1.5) = 2; any ratio up to 3 yields 1.
            int suggestedSegmentCount = Math.Max(1, (int)Math.Ceiling(aspectRatio / 3d));
            // C=0.11 and V=1500 give a relief area of 165.
            double reliefArea = input.CValue * volume;

            return new IndustrialExplosionReliefResult
            {
                HazardCategory = input.HazardCategory ?? string.Empty,
                CValue = input.CValue,
                Length = input.Length,
                Width = input.Width,
                Height = input.Height,
                PlanArea = planArea,
                Volume = volume,
                // 《建筑设计防火规范》强制性条文给出的计算式按 V^(2/3) 表达，图纸标注按毕业设计任务书采用 V。
                VolumePowerTwoThirds = volume,
                SectionPerimeterEquivalent = sectionPerimeter,
                AspectRatio = aspectRatio,
                RequiresSegmentation = requiresSegmentation,
                SuggestedSegmentCount = suggestedSegmentCount,
                ReliefArea = reliefArea
            };
        }

        private static void ValidatePositive(double value, string paramName)
        {
            if (value <= 0d)
            {
                throw new ArgumentOutOfRangeException(paramName, "输入值必须大于 0。");
            }
        }
    }
}
