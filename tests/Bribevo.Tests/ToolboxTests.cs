/*
 * Checks that ToolboxLayoutCatalog builds a different section list for each CAD host, and that
 * ToolboxHostCommandMapper rewrites shared command names into host-specific ones. For AutoCAD the
 * layout keeps the plain BRIBEVO_ names and leaves out the tools and single-building sections.
 * GstarCAD-family hosts add those sections and use GCAD names, and ZWCAD uses ZW names. The tests
 * pass several spellings of the same platform to the layout and the mapper.
 */
using System.Linq;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Toolbox;
using Xunit;

namespace Bribevo.Tests
{
    public class ToolboxTests
    {
        [Fact]
        public void AutoCadLayoutKeepsSharedNamesAndLeavesOutGstarSections()
        {
            var layout = ToolboxLayoutCatalog.GetCurrentLayout(HostCadPlatform.AutoCAD);

            Assert.Equal("示例设计", layout.Title);
            var primaries = layout.Sections.Select(section => section.PrimaryCommand).ToList();
            // The cloud section is expected to come first.
            Assert.Equal("BRIBEVO_CLOUD", primaries[0]);
            Assert.DoesNotContain("BRIBEVO_TOOLS", primaries);
            Assert.DoesNotContain("BRIBEVO_SINGLEBUILDING", primaries);
            var layer = layout.Sections.Single(section => section.PrimaryCommand == "BRIBEVO_LAYER");
            // The layer section keeps 12 sub-actions, one of them the one-click lock command.
            Assert.Equal(12, layer.SubActions.Count);
            Assert.Contains(layer.SubActions, action => action.Text == "一键锁定" && action.CommandName == "BRIBEVO_LAYER_LOCK");
        }

        [Fact]
        public void GstarCadLayoutAddsToolsAndSingleBuildingBeforeIndustryWithGcadNames()
        {
            // The GstarCAD host reports the GstarCad spelling; the catalog compares Gstarcad and Haochen.
            var layout = ToolboxLayoutCatalog.GetCurrentLayout(HostCadPlatform.GstarCad);

            var primaries = layout.Sections.Select(section => section.PrimaryCommand).ToList();
            var tools = primaries.IndexOf("BRIBEVO_GCAD_TOOLS");
            // Above zero means the tools section is not first; the next two checks read the two
            // sections right after it.
            Assert.True(tools > 0);
            // Single building keeps its unprefixed command name even on this host.
            Assert.Equal("BRIBEVO_SINGLEBUILDING", primaries[tools + 1]);
            Assert.Equal("BRIBEVO_GCAD_INDUSTRY", primaries[tools + 2]);
            Assert.Contains(layout.Sections[tools].SubActions, action => action.CommandName == "BRIBEVO_GCAD_TOOLS_SPLIT");
            Assert.Contains("BRIBEVO_GCAD_LAYER", primaries);
        }

        [Fact]
        public void ZwCadLayoutMapsEveryLayerActionToZwNames()
        {
            var layout = ToolboxLayoutCatalog.GetCurrentLayout(HostCadPlatform.Zwcad);

            var layer = layout.Sections.Single(section => section.PrimaryCommand == "BRIBEVO_ZW_LAYER");
            // Every layer sub-action, not just the primary command, must carry the ZW prefix.
            Assert.All(layer.SubActions, action => Assert.StartsWith("BRIBEVO_ZW_", action.CommandName));
            Assert.DoesNotContain(layout.Sections, section => section.PrimaryCommand.Contains("TOOLS"));
        }

        [Fact]
        public void ResolveIgnoresCaseAndPassesUnknownOrBlankNamesThrough()
        {
            // Lower-case input still maps, so the lookup ignores case.
            Assert.Equal("BRIBEVO_ZW_CLOUD", ToolboxHostCommandMapper.Resolve(HostCadPlatform.ZWCAD, "bribevo_cloud"));
            // TOOLS_SPLIT has no ZW form and comes back unchanged, while Haochen on the next line
            // gets the GCAD form.
            Assert.Equal("BRIBEVO_TOOLS_SPLIT", ToolboxHostCommandMapper.Resolve(HostCadPlatform.ZwCad, "BRIBEVO_TOOLS_SPLIT"));
            Assert.Equal("BRIBEVO_GCAD_TOOLS_SPLIT", ToolboxHostCommandMapper.Resolve(HostCadPlatform.Haochen, "BRIBEVO_TOOLS_SPLIT"));
            Assert.Equal("BRIBEVO_LAYER", ToolboxHostCommandMapper.Resolve(HostCadPlatform.AutoCad, "BRIBEVO_LAYER"));
            // A blank name comes back as it is, without trimming or replacement.
            Assert.Equal(" ", ToolboxHostCommandMapper.Resolve(HostCadPlatform.Gcad, " "));
        }
    }
}
