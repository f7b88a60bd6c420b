/*
 * Tests the rule database operations of SmartStandardRuleManagerService against a real data
 * folder. Standards, clauses and table assets are upserted, queried, filtered and deleted, and
 * fire-distance rules are resolved for pairs of object profiles. Each test builds a RuntimeFolder,
 * which points PRINORO_RUNTIME_DATA_DIR at a new temp folder before creating the service, then
 * restores the variable and deletes the folder on dispose. The service gets a stub host
 * environment whose CAD services are all null. Results are mostly checked through the status
 * strings the service returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Standards;
using Xunit;

namespace Bribevo.Tests
{
    public class SmartStandardRuleTests
    {
        [Fact]
        public void UpsertedStandardAndClauseAreReadBackWithCounts()
        {
            using (var runtime = new RuntimeFolder())
            {
                var service = runtime.Service;
                // The standard is given through StandardCode, padded with spaces, yet it is later
                // loaded and listed as "T-1". So the code is trimmed and ends up as the standard's
                // id.
                Assert.StartsWith("已保存标准", service.UpsertDatabaseStandard(new SmartStandardRuleDbStandardRecord { StandardCode = " T-1 ", StandardName = "测试标准" }));
                Assert.StartsWith("已保存条文", service.UpsertDatabaseClause(Clause("T-1", "1.0.1", "总则条文", true)));
                // Saving clause 1.0.1 again replaces its title instead of adding a second clause,
                // so the counts below stay at 1.
                Assert.StartsWith("已保存条文", service.UpsertDatabaseClause(Clause("T-1", "1.0.1", "总则条文（修订）", true)));

                var standard = service.LoadDatabaseStandard("T-1");
                // ToString joins the id and the name with " - ".
                Assert.Equal("T-1 - 测试标准", standard.ToString());
                Assert.Equal(1, standard.ClauseCount);
                Assert.Equal(1, standard.MandatoryCount);
                // The new standard is listed under the FineChem category.
                Assert.Contains(service.GetDatabaseStandards(SmartStandardCategory.FineChem), item => item.StandardId == "T-1");
                Assert.Equal("总则条文（修订）", service.GetDatabaseClauses("T-1", null, false).Single().ClauseTitle);
                // A clause whose standard does not exist is refused, and the missing id appears in
                // the message.
                Assert.Equal("未找到标准: NONE", service.UpsertDatabaseClause(Clause("NONE", "1", "x", false)));
            }
        }

        [Fact]
        public void ClausesFilterByKeywordAndMandatoryFlag()
        {
            using (var runtime = new RuntimeFolder())
            {
                var service = runtime.Service;
                service.UpsertDatabaseStandard(new SmartStandardRuleDbStandardRecord { StandardId = "T-1", StandardName = "测试标准" });
                service.UpsertDatabaseClause(Clause("T-1", "3.1", "防火间距 100%", true));
                service.UpsertDatabaseClause(Clause("T-1", "3.2", "道路宽度", false));

                // A whitespace-only keyword acts as no filter, so both clauses come back.
                Assert.Equal(new[] { "3.1", "3.2" }, service.GetDatabaseClauses("T-1", " ", false).Select(item => item.ClauseId));
                Assert.Equal(new[] { "3.2" }, service.GetDatabaseClauses("T-1", "道路", false).Select(item => item.ClauseId));
                // The keyword "0%" matches clause 3.1, whose title and body contain "100%".
                Assert.Equal(new[] { "3.1" }, service.GetDatabaseClauses("T-1", "0%", false).Select(item => item.ClauseId));
                Assert.Equal(new[] { "3.1" }, service.GetDatabaseClauses("T-1", null, true).Select(item => item.ClauseId));
                // The keyword and mandatory filters combine, and the only 道路 clause is not
                // mandatory, so nothing comes back.
                Assert.Empty(service.GetDatabaseClauses("T-1", "道路", true));
            }
        }

        [Fact]
        public void DeletesRemoveClausesAndWholeStandards()
        {
            using (var runtime = new RuntimeFolder())
            {
                var service = runtime.Service;
                service.UpsertDatabaseStandard(new SmartStandardRuleDbStandardRecord { StandardId = "T-1", StandardName = "测试标准" });
                service.UpsertDatabaseClause(Clause("T-1", "1", "a", true));
                service.UpsertDatabaseClause(Clause("T-1", "2", "b", false));
                service.UpsertDatabaseTableAsset(new SmartStandardRuleDbTableAssetRecord { StandardId = "T-1", TableKey = "表1" }, new List<SmartStandardRuleDbTableCellRecord> { new SmartStandardRuleDbTableCellRecord() });

                // The blank id is not counted: of "1" and " ", only one clause is deleted.
                Assert.Equal("已删除条文 1 条。", service.DeleteDatabaseClauses("T-1", new List<string> { "1", " " }));
                // Clause 1 was the only mandatory clause, so the mandatory count drops to 0.
                Assert.Equal(0, service.LoadDatabaseStandard("T-1").MandatoryCount);
                // Deleting the standard also removes its remaining clause and its table cells, as
                // the next checks show. A second delete reports it as not found.
                Assert.Equal("已删除标准: T-1", service.DeleteDatabaseStandard("T-1"));
                Assert.Null(service.LoadDatabaseStandard("T-1"));
                Assert.Empty(service.GetDatabaseClauses("T-1", null, false));
                Assert.Empty(service.GetDatabaseTableCells("T-1", "表1"));
                Assert.Equal("未找到标准: T-1", service.DeleteDatabaseStandard("T-1"));
            }
        }

        [Fact]
        public void TableAssetCellsRoundTripAndAreReplacedOnSave()
        {
            using (var runtime = new RuntimeFolder())
            {
                var service = runtime.Service;
                service.UpsertDatabaseStandard(new SmartStandardRuleDbStandardRecord { StandardId = "T-1", StandardName = "测试标准" });
                var asset = new SmartStandardRuleDbTableAssetRecord { StandardId = "T-1", TableKey = "表4.2.9", ImageName = "t.png", CsvText = "a,b" };
                var cells = new List<SmartStandardRuleDbTableCellRecord>
                {
                    new SmartStandardRuleDbTableCellRecord { RowIndex = 1, ColumnIndex = 0, CellText = "乙类", Width = 40, Confidence = 90 },
                    new SmartStandardRuleDbTableCellRecord { RowIndex = 0, ColumnIndex = 1, CellText = "10", StandardId = "ignored" }
                };

                // The status reports the number of cells saved, here 2.
                Assert.Equal("已保存表格: 表4.2.9 (单元格 2 个)", service.UpsertDatabaseTableAsset(asset, cells));
                var stored = service.GetDatabaseTableCells("T-1", "表4.2.9");
                // Cells come back row 0 first, the reverse of input order. Every cell's StandardId
                // is set from the asset, overriding the "ignored" value.
                Assert.Equal(new[] { "10", "乙类" }, stored.Select(item => item.CellText));
                Assert.All(stored, item => Assert.Equal("T-1", item.StandardId));
                Assert.Equal(40, stored[1].Width);
                Assert.Equal(90, stored[1].Confidence);
                // Filtering by ImageName "t.png" finds the asset, and its CellCount reflects the
                // two stored cells.
                Assert.Equal(2, service.GetDatabaseTableAssets("T-1", "t.png").Single().CellCount);

                // Saving the same asset with one cell replaces the whole cell set instead of
                // merging into it.
                service.UpsertDatabaseTableAsset(asset, cells.Take(1).ToList());
                Assert.Single(service.GetDatabaseTableCells("T-1", "表4.2.9"));
                Assert.Equal("已删除表格: 表4.2.9", service.DeleteDatabaseTableAsset("T-1", "表4.2.9"));
                Assert.Empty(service.GetDatabaseTableAssets("T-1", null));
            }
        }

        [Fact]
        public void FireDistanceRulesOfTheSelectedStandardsApplyToAPairInEitherOrder()
        {
            using (var runtime = new RuntimeFolder())
            {
                var service = runtime.Service;
                var building = new SmartGeneralPlanDistanceRuleProfile { SubjectKind = "BUILD", FormalObjectType = "车间" };
                var tank = new SmartGeneralPlanDistanceRuleProfile { SubjectKind = "STRUCT", FormalObjectType = "液体罐" };
                var selected = new List<string> { "gb50016-2014" };

                // These rules are not inserted by the test, so they come with the service's data.
                // A building paired with a building under gb50016-2014 resolves to one rule of
                // 10.0 coded FIRE-BUILD-BUILD.
                var pair = service.ResolveFireDistanceRules(building, building, selected).Single();
                Assert.Equal("FIRE-BUILD-BUILD", pair.RuleCode);
                Assert.Equal("建筑设计防火规范", pair.StandardName);
                Assert.Equal(10.0, pair.RequiredDistance);
                Assert.Equal(8.0, service.ResolveFireDistanceRules(tank, building, selected).Single().RequiredDistance);
                Assert.Empty(service.ResolveFireDistanceRules(tank, tank, selected));
                // The ids here are upper case while the earlier selection was lower case, so ids
                // match without regard to case. Adding a second standard brings the count to 2,
                // and an empty selection yields no rules.
                Assert.Equal(2, service.ResolveFireDistanceRules(building, tank, new List<string> { "GB50016-2014", "GB51283-2020" }).Count());
                Assert.Empty(service.ResolveFireDistanceRules(building, building, new List<string>()));
                Assert.Contains(service.GetDistanceReviewSelectionItems(), item => item.StandardId == "JX_GUIDE" && item.GroupName == "GUIDE");
            }
        }

        [Fact]
        public void EmptyStandardNameIsRefused()
        {
            using (var runtime = new RuntimeFolder())
            {
                var service = runtime.Service;
                // The overview count is taken before and after, to show that the refused save
                // added nothing.
                var before = service.GetDatabaseStandards(SmartStandardCategory.Overview).Count;

                Assert.Equal("标准名称不能为空。", service.UpsertDatabaseStandard(new SmartStandardRuleDbStandardRecord { StandardId = "T-1", StandardName = "  " }));
                Assert.Equal(before, service.GetDatabaseStandards(SmartStandardCategory.Overview).Count);
            }
        }

        private static SmartStandardRuleDbClauseRecord Clause(string standardId, string clauseId, string title, bool mandatory)
        {
            return new SmartStandardRuleDbClauseRecord { StandardId = standardId, ClauseId = clauseId, ClauseTitle = title, ClauseBody = title + "。", IsMandatory = mandatory };
        }

        /// <summary>
        /// A runtime data folder of its own for one test, and a rule manager working in it.
        /// </summary>
        private sealed class RuntimeFolder : IDisposable
        {
            /// <summary>
            /// A unique folder per instance. Field initializers run before the constructor body, so
            /// _oldRuntime captures the variable before it is overwritten.
            /// </summary>
            private readonly string _directory = Path.Combine(Path.GetTempPath(), "bribevo-standards-" + Guid.NewGuid().ToString("N"));
            private readonly string _oldRuntime = Environment.GetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR");

            public RuntimeFolder()
            {
                Environment.SetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR", _directory);
                var environment = new TestEnvironment();
                Service = new SmartStandardRuleManagerService(environment, new SmartStandardRuntimeService(environment));
            }

            public SmartStandardRuleManagerService Service { get; }

            public void Dispose()
            {
                // The variable is restored first, and then the whole folder is deleted
                // recursively.
                Environment.SetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR", _oldRuntime);
                Directory.Delete(_directory, true);
            }
        }

        /// <summary>
        /// Stub host for the AutoCAD platform with no open drawing: empty path and name, and null
        /// for every CAD service.
        /// </summary>
        private sealed class TestEnvironment : ICadHostEnvironment
        {
            public HostCadPlatform Platform => HostCadPlatform.AutoCad;
            public string HostVersion => "test";
            public string CurrentDrawingPath => string.Empty;
            public string CurrentDrawingName => string.Empty;
            public ICadCommandExecutor CommandExecutor => null;
            public ICadMessageService MessageService => null;
            public ICadLayerService LayerService => null;
            public ICadSelectionService SelectionService => null;
            public ICadDraftingService DraftingService => null;
            public ICadInputService InputService => null;
        }
    }
}
