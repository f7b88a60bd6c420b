/*
 * Checks the static lookups and copying of SmartCloudDialogOptions without a host. Each review
 * type maps to a cloud layer, an annotation layer and a colour index. Any other value falls back
 * to the 审核 set.
 */
using Bribevo.Core.Ui;
using Xunit;

namespace Bribevo.Tests
{
    public class SmartCloudOptionTests
    {
        [Fact]
        public void ReviewTypesResolveToTheirOwnLayersAndColoursWithAuditFallback()
        {
            // The layer names are BRIBEVO-云线- and BRIBEVO-批注- followed by the review type. The
            // four types take colours 1, 6, 3 and 5.
            Assert.Equal("BRIBEVO-云线-审核", SmartCloudDialogOptions.ResolveCloudLayerName("审核"));
            Assert.Equal("BRIBEVO-批注-审核", SmartCloudDialogOptions.ResolveAnnotationLayerName("审核"));
            Assert.Equal(1, SmartCloudDialogOptions.ResolveColorIndex("审核"));

            Assert.Equal("BRIBEVO-云线-审定", SmartCloudDialogOptions.ResolveCloudLayerName("审定"));
            Assert.Equal("BRIBEVO-批注-审定", SmartCloudDialogOptions.ResolveAnnotationLayerName("审定"));
            Assert.Equal(6, SmartCloudDialogOptions.ResolveColorIndex("审定"));

            // Surrounding spaces are trimmed before the lookup.
            Assert.Equal("BRIBEVO-云线-校对", SmartCloudDialogOptions.ResolveCloudLayerName(" 校对 "));
            Assert.Equal("BRIBEVO-批注-校对", SmartCloudDialogOptions.ResolveAnnotationLayerName("校对"));
            Assert.Equal(3, SmartCloudDialogOptions.ResolveColorIndex("校对"));

            Assert.Equal("BRIBEVO-云线-设计", SmartCloudDialogOptions.ResolveCloudLayerName("设计"));
            Assert.Equal("BRIBEVO-批注-设计", SmartCloudDialogOptions.ResolveAnnotationLayerName("设计"));
            Assert.Equal(5, SmartCloudDialogOptions.ResolveColorIndex("设计"));

            // null, a blank string and an unknown type all give the 审核 layers and colour 1.
            foreach (var fallback in new[] { null, "  ", "复核" })
            {
                Assert.Equal("BRIBEVO-云线-审核", SmartCloudDialogOptions.ResolveCloudLayerName(fallback));
                Assert.Equal("BRIBEVO-批注-审核", SmartCloudDialogOptions.ResolveAnnotationLayerName(fallback));
                Assert.Equal(1, SmartCloudDialogOptions.ResolveColorIndex(fallback));
            }
        }

        [Fact]
        public void CloneIsAnIndependentCopy()
        {
            // Every settable property gets a non-default value, so the copying of each one can be
            // seen.
            var original = new SmartCloudDialogOptions
            {
                ShapeType = SmartCloudDialogOptions.ShapeTypeCircle,
                AnnotationText = "门洞尺寸",
                ReviewType = "校对",
                ReviewDateText = "2024-05-06",
                Reviewer = "张工",
                ScaleDenominator = 100
            };

            // Clone returns a new instance whose properties all equal the original's.
            var copy = original.Clone();
            Assert.NotSame(original, copy);
            Assert.Equal(SmartCloudDialogOptions.ShapeTypeCircle, copy.ShapeType);
            Assert.Equal("门洞尺寸", copy.AnnotationText);
            Assert.Equal("校对", copy.ReviewType);
            Assert.Equal("2024-05-06", copy.ReviewDateText);
            Assert.Equal("张工", copy.Reviewer);
            Assert.Equal(100, copy.ScaleDenominator);

            // Changing the copy leaves the original untouched, so the two share no state.
            copy.ShapeType = SmartCloudDialogOptions.ShapeTypeRectangle;
            copy.AnnotationText = "改";
            copy.ReviewType = "审定";
            copy.Reviewer = string.Empty;
            copy.ScaleDenominator = 1;
            Assert.Equal(SmartCloudDialogOptions.ShapeTypeCircle, original.ShapeType);
            Assert.Equal("门洞尺寸", original.AnnotationText);
            Assert.Equal("校对", original.ReviewType);
            Assert.Equal("张工", original.Reviewer);
            Assert.Equal(100, original.ScaleDenominator);

            // A fresh instance defaults to 批注文字, the 审核 type and a scale denominator of 50.
            var defaults = new SmartCloudDialogOptions();
            Assert.Equal("批注文字", defaults.AnnotationText);
            Assert.Equal("审核", defaults.ReviewType);
            Assert.Equal(50, defaults.ScaleDenominator);
        }
    }
}
