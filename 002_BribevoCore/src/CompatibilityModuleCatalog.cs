/*
 * Lists the plugin's feature modules as a fixed catalog. Each entry is built from three strings: a
 * display name, an upper-case identifier starting with BRIBEVO_, and a short description.
 * GetModules builds a new thirteen-entry list on every call, and the entries appear in the order
 * given here.
 */
using System.Collections.Generic;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core
{
    public static class CompatibilityModuleCatalog
    {
        /// <summary>
        /// Nothing is cached, so changes a caller makes to the returned definitions do not carry
        /// over to the next call.
        /// </summary>
        public static IReadOnlyList<PluginModuleDefinition> GetModules()
        {
            return new List<PluginModuleDefinition>
            {
                new PluginModuleDefinition("智慧云线", "BRIBEVO_CLOUD", "修订云线、索引标记和批注流程。"),
                new PluginModuleDefinition("智慧效果图", "BRIBEVO_RENDER", "本地代理网页方式接第三方生图接口。"),
                new PluginModuleDefinition("AI问答", "BRIBEVO_AICHAT", "非模态 AI 对话面板，支持多供应商 SK、上传图片和剪贴板截图。"),
                new PluginModuleDefinition("智慧图层", "BRIBEVO_LAYER", "图层标准化、显示控制、图层输出和清理。"),
                new PluginModuleDefinition("插入图幅", "BRIBEVO_INSERTFRAME", "插入标准图幅与图框。"),
                new PluginModuleDefinition("智慧图签", "BRIBEVO_TITLEBLOCK", "图签识别、提取、填充与目录。"),
                new PluginModuleDefinition("智慧打印", "BRIBEVO_SMARTPRINT", "批量打印、单张输出、PDF 命名。"),
                new PluginModuleDefinition("智慧总图", "BRIBEVO_REVIEW", "总图识别、间距审查、规则核查。"),
                new PluginModuleDefinition("智慧规范", "BRIBEVO_STANDARD", "规范条文与 rule_lib.db 规则库管理。"),
                new PluginModuleDefinition("智慧门窗", "BRIBEVO_MCCZ", "门窗母版、立面、详图与排版。"),
                new PluginModuleDefinition("智慧楼梯", "BRIBEVO_STAIR", "楼梯参数化详图生成。"),
                new PluginModuleDefinition("智慧工业", "BRIBEVO_INDUSTRY", "工业泄爆、智慧图例、危险区域、设备位号、管道编号、管口方位。"),
                new PluginModuleDefinition("注册激活", "BRIBEVO_LICENSE", "离线机器码、激活码与权限校验。")
            };
        }
    }
}
