/*
 * Draws a paper frame outline into the host drawing at a user-picked point: the named template is
 * found by case-insensitive name, its millimetre sides are multiplied by the scale denominator and
 * swapped for portrait, and a closed rectangle plus a name-and-scale text marker go onto a
 * dedicated layer. Prompting, drawing, layer and message calls all go through the host environment
 * given at construction. Helpers list the templates and orientations and build a plain text
 * runtime summary.
 */
using System;
using System.Linq;
using System.Text;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;

namespace Bribevo.Core.InsertFrame
{
    /// <summary>
    /// 插入图幅绘制服务：按内置模板尺寸插入图框外框，仅保留图幅顶部空心文本标记。
    /// </summary>
    public sealed class InsertFrameDrawingService
    {
        public const string OrientationLandscape = "横向";
        public const string OrientationPortrait = "竖向";

        private const string FrameLayerName = "BRIBEVO-INSERT-FRAME";
        private const short FrameLayerColor = 1;
        /// <summary>
        /// Marker sizes are in drawing units at 1:100 and are multiplied by scale/100, so at 1:50
        /// the text height becomes 500.
        /// </summary>
        private const double MarkerTextHeightAtScale100 = 1000d;
        private const double MarkerOffsetXAtScale100 = 250d;
        private const double MarkerGapAboveFrameAtScale100 = 260d;
        private const double MarkerPortraitRightGapAtScale100 = 260d;

        /// <summary>
        /// Required host environment for prompts, drawing, layers and messages; null throws.
        /// </summary>
        private readonly ICadHostEnvironment _environment;

        public InsertFrameDrawingService(ICadHostEnvironment environment)
        {
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        }

        public System.Collections.Generic.IReadOnlyList<DrawingFrameDefinition> GetFrames()
        {
            return DrawingFrameDefinition.All;
        }

        /// <summary>
        /// A new two-element array is returned on each call; the portrait string is the one
        /// InsertFrame compares against.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> GetOrientations()
        {
            return new[]
            {
                OrientationLandscape,
                OrientationPortrait
            };
        }

        /// <summary>
        /// Unknown or blank names give an empty string rather than throwing; the label lists the
        /// long side first whatever the orientation.
        /// </summary>
        public string GetFrameDisplayLabel(string frameName)
        {
            DrawingFrameDefinition frame = ResolveFrame(frameName);
            return frame == null
                ? string.Empty
                : $"{frame.Name} ({frame.LongSideMm}x{frame.ShortSideMm}mm)";
        }

        /// <summary>
        /// 根据输入的图幅名称、比例和图纸朝向，在指定插入点绘制一个图幅外框。
        /// 该方法只绘制框线和顶部空心文本标记，不绘制标题栏。
        /// </summary>
        public bool InsertFrame(string frameName, double scaleDenominator, string orientation)
        {
            DrawingFrameDefinition frame = ResolveFrame(frameName);
            if (frame == null)
            {
                _environment.MessageService.WriteMessage("未找到对应图幅: " + (frameName ?? string.Empty));
                return false;
            }

            // A zero or negative denominator falls back to 1:100 instead of giving a zero-size or
            // flipped frame.
            double normalizedScale = scaleDenominator <= 0d ? 100d : scaleDenominator;
            CadPoint insertPoint = _environment.DraftingService.PromptForPoint("请选择图幅插入点:");
            // A null point means the prompt was cancelled, and nothing is drawn and no layer is
            // created.
            if (insertPoint == null)
            {
                _environment.MessageService.WriteMessage("插入图幅已取消。");
                return false;
            }

            // Ensured before drawing so both the outline and the marker have their layer.
            _environment.LayerService.EnsureLayer(new CadLayerDefinition(FrameLayerName, FrameLayerColor));

            // Only the portrait string, ignoring case, selects portrait; null or any other value
            // draws landscape. Sizes are paper millimetres times the denominator, e.g. 420x297 at
            // 1:100 gives 42000 by 29700.
            bool portrait = string.Equals(orientation, OrientationPortrait, StringComparison.OrdinalIgnoreCase);
            double width = (portrait ? frame.ShortSideMm : frame.LongSideMm) * normalizedScale;
            double height = (portrait ? frame.LongSideMm : frame.ShortSideMm) * normalizedScale;
            // The pick point is the top-left corner: the rectangle extends right by width and down
            // by height.
            double x = insertPoint.X;
            double y = insertPoint.Y;

            // 图框只绘制一个闭合外轮廓，不再额外追加内框或标题栏。
            _environment.DraftingService.DrawPolyline(new[]
            {
                new CadPoint(x, y),
                new CadPoint(x + width, y),
                new CadPoint(x + width, y - height),
                new CadPoint(x, y - height)
            }, true, FrameLayerName, FrameLayerColor);

            DrawTopLeftMarker(frame, x, y, width, normalizedScale, portrait);

            string normalizedOrientation = portrait ? OrientationPortrait : OrientationLandscape;
            string label = frame.Name + " 1:" + normalizedScale.ToString("0") + " " + normalizedOrientation;
            _environment.MessageService.WriteMessage("已插入图幅: " + label + " (" + frame.LongSideMm + "x" + frame.ShortSideMm + "mm)");
            return true;
        }

        public string BuildRuntimeSummary()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("InsertFrame runtime");
            builder.AppendLine("Current drawing: " + SafeValue(_environment.CurrentDrawingName, "(unnamed)"));
            builder.AppendLine("Current path: " + SafeValue(_environment.CurrentDrawingPath, "(empty)"));
            builder.AppendLine("Frame layer: BRIBEVO-INSERT-FRAME (ACI " + FrameLayerColor + ")");
            builder.AppendLine("Supported frame count: " + DrawingFrameDefinition.All.Count);
            builder.AppendLine("Supported orientations: " + string.Join(", ", GetOrientations()));
            builder.AppendLine("Default sample frames: " + string.Join(", ", System.Linq.Enumerable.Take(DrawingFrameDefinition.All, 5).Select(item => item.Name)));
            builder.AppendLine("Frame style: single outer polyline");
            builder.AppendLine("Marker style: top-left text only");
            builder.AppendLine("Marker text height @1:100 = " + MarkerTextHeightAtScale100.ToString("0.##"));
            return builder.ToString();
        }

        private void DrawTopLeftMarker(
            DrawingFrameDefinition frame,
            double x,
            double y,
            double width,
            double scaleDenominator,
            bool isPortrait)
        {
            // At 1:100 the factor is 1, so the text is 1000 high and starts 250 in from the left
            // edge.
            double scaleFactor = scaleDenominator / 100d;
            double markerTextHeight = MarkerTextHeightAtScale100 * scaleFactor;
            double offsetX = MarkerOffsetXAtScale100 * scaleFactor;
            string text = frame.Name + " 1:" + scaleDenominator.ToString("0");
            // The estimated width turns the start offset into a center point, since the text is
            // drawn middle-aligned.
            double estimatedTextWidth = EstimateMarkerTextWidth(text, markerTextHeight);
            CadPoint textPosition;
            double rotation;

            // Portrait text is rotated by minus a quarter turn and placed beyond the right edge,
            // running downward from offsetX below the top; its center sits gap plus half the
            // height to the right of the edge.
            if (isPortrait)
            {
                rotation = -Math.PI / 2d;
                textPosition = new CadPoint(
                    x + width + MarkerPortraitRightGapAtScale100 * scaleFactor + markerTextHeight * 0.5d,
                    y - offsetX - estimatedTextWidth * 0.5d);
            }
            else
            {
                // Landscape text is horizontal and centered gap plus half the height above the top
                // edge, so its lower edge clears the frame by the gap; at 1:100 the center is 760
                // above.
                rotation = 0d;
                textPosition = new CadPoint(
                    x + offsetX + estimatedTextWidth * 0.5d,
                    y + MarkerGapAboveFrameAtScale100 * scaleFactor + markerTextHeight * 0.5d);
            }

            _environment.DraftingService.DrawText(
                text,
                textPosition,
                markerTextHeight,
                FrameLayerName,
                FrameLayerColor,
                CadTextAlignment.Middle,
                rotation);
        }

        /// <summary>
        /// Sums per-character factors of 0.35 for whitespace, 0.6 for ASCII and 1 for other
        /// characters, times the text height, never less than twice the height. For "A3 1:100" at
        /// height 1000, seven ASCII characters and one space give 4.55 × 1000 = 4550.
        /// </summary>
        private static double EstimateMarkerTextWidth(string text, double textHeight)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return textHeight * 2d;
            }

            double width = 0d;
            foreach (char ch in text)
            {
                if (char.IsWhiteSpace(ch))
                {
                    width += 0.35d;
                }
                else if (ch <= 127)
                {
                    width += 0.6d;
                }
                else
                {
                    width += 1d;
                }
            }

            return Math.Max(textHeight * 2d, width * textHeight);
        }

        private static string SafeValue(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// Blank names return null; otherwise the first template whose name matches exactly,
        /// ignoring case, is returned, and the input is not trimmed.
        /// </summary>
        private static DrawingFrameDefinition ResolveFrame(string frameName)
        {
            if (string.IsNullOrWhiteSpace(frameName))
            {
                return null;
            }

            foreach (DrawingFrameDefinition item in DrawingFrameDefinition.All)
            {
                if (string.Equals(item.Name, frameName, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }

            return null;
        }
    }
}
