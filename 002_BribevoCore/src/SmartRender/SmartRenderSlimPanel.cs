/*
 * Groups string constants for panel options: canvas presets, background modes, recognition engine
 * modes and export range modes. Values are plain strings, so any stored or selected option matches
 * a constant only when the text is exactly equal.
 */
using System.Drawing;
using System.Management;
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace Bribevo.Core.SmartRender
{
    public static class CanvasPresets
    {
        public const string A0 = "A0";
        public const string A1 = "A1";
        public const string A2 = "A2";
        public const string A3 = "A3";
        public const string A4 = "A4";
        /// <summary>
        /// Custom is the only canvas preset whose value is not Latin text.
        /// </summary>
        public const string Custom = "自定义";
        /// <summary>
        /// The pixel presets hold bare numbers as strings, so code that needs an integer has to
        /// parse them.
        /// </summary>
        public const string Px4000 = "4000";
        public const string Px6000 = "6000";
        public const string Px8000 = "8000";
        public const string Px10000 = "10000";
    }

    public static class BackgroundModes
    {
        public const string White = "纯白色";
        public const string Transparent = "透明背景";
    }

    public static class RecognitionEngineModes
    {
        public const string Centerline = "道路中心线模式";
        public const string Bpoly = "全域 BPOLY 自动构面模式";
    }

    public static class ExportRangeModes
    {
        public const string Global = "整体图纸全局范围";
        public const string Rectangle = "鼠标手动框选矩形范围";
        public const string Polyline = "拾取闭合多段线（红线边界）";
    }
}
