/*
 * Turns a relief calculation result into fixed report lines that restate the formula, substitute
 * the computed numbers and end with a segmentation note and a minimum relief area conclusion. A
 * null result yields an empty list instead of an exception.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Bribevo.Core.Industry
{
    public sealed class IndustrialExplosionReliefReportBuilder
    {
        public IReadOnlyList<string> BuildLines(IndustrialExplosionReliefResult result)
        {
            List<string> lines = new List<string>();
            if (result == null)
            {
                return lines;
            }

            // The "0.###" pattern with invariant culture gives at most three decimals, drops
            // trailing zeros and always uses a dot, so 165.0 prints as 165 and 0.055 as 0.055.
            string length = result.Length.ToString("0.###", CultureInfo.InvariantCulture);
            string width = result.Width.ToString("0.###", CultureInfo.InvariantCulture);
            string height = result.Height.ToString("0.###", CultureInfo.InvariantCulture);
            string planArea = result.PlanArea.ToString("0.###", CultureInfo.InvariantCulture);
            string volume = result.Volume.ToString("0.###", CultureInfo.InvariantCulture);
            string cValue = result.CValue.ToString("0.###", CultureInfo.InvariantCulture);
            string aspectRatio = result.AspectRatio.ToString("0.###", CultureInfo.InvariantCulture);
            string sectionPerimeter = result.SectionPerimeterEquivalent.ToString("0.###", CultureInfo.InvariantCulture);
            string reliefArea = result.ReliefArea.ToString("0.###", CultureInfo.InvariantCulture);

            lines.Add("依据公式: A = C x V");
            lines.Add("式中: A 为泄压面积(m2), V 为厂房容积(m3), C 为泄压比(m2/m3)");
            lines.Add("危险物类别: " + result.HazardCategory);
            lines.Add("已知尺寸: L = " + length + "m, W = " + width + "m, H = " + height + "m");
            lines.Add("建筑面积: S = L x W = " + length + " x " + width + " = " + planArea + "m2");
            lines.Add("厂房容积: V = L x W x H = " + length + " x " + width + " x " + height + " = " + volume + "m3");
            lines.Add("泄压比: C = " + cValue + "m2/m3");
            // The bracketed section perimeter is shown already evaluated; with L=30, W=10, H=5
            // this reads 30 x 30 / (4 x 10 x 5) = 4.5.
            lines.Add("长径比: L x [2 x (W + H)] / (4 x W x H) = " + length + " x " + sectionPerimeter + " / (4 x " + width + " x " + height + ") = " + aspectRatio);
            lines.Add("代入计算: A = " + cValue + " x " + volume);
            lines.Add("计算结果: A = " + reliefArea + "m2");

            // The segment count is only printed when the result flags segmentation, which the
            // calculator sets for ratios above 3.
            if (result.RequiresSegmentation)
            {
                lines.Add("规范提示: 长径比大于 3，建议划分为 " + result.SuggestedSegmentCount.ToString(CultureInfo.InvariantCulture) + " 个长径比不大于 3 的计算段分别核算。");
            }
            else
            {
                lines.Add("规范提示: 长径比不大于 3，可按单段厂房直接核算泄压面积。");
            }

            lines.Add("结论: 该厂房泄压面积不应小于 " + reliefArea + "m2。");
            return lines;
        }
    }
}
