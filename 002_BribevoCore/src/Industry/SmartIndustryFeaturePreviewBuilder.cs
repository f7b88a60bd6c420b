/*
 * Composes a fixed multi-line status text naming a feature, host and drawing, followed by constant
 * current-state and planned-enhancement sections.
 */
using System.Text;

namespace Bribevo.Core.Industry
{
    public static class SmartIndustryFeaturePreviewBuilder
    {
        public static string Build(string featureName, string hostName, string drawingName)
        {
            // Blank or null arguments fall back to placeholder labels and others are trimmed, so
            // the header lines are never empty.
            string normalizedFeature = string.IsNullOrWhiteSpace(featureName) ? "智慧工业子功能" : featureName.Trim();
            string normalizedHost = string.IsNullOrWhiteSpace(hostName) ? "Unknown" : hostName.Trim();
            string normalizedDrawing = string.IsNullOrWhiteSpace(drawingName) ? "(未命名)" : drawingName.Trim();

            StringBuilder builder = new StringBuilder();
            builder.AppendLine(normalizedFeature);
            builder.AppendLine("宿主: " + normalizedHost);
            builder.AppendLine("当前图纸: " + normalizedDrawing);
            // Blank lines separate the header from the two bullet sections; each AppendLine ends
            // with the platform newline.
            builder.AppendLine();
            builder.AppendLine("当前状态:");
            builder.AppendLine("- 该子功能已接入三宿主命令链路、工具箱按钮和基础 CAD 绘图输出。");
            builder.AppendLine("- 当前提供标准化图层、符号、编号和说明文字，专业计算/校核规则可继续扩展。");
            builder.AppendLine();
            builder.AppendLine("后续可增强:");
            builder.AppendLine("- 专用参数面板");
            builder.AppendLine("- 计算 / 校核规则");
            builder.AppendLine("- 批量标注和报告输出");
            return builder.ToString();
        }
    }
}
