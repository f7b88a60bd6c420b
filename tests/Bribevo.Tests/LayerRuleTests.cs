/*
 * Checks the layer rules without a host: how a drawing target is chosen, which names become output
 * rows and in what order, and how keywords match catalogue names.
 */
using System.Linq;
using Bribevo.Core.Layers;
using Xunit;

namespace Bribevo.Tests
{
    public class LayerRuleTests
    {
        [Fact]
        public void DrawingTargetPrefersTheSelectedLayerAndPrefixesKeywords()
        {
            var rules = new SmartLayerDrawingRuleService();

            // A selected layer wins over the keyword and loses its BRIBEVO- prefix. Without one, a
            // trimmed keyword gets ZT- added, a name that already has a prefix is kept, and a
            // blank keyword gives an empty target.
            Assert.Equal("ZT-泵房", rules.ResolveLayerDrawingTarget("BRIBEVO-ZT-泵房", "道路", false));
            Assert.Equal("ZT-道路", rules.ResolveLayerDrawingTarget(null, " 道路 ", true));
            Assert.Equal("JZ-栏杆", rules.ResolveLayerDrawingTarget(string.Empty, "JZ-栏杆", false));
            Assert.Equal(string.Empty, rules.ResolveLayerDrawingTarget(null, "  ", true));
        }

        [Fact]
        public void OutputRowsKeepOnlyStandardLayersInCatalogOrder()
        {
            var catalog = new SmartLayerCatalogService();
            var rows = new SmartLayerOutputRuleService(catalog).BuildRows(new[]
            {
                "JZ-栏杆",
                "ZT-绿地",
                "随意图层",
                "xref|ZT-建筑主体",
                "  "
            });

            // Non-standard and blank names are dropped. An xref name matches by its part after '|'
            // but keeps its full text. Rows follow catalogue order, not input order.
            Assert.Equal(new[] { "xref|ZT-建筑主体", "ZT-绿地", "JZ-栏杆" }, rows.Select(row => row.LayerName).ToArray());
            Assert.Equal(3, rows[1].ColorIndex);
            Assert.Equal("主要用于总平面图中绿化景观表达", rows[1].Remark);
            Assert.Equal("主要用于建筑立面绘制栏杆", rows[2].Remark);
            // A name outside the catalogue gets the generic remark.
            Assert.Equal("主要用于当前图纸专项图元表达", new SmartLayerOutputRuleService(catalog).BuildRemark("随意图层"));
        }

        [Fact]
        public void CatalogMatchesKeywordsExactlyBeforeBySubstring()
        {
            var catalog = new SmartLayerCatalogService();

            Assert.Equal("ZT-道路", catalog.FindBestMatchingLayerName("道路"));
            // An exact keyword match comes first; otherwise a substring match returns the full
            // catalogue name. A bare prefix matches nothing, and an unknown layer gets colour
            // index 7.
            Assert.Equal("ZT-厂区道路主要中线", catalog.FindBestMatchingLayerName("厂区道路主要"));
            Assert.Equal(string.Empty, catalog.FindBestMatchingLayerName("ZT-"));
            Assert.Equal(7, catalog.ResolveColorIndex("没有的图层"));
        }
    }
}
