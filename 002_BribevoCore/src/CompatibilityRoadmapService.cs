/*
 * Produces a fixed multi-line progress text about multi-host compatibility. Only the current
 * host's platform and version come from the argument. Every other line is constant and matches the
 * wording in the host-support report.
 */
using System.Text;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core
{
    public sealed class CompatibilityRoadmapService
    {
        /// <summary>
        /// environment must be non-null, because it is dereferenced at once when the first host
        /// line is written. A null HostVersion appends as empty text, since string concatenation
        /// treats null as empty.
        /// </summary>
        public string BuildRoadmap(ICadHostEnvironment environment)
        {
            var sb = new StringBuilder();
            sb.AppendLine("奕辰建筑多 CAD 兼容改造状态");
            sb.AppendLine("--------------------------------");
            sb.AppendLine("当前宿主: " + environment.Platform.ToString());
            sb.AppendLine("宿主版本: " + environment.HostVersion);
            sb.AppendLine("当前阶段: AutoCAD / ZWCAD / 浩辰CAD 已能生成 ZIP 发布包，支持脚本安装、回滚、GUI 入口和可选启动加载；智慧图签、智慧图层、智慧图例仍需三宿主系统回归。");
            sb.AppendLine("已完成:");
            sb.AppendLine("1. Core 模块抽离：工业泄爆、注册激活、智慧图例、智慧图层、智慧打印。");
            sb.AppendLine("2. AutoCAD / ZWCAD 智慧打印：当前图框识别、图签提取库回填、PlotEngine 执行。");
            sb.AppendLine("3. 智慧图签 / 智慧图层 / 智慧图例：入口和主要链路已接通，编译通过。");
            sb.AppendLine("4. 浩辰CAD：已接入真实 .NET 宿主引用、工具箱命令映射与主模块入口链路。");
            sb.AppendLine("5. 发布脚本可生成三宿主 ZIP 包、依赖审计清单、加载说明、安装/回滚脚本、自动加载注册脚本、启动 LISP 和 GUI 脚本。");
            sb.AppendLine("待回归确认:");
            sb.AppendLine("1. AutoCAD / ZWCAD / 浩辰CAD 分别实测智慧图签、智慧图层、智慧图例。");
            sb.AppendLine("2. 重点检查工具箱按钮、弹窗交互、命令执行、图层写入、图纸实体生成。");
            sb.AppendLine("3. 代码链路通过不等于三宿主体验完全一致，回归通过前不标记为体验拉平。");
            sb.AppendLine("待发布产品化:");
            sb.AppendLine("1. MSI/EXE 点击式安装器。");
            sb.AppendLine("2. 正式签名发布通道。");
            sb.AppendLine("3. ZWCAD / 浩辰CAD 启动加载策略按客户现场版本验证。");
            sb.AppendLine("目标宿主: AutoCAD 2018+ / ZWCAD 2020+ / 浩辰CAD 2020+。");
            return sb.ToString();
        }
    }
}
