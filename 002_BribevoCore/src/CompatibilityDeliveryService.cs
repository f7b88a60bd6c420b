/*
 * Builds a fixed host-support status matrix and turns it into a plain-text report that can be
 * saved to the desktop. BuildDefaultMatrix holds all the data as literals: one item per
 * HostCadPlatform value it uses. BuildTextReport and ExportToDesktop each rebuild that matrix on
 * every call, so nothing is cached or shared between calls. The flow is matrix, then formatted
 * text, then a UTF-8 file whose full path is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core
{
    public sealed class CompatibilityHostSupportReportService
    {
        /// <summary>
        /// Returns a new three-item list on every call, so a caller that changes the returned items
        /// does not affect later reports. The list order (AutoCadLike, ZwCad, GstarCad) is the
        /// order the report prints.
        /// </summary>
        public IReadOnlyList<CompatibilityHostSupportItem> BuildDefaultMatrix()
        {
            return new List<CompatibilityHostSupportItem>
            {
                new CompatibilityHostSupportItem
                {
                    Platform = HostCadPlatform.AutoCadLike,
                    HostDisplayName = "AutoCAD 2018+",
                    IntegrationState = "已接入真实宿主链路，代码级回归与编译已通过，待现场点测确认体验一致性。",
                    SmartPrintState = "已接入图框识别、提取库回填、打印计划与执行。",
                    LayerState = "智慧图层主入口、工具箱映射、命令执行链路已统一，待宿主现场点测图层写入与命令交互。",
                    TitleBlockState = "智慧图签主入口、识别、提取、填充、目录链路已统一，待宿主现场点测弹窗与实体生成。",
                    SmartLegendState = "智慧图例主入口、图中拾取入库、插入链路已接通，待宿主现场点测图层写入与图例实体生成。",
                    ToolboxState = "工具箱结构已接入，主入口和子入口可映射到真实命令。",
                    DeliveryState = "可生成 ZIP 发布包，含依赖审计、加载说明、安装/回滚脚本、GUI 入口和可选 AutoCAD ApplicationPlugins 自动加载注册；非 MSI/EXE 安装器。",
                    BlockingIssue = "仍需 AutoCAD 现场点击回归；MSI/EXE 安装器与签名发布尚未产品化。"
                },
                new CompatibilityHostSupportItem
                {
                    Platform = HostCadPlatform.ZwCad,
                    HostDisplayName = "ZWCAD 2020+",
                    IntegrationState = "已接入真实宿主链路，代码级回归与编译已通过，待现场点测确认体验一致性。",
                    SmartPrintState = "已接入图框识别、提取库回填、打印计划与执行。",
                    LayerState = "智慧图层主入口、工具箱映射、命令执行链路已统一，待宿主现场点测图层写入与命令交互。",
                    TitleBlockState = "智慧图签主入口、识别、提取、填充、目录链路已统一，待宿主现场点测弹窗与实体生成。",
                    SmartLegendState = "智慧图例主入口、图中拾取入库、插入链路已接通，待宿主现场点测图层写入与图例实体生成。",
                    ToolboxState = "工具箱结构已接入，主入口和子入口可映射到真实命令。",
                    DeliveryState = "可生成 ZIP 发布包，含依赖审计、加载说明、安装/回滚脚本、GUI 入口和启动 LISP loader；非 MSI/EXE 安装器。",
                    BlockingIssue = "仍需 ZWCAD 现场点击回归；启动加载策略、MSI/EXE 安装器与签名发布尚未产品化/现场验证。"
                },
                new CompatibilityHostSupportItem
                {
                    Platform = HostCadPlatform.GstarCad,
                    HostDisplayName = "浩辰CAD 2020+",
                    IntegrationState = "已接入真实宿主链路，代码级回归与编译已通过，待现场点测确认体验一致性。",
                    SmartPrintState = "已接入图框识别、提取库回填、打印计划与执行。",
                    LayerState = "智慧图层主入口、工具箱映射、命令执行链路已统一，待宿主现场点测图层写入与命令交互。",
                    TitleBlockState = "智慧图签主入口、识别、提取、填充、目录链路已统一，待宿主现场点测弹窗与实体生成。",
                    SmartLegendState = "智慧图例主入口、图中拾取入库、插入链路已接通，待宿主现场点测图层写入与图例实体生成。",
                    ToolboxState = "工具箱结构已接入，主入口和子入口可映射到真实命令。",
                    DeliveryState = "可生成 ZIP 发布包，含依赖审计、加载说明、安装/回滚脚本、GUI 入口和启动 LISP loader；非 MSI/EXE 安装器。",
                    BlockingIssue = "仍需浩辰CAD 现场点击回归；启动加载策略、MSI/EXE 安装器与签名发布尚未产品化/现场验证。"
                }
            };
        }

        /// <summary>
        /// Gets fresh items from BuildDefaultMatrix and writes one block per item, with a separator
        /// line after each. The header time uses the local clock, so two calls a second apart give
        /// different text.
        /// </summary>
        public string BuildTextReport()
        {
            var matrix = BuildDefaultMatrix();
            var sb = new StringBuilder();
            sb.AppendLine("奕辰建筑兼容宿主支持矩阵");
            sb.AppendLine("生成时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("----------------------------------------");
            foreach (var item in matrix)
            {
                sb.AppendLine("宿主: " + item.HostDisplayName);
                sb.AppendLine("集成状态: " + item.IntegrationState);
                sb.AppendLine("智慧打印: " + item.SmartPrintState);
                sb.AppendLine("智慧图层: " + item.LayerState);
                sb.AppendLine("智慧图签: " + item.TitleBlockState);
                sb.AppendLine("智慧图例: " + item.SmartLegendState);
                sb.AppendLine("工具箱入口: " + item.ToolboxState);
                sb.AppendLine("发布交付: " + item.DeliveryState);
                // These two lines are constant text, printed the same under every host rather than
                // read from the item.
                sb.AppendLine("回归重点: 工具箱按钮、弹窗交互、命令执行、图层写入、图纸实体生成。");
                sb.AppendLine("发布产品化缺口: MSI/EXE 安装器、签名发布通道、ZWCAD/浩辰CAD 启动加载策略现场验证。");
                // A null, empty or whitespace-only BlockingIssue prints a fixed placeholder, so
                // the line never ends blank.
                sb.AppendLine("当前阻塞: " + (string.IsNullOrWhiteSpace(item.BlockingIssue) ? "无" : item.BlockingIssue));
                sb.AppendLine("----------------------------------------");
            }
            return sb.ToString();
        }

        /// <summary>
        /// A null or whitespace name falls back to the built-in file name, and any other name is
        /// used as given. Path.Combine returns a rooted fileName unchanged, so an absolute path is
        /// written there instead of to the desktop. The returned string is the path that was
        /// actually written.
        /// </summary>
        public string ExportToDesktop(string fileName = null)
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var safeFileName = string.IsNullOrWhiteSpace(fileName)
                ? "prinevo_兼容宿主支持矩阵.txt"
                : fileName;
            var fullPath = Path.Combine(desktop, safeFileName);
            // File.WriteAllText replaces any existing file of that name, and Encoding.UTF8 makes
            // it write a byte-order mark before the text.
            File.WriteAllText(fullPath, BuildTextReport(), Encoding.UTF8);
            return fullPath;
        }
    }

    /// <summary>
    /// A mutable data holder with one free-text field per feature area. BuildTextReport prints each
    /// field verbatim, except BlockingIssue, which may be left blank.
    /// </summary>
    public sealed class CompatibilityHostSupportItem
    {
        public HostCadPlatform Platform { get; set; }

        public string HostDisplayName { get; set; }

        public string IntegrationState { get; set; }

        public string SmartPrintState { get; set; }

        public string LayerState { get; set; }

        public string TitleBlockState { get; set; }

        public string SmartLegendState { get; set; }

        public string ToolboxState { get; set; }

        public string DeliveryState { get; set; }

        public string BlockingIssue { get; set; }
    }
}
