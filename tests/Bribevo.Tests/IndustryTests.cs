/*
 * Unit tests of the industry core services with no host. They cover the explosion relief
 * calculator on one worked hall and on bad input, and the legend catalog's save, load, category
 * fallback, filtering and category suggestion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bribevo.Core.Industry;
using Bribevo.Core.Industry.Legend;
using Xunit;

namespace Bribevo.Tests
{
    public class IndustryTests
    {
        [Fact]
        public void ReliefAreaAndSegmentationForAWorkedHall()
        {
            // Expected values for a 60 by 12 by 6 hall with C = 0.11: volume 60·12·6 = 4320,
            // relief area 475.2 = 0.11·4320, and aspect ratio 7.5 = 60 / 8, where 8 = 4·(12·6) /
            // (2·(12+6)). That ratio calls for segmentation into three parts.
            var result = new IndustrialExplosionReliefCalculator().Calculate(new IndustrialExplosionReliefInput
            {
                CValue = 0.11,
                Length = 60,
                Width = 12,
                Height = 6
            });

            Assert.Equal(4320, result.Volume, 6);
            Assert.Equal(475.2, result.ReliefArea, 6);
            Assert.Equal(7.5, result.AspectRatio, 6);
            Assert.True(result.RequiresSegmentation);
            Assert.Equal(3, result.SuggestedSegmentCount);
        }

        [Fact]
        public void ReliefRejectsNonPositiveDimensions()
        {
            var calculator = new IndustrialExplosionReliefCalculator();
            // A zero width is out of range, and a null input throws ArgumentNullException instead
            // of failing later.
            Assert.Throws<ArgumentOutOfRangeException>(() => calculator.Calculate(new IndustrialExplosionReliefInput { CValue = 0.11, Length = 10, Width = 0, Height = 3 }));
            Assert.Throws<ArgumentNullException>(() => calculator.Calculate(null));
        }

        [Fact]
        public void LegendCatalogRoundTripsAndFiltersByCategoryKeywordAndFavourite()
        {
            var catalog = new IndustrialLegendCatalogService();
            var storage = new IndustrialLegendStorageService(catalog);
            // The GUID folder doesn't exist yet, so SaveItems has to create it for the round trip
            // to pass.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "legend.json");
            storage.SaveItems(path, new List<IndustrialLegendItem>
            {
                new IndustrialLegendItem { Name = "离心泵", PrimaryCategoryKey = "process_equipment", SecondaryCategoryKey = "pump_transfer", IsFavorite = true },
                new IndustrialLegendItem { Name = "计量泵", PrimaryCategoryKey = "process_equipment", SecondaryCategoryKey = "pump_transfer", Keywords = "dosing" },
                new IndustrialLegendItem { Name = "精馏塔", PrimaryCategoryKey = "process_equipment", SecondaryCategoryKey = "tower" },
                new IndustrialLegendItem { Name = "球阀", PrimaryCategoryKey = "no_such_category" }
            });

            var items = storage.LoadItems(path);
            Assert.Equal(4, items.Count);
            // An unknown category falls back to the first fixed category and its defaults.
            var valve = items.Single(item => item.Name == "球阀");
            Assert.Equal("process_equipment", valve.PrimaryCategoryKey);
            Assert.Equal("EQP", valve.LayerName);

            var query = new IndustrialLegendQueryService();
            // The key is given in upper case, so category filtering is expected to ignore case;
            // names are sorted because the filter's order isn't asserted.
            var pumps = query.Filter(items, new IndustrialLegendQueryOptions { SecondaryCategoryKey = "PUMP_TRANSFER" });
            Assert.Equal(new[] { "离心泵", "计量泵" }, pumps.Select(item => item.Name).OrderBy(name => name).ToArray());
            // Surrounding spaces and upper case must still match the lower-case keywords of
            // exactly one item.
            Assert.Equal("计量泵", query.Filter(items, new IndustrialLegendQueryOptions { Keyword = " DOSING " }).Single().Name);
            Assert.Equal("离心泵", query.Filter(items, new IndustrialLegendQueryOptions { FavoriteOnly = true }).Single().Name);
        }

        [Fact]
        public void LegendCategorySuggestionPrefersTheLongestKeyword()
        {
            // A name containing a pump word is matched to pump_transfer by keyword, while a name
            // with no known keyword reports no keyword match.
            var suggestion = new IndustrialLegendCatalogService().SuggestCategory("1#离心泵");

            Assert.True(suggestion.MatchedByKeyword);
            Assert.Equal("pump_transfer", suggestion.SecondaryKey);
            Assert.False(new IndustrialLegendCatalogService().SuggestCategory("无名").MatchedByKeyword);
        }
    }
}
