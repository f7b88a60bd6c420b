/*
 * Builds the toolbox menu layout as a list of sections, each with a primary command and optional
 * sub-actions. GetCurrentLayout starts from the generic BRIBEVO_ layout and passes it through a
 * section filter. It then adds the tools and single-building sections for some hosts, and finally
 * maps every command name to the host platform. GetAllCommands flattens that result into one
 * command list. Each call builds new layout objects from constants, so nothing is cached or shared
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Toolbox
{
    public static class ToolboxLayoutCatalog
    {
        /// <summary>
        /// Copied into every layout this class builds, including the host-mapped ones.
        /// </summary>
        public const string LayoutVersion = "20260730-personal-center-login-entry";

        /// <summary>
        /// With no host, commands keep their own BRIBEVO_ names and both optional sections are
        /// included.
        /// </summary>
        public static ToolboxLayoutDefinition GetCurrentLayout()
        {
            return GetCurrentLayout(HostCadPlatform.None);
        }

        /// <summary>
        /// Order matters: hidden sections are filtered before the optional ones are added, so the
        /// filter can never remove those sections. The host mapping runs last so the insert helpers
        /// still find sections by their BRIBEVO_ command names.
        /// </summary>
        public static ToolboxLayoutDefinition GetCurrentLayout(HostCadPlatform platform)
        {
            var layout = RemoveCommercialHiddenSections(BuildGenericLayout());
            // Only Gstarcad, Haochen and None get the two extra sections; any other platform value
            // keeps the 14 generic sections. Example for None: BRIBEVO_TOOLS lands at index 12 and
            // BRIBEVO_SINGLEBUILDING at 13, pushing BRIBEVO_INDUSTRY to 14 and BRIBEVO_DIALOG to
            // 15, which gives 16 sections.
            if (platform == HostCadPlatform.Gstarcad ||
                platform == HostCadPlatform.Haochen ||
                platform == HostCadPlatform.None)
            {
                layout = AddSmartToolsSection(layout);
            }

            // Uses the same platform test as above, so the two sections are always added together.
            if (platform == HostCadPlatform.Gstarcad ||
                platform == HostCadPlatform.Haochen ||
                platform == HostCadPlatform.None)
            {
                layout = AddSingleBuildingSection(layout);
            }

            // Returning here before the mapping pass is what keeps the raw command names for None.
            if (platform == HostCadPlatform.None)
            {
                return layout;
            }

            // Rebuilds every section and action with the command name returned by
            // ToolboxHostCommandMapper.Resolve. Titles, texts, colours and placement are copied
            // unchanged.
            return new ToolboxLayoutDefinition(
                layout.Title,
                layout.LayoutVersion,
                layout.Sections.Select(section => new ToolboxSectionDefinition(
                    section.Title,
                    ToolboxHostCommandMapper.Resolve(platform, section.PrimaryCommand),
                    section.AccentColorHex,
                    section.Placement,
                    section.SubActions.Select(action => new ToolboxActionDefinition(
                        action.Text,
                        ToolboxHostCommandMapper.Resolve(platform, action.CommandName))).ToList())).ToList());
        }

        public static IReadOnlyList<ToolboxActionDefinition> GetAllCommands()
        {
            return GetAllCommands(HostCadPlatform.None);
        }

        /// <summary>
        /// Each section contributes its primary command first, labelled with the section title,
        /// then its sub-actions. BRIBEVO_ENSURE_LAYERS appears under two sections, so the list can
        /// hold duplicate command names.
        /// </summary>
        public static IReadOnlyList<ToolboxActionDefinition> GetAllCommands(HostCadPlatform platform)
        {
            // For None this yields 74 entries, 16 primary commands plus 58 sub-actions. For a
            // platform that gets no extra sections it yields 67, that is 14 plus 53.
            return GetCurrentLayout(platform).Sections
                .SelectMany(section =>
                {
                    var items = new List<ToolboxActionDefinition>
                    {
                        new ToolboxActionDefinition(section.Title, section.PrimaryCommand)
                    };
                    items.AddRange(section.SubActions);
                    return items;
                })
                .ToList();
        }

        /// <summary>
        /// Builds the 14 sections in menu order; only the first is Pinned and the rest are Scroll.
        /// A fresh list and fresh definitions are created on every call.
        /// </summary>
        private static ToolboxLayoutDefinition BuildGenericLayout()
        {
            const string title = "示例设计";

            const string layoutVersion = LayoutVersion;

            var sections = new List<ToolboxSectionDefinition>
            {
                CreateSection("智慧云线", "BRIBEVO_CLOUD", "#C44D4D", ToolboxPlacement.Pinned),
                CreateSection("智慧效果图", "BRIBEVO_RENDER", "#6A63C7", ToolboxPlacement.Scroll),
                CreateSection("AI问答", "BRIBEVO_AICHAT", "#4A7F7A", ToolboxPlacement.Scroll),
                CreateSection("智慧图层", "BRIBEVO_LAYER", "#54658B", ToolboxPlacement.Scroll,
                    Action("原生图层管理器", "BRIBEVO_LAYER_NATIVE"),
                    Action("总图标准图层", "BRIBEVO_ENSURE_LAYERS"),
                    Action("单体标准图层", "BRIBEVO_LAYER_BUILDING"),
                    Action("图层绘图", "BRIBEVO_LAYER_DRAW"),
                    Action("关闭图层", "BRIBEVO_LAYER_OFF"),
                    Action("关闭其他", "BRIBEVO_LAYER_ISOLATE"),
                    Action("图层全开", "BRIBEVO_LAYER_ONALL"),
                    Action("一键锁定", "BRIBEVO_LAYER_LOCK"),
                    Action("图层解锁", "BRIBEVO_LAYER_UNLOCK"),
                    Action("一键解锁", "BRIBEVO_LAYER_UNLOCKALL"),
                    Action("图层输出", "BRIBEVO_LAYER_OUTPUT"),
                    Action("一键清理", "BRIBEVO_LAYER_CLEAN")),
                CreateSection("插入图幅", "BRIBEVO_INSERTFRAME", "#316EB9", ToolboxPlacement.Scroll),
                CreateSection("智慧图签", "BRIBEVO_TITLEBLOCK", "#497A4D", ToolboxPlacement.Scroll,
                    Action("图签识别", "BRIBEVO_TITLEBLOCK_RECOGNIZE"),
                    Action("智能提取", "BRIBEVO_TITLEBLOCK_EXTRACT"),
                    Action("智能填充", "BRIBEVO_TITLEBLOCK_FILL"),
                    Action("一键目录", "BRIBEVO_TITLEBLOCK_CATALOG")),
                CreateSection("智慧打印", "BRIBEVO_SMARTPRINT", "#9D5A2D", ToolboxPlacement.Scroll,
                    Action("打印面板", "BRIBEVO_COMPAT_SMARTPRINT_SAMPLE"),
                    Action("打印设置", "BRIBEVO_SMARTPRINT_SETTINGS"),
                    Action("保存设置", "BRIBEVO_SMARTPRINT_SAVE"),
                    Action("打开目录", "BRIBEVO_SMARTPRINT_OPENFOLDER"),
                    Action("导出计划", "BRIBEVO_SMARTPRINT_EXPORT"),
                    Action("打印方案", "BRIBEVO_SMARTPRINT_PLAN"),
                    Action("单张输出", "BRIBEVO_SMARTPRINT_SINGLE"),
                    Action("批量输出", "BRIBEVO_SMARTPRINT_BATCH"),
                    Action("命名方式", "BRIBEVO_SMARTPRINT_NAMING")),
                CreateSection("智慧总图", "BRIBEVO_REVIEW", "#8153A6", ToolboxPlacement.Scroll,
                    Action("一键生成图层", "BRIBEVO_ENSURE_LAYERS"),
                    Action("数据预识别", "BRIBEVO_DATA_PRE_RECOGNIZE"),
                    Action("图层预检", "BRIBEVO_LAYER_CHECK"),
                    Action("经济指标", "BRIBEVO_INDEX"),
                    Action("建筑物标记", "BRIBEVO_ZT_BUILD_MARK"),
                    Action("一键汇总", "BRIBEVO_ZT_BUILD_SUMMARY"),
                    Action("防火间距", "BRIBEVO_FIRE"),
                    Action("参数设置", "BRIBEVO_SETTING")),
                CreateSection("智慧规范", "BRIBEVO_STANDARD", "#267B89", ToolboxPlacement.Scroll,
                    Action("通用规范", "BRIBEVO_STANDARD_COMMON"),
                    Action("精细化工", "BRIBEVO_STANDARD_FINE_CHEM"),
                    Action("工业贸易", "BRIBEVO_STANDARD_INDUSTRY_TRADE"),
                    Action("石油化工", "BRIBEVO_STANDARD_PETROCHEM"),
                    Action("医药规范", "BRIBEVO_STANDARD_PHARMA"),
                    Action("煤化工", "BRIBEVO_STANDARD_COAL_CHEM"),
                    Action("规则库初始化", "BRIBEVO_RULELIB_INIT"),
                    Action("规则库状态", "BRIBEVO_RULELIB_STATUS"),
                    Action("项目规范状态", "BRIBEVO_PROJECT_STANDARD_STATUS")),
                CreateSection("智慧安全", "BRIBEVO_SECURITY", "#8B3F4F", ToolboxPlacement.Scroll,
                    Action("图纸加密", "BRIBEVO_SECURITY_DRAWING_ENCRYPT"),
                    Action("商用加密", "BRIBEVO_SECURITY_COMMERCIAL"),
                    Action("图纸保护", "BRIBEVO_SECURITY_PROTECT")),
                CreateSection("智慧门窗", "BRIBEVO_MCCZ", "#4C6E9A", ToolboxPlacement.Scroll),
                CreateSection("智慧楼梯", "BRIBEVO_STAIR", "#606F3E", ToolboxPlacement.Scroll),
                CreateSection("智慧工业", "BRIBEVO_INDUSTRY", "#984C2F", ToolboxPlacement.Scroll,
                    Action("工业泄爆", "BRIBEVO_INDUSTRY_RELIEF"),
                    Action("智慧图例", "BRIBEVO_INDUSTRY_LEGEND"),
                    Action("爆炸危险区域", "BRIBEVO_INDUSTRY_EXPLOSION_ZONE"),
                    Action("设备位号", "BRIBEVO_INDUSTRY_EQUIPMENT_TAG"),
                    Action("管道编号", "BRIBEVO_INDUSTRY_PIPE_TAG"),
                    Action("管口方位", "BRIBEVO_INDUSTRY_NOZZLE")),
                CreateSection("个人中心", "BRIBEVO_DIALOG", "#616161", ToolboxPlacement.Scroll,
                    Action("登录入口", "BRIBEVO_LOGIN"),
                    Action("注册激活", "BRIBEVO_LICENSE")),
            };

            return new ToolboxLayoutDefinition(title, layoutVersion, sections);
        }

        /// <summary>
        /// Idempotent: if a section with BRIBEVO_TOOLS already exists, the same layout instance is
        /// returned unchanged.
        /// </summary>
        private static ToolboxLayoutDefinition AddSmartToolsSection(ToolboxLayoutDefinition layout)
        {
            if (layout.Sections.Any(section => section.PrimaryCommand == "BRIBEVO_TOOLS"))
            {
                return layout;
            }

            var sections = layout.Sections.ToList();
            // The new section goes just before BRIBEVO_INDUSTRY, or at the end when no such
            // section exists.
            var industryIndex = sections.FindIndex(section => section.PrimaryCommand == "BRIBEVO_INDUSTRY");
            if (industryIndex < 0)
            {
                industryIndex = sections.Count;
            }

            // Insert shifts the industry section and everything after it one place to the right.
            sections.Insert(industryIndex, CreateSection(
                "智慧工具",
                "BRIBEVO_TOOLS",
                "#2F7A74",
                ToolboxPlacement.Scroll,
                Action("图纸图签", "BRIBEVO_TOOLS_TITLEBLOCK"),
                Action("智慧拆图", "BRIBEVO_TOOLS_SPLIT"),
                Action("智慧印章", "BRIBEVO_TOOLS_STAMP"),
                Action("智慧签字", "BRIBEVO_TOOLS_SIGNATURE"),
                Action("智慧文字", "BRIBEVO_TOOLS_TEXT")));
            // The other section objects are shared with the input layout, not copied.
            return new ToolboxLayoutDefinition(layout.Title, layout.LayoutVersion, sections);
        }

        private static ToolboxLayoutDefinition RemoveCommercialHiddenSections(ToolboxLayoutDefinition layout)
        {
            var hiddenCommands = new HashSet<string>();
            // Returns a new layout with the same title, version and section objects, keeping each
            // section whose primary command is not in hiddenCommands.
            return new ToolboxLayoutDefinition(
                layout.Title,
                layout.LayoutVersion,
                layout.Sections.Where(section => !hiddenCommands.Contains(section.PrimaryCommand)).ToList());
        }

        /// <summary>
        /// Uses the same before-BRIBEVO_INDUSTRY rule as AddSmartToolsSection. Because that method
        /// runs first, this section lands between the tools section and the industry section. A
        /// layout that already holds BRIBEVO_SINGLEBUILDING is returned as is.
        /// </summary>
        private static ToolboxLayoutDefinition AddSingleBuildingSection(ToolboxLayoutDefinition layout)
        {
            if (layout.Sections.Any(section => section.PrimaryCommand == "BRIBEVO_SINGLEBUILDING"))
            {
                return layout;
            }

            var sections = layout.Sections.ToList();
            var insertIndex = sections.FindIndex(section => section.PrimaryCommand == "BRIBEVO_INDUSTRY");
            if (insertIndex < 0)
            {
                insertIndex = sections.Count;
            }
            sections.Insert(insertIndex, CreateSection("智慧单体", "BRIBEVO_SINGLEBUILDING", "#3A8D7A", ToolboxPlacement.Scroll));
            return new ToolboxLayoutDefinition(layout.Title, layout.LayoutVersion, sections);
        }

        /// <summary>
        /// The params array serves directly as the read-only sub-action list. With no sub-actions
        /// it is an empty array, never null.
        /// </summary>
        private static ToolboxSectionDefinition CreateSection(string title, string primaryCommand, string accentColorHex, ToolboxPlacement placement, params ToolboxActionDefinition[] subActions)
        {
            return new ToolboxSectionDefinition(title, primaryCommand, accentColorHex, placement, subActions);
        }

        /// <summary>
        /// Pairs the text shown on a menu entry with the command name it runs.
        /// </summary>
        private static ToolboxActionDefinition Action(string text, string commandName)
        {
            return new ToolboxActionDefinition(text, commandName);
        }
    }
}
