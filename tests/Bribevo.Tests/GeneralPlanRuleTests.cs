/*
 * Unit tests for the general-plan rules and stores that need no CAD host. The geometry checks call
 * GeneralPlanSegmentGapCalculator directly on segments and squares built by Segment and Square.
 * Each store and service test runs inside a RuntimeFolder, which points PRINORO_RUNTIME_DATA_DIR
 * at a new temporary folder for that test and deletes it afterwards. The service tests drive
 * SmartGeneralPlanHostCommandService and SmartStandardRuntimeService against TestEnvironment,
 * which answers prompts from a queue, records messages and reports a fixed layer list. They read
 * results from those messages, from the stores or from the exported report file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.GeneralPlan;
using Bribevo.Core.Layers;
using Bribevo.Core.Standards;
using Xunit;

namespace Bribevo.Tests
{
    public class GeneralPlanRuleTests
    {
        [Fact]
        public void SegmentGapIsTheShortestDistanceAndZeroWhenOutlinesTouch()
        {
            // The point (4, 3) drops onto the x-axis segment at (4, 0), 3 units away and inside
            // the segment.
            var foot = GeneralPlanSegmentGapCalculator.PointToSegDist(new[] { 4d, 3d }, Segment(0, 0, 10, 0));
            Assert.Equal(3d, foot.Distance, 9);
            Assert.True(foot.IsProjectionOnSegment);
            Assert.Equal(new[] { 4d, 0d }, foot.FootPoint);

            // The two diagonals cross at (5, 5), so the distance is 0.
            Assert.Equal(0d, GeneralPlanSegmentGapCalculator.SegMinDistance(Segment(0, 0, 10, 10), Segment(0, 10, 10, 0)));
            // The nearest points are the endpoints (10, 0) and (13, 4), which are √(3² + 4²) = 5
            // apart.
            Assert.Equal(5d, GeneralPlanSegmentGapCalculator.SegMinDistance(Segment(0, 0, 10, 0), Segment(13, 4, 20, 4)), 9);
            // Two squares of side 10 with left edges at 0 and 13 face each other at x = 10 and x =
            // 13, a gap of 3.
            Assert.Equal(3d, GeneralPlanSegmentGapCalculator.GetBuildingMinGap(Square(0, 0, 10), Square(13, 0, 10)), 9);
            // A real gap of 0.0001 is expected to equal 0 exactly, so gaps this small count as
            // touching.
            Assert.Equal(0d, GeneralPlanSegmentGapCalculator.GetBuildingMinGap(Square(0, 0, 10), Square(10.0001, 0, 10)));
            // An outline with no segments gives 0 instead of throwing.
            Assert.Equal(0d, GeneralPlanSegmentGapCalculator.GetBuildingMinGap(Square(0, 0, 10), new List<double[][]>()));
            // A zero-length segment is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => GeneralPlanSegmentGapCalculator.SegMinDistance(Segment(1, 1, 1, 1), Segment(0, 0, 1, 0)));
        }

        [Fact]
        public void EconomicIndicatorsRoundTripPerDrawingWithoutTheSummaryFlag()
        {
            using (new RuntimeFolder())
            {
                var store = new GeneralPlanEconomicIndicatorStore();
                // Drawing B is stored first so that the later replace of A can be shown to leave
                // it untouched.
                store.ReplaceDrawingItems("B", new[] { new GeneralPlanEconomicIndicatorItem { DrawingKey = "B", BuildingName = "其他" } });
                // A's list contains a null, which is dropped, and a row flagged IsSummaryRow,
                // which is stored without the flag.
                store.ReplaceDrawingItems("A", new[]
                {
                    new GeneralPlanEconomicIndicatorItem { DrawingKey = "A", SequenceNumber = 2, BuildingName = "仓库", OccupiedArea = 120.5, FloorCount = 1 },
                    null,
                    new GeneralPlanEconomicIndicatorItem { DrawingKey = "A", SequenceNumber = 1, BuildingName = "车间", TotalBuildingArea = 620, IsSummaryRow = true }
                });

                // The lower-case key finds A's rows, so drawing keys compare case-insensitively.
                // Rows come back by SequenceNumber, so 车间 (1) comes before 仓库 (2).
                var items = store.LoadByDrawing("a");
                Assert.Equal(new[] { "车间", "仓库" }, items.Select(item => item.BuildingName));
                Assert.Equal(620d, items[0].TotalBuildingArea);
                Assert.False(items[0].IsSummaryRow);
                Assert.Equal(120.5, items[1].OccupiedArea);

                // Replacing with null empties drawing A only.
                store.ReplaceDrawingItems("A", null);
                Assert.Empty(store.LoadByDrawing("A"));
                Assert.Single(store.LoadByDrawing("B"));
            }
        }

        [Fact]
        public void EconomicSummaryRowsReplaceOnlyTheirDrawingAndSortBySortOrder()
        {
            using (new RuntimeFolder())
            {
                var store = new GeneralPlanEconomicSummaryStore();
                store.ReplaceDrawingRows("B", new[] { new GeneralPlanEconomicSummaryRow { DrawingKey = "B", ItemName = "用地面积" } });
                store.ReplaceDrawingRows("A", new[]
                {
                    new GeneralPlanEconomicSummaryRow { DrawingKey = "A", SortOrder = 2, RowKey = "ratio", ItemName = "容积率", Value = 1.2 },
                    new GeneralPlanEconomicSummaryRow { DrawingKey = "A", SortOrder = 1, RowKey = "site", ItemName = "用地面积", Value = 10000, Unit = "m²" }
                });

                var rows = store.LoadByDrawing("A");
                // Rows come back ordered by SortOrder (1 before 2), not in the order they were
                // added.
                Assert.Equal(new[] { "site", "ratio" }, rows.Select(item => item.RowKey));
                Assert.Equal("m²", rows[0].Unit);
                // The total of 3 is B's one row plus A's two.
                Assert.Equal(3, store.LoadAll().Count);
            }
        }

        [Fact]
        public void PreferenceDefaultsToTheDrawingKeyAndSaveOverwritesEveryField()
        {
            using (new RuntimeFolder())
            {
                var store = new GeneralPlanPreferenceStore();
                // An unknown key returns a record whose ProjectKey equals the drawing key, but
                // nothing is stored until Save.
                var preference = store.LoadByDrawing("K1");
                Assert.Equal("K1", preference.ProjectKey);
                Assert.Empty(store.LoadAll());

                preference.ProjectName = "项目";
                preference.DistanceReviewRetreatEast = 5;
                store.Save(preference);
                // The lower-case key k1 matches K1, and the record is replaced whole. Fields left
                // unset come back empty or zero instead of keeping K1 and 5.
                store.Save(new GeneralPlanPreferenceRecord { DrawingKey = "k1", ProjectName = "新项目" });

                var stored = store.LoadByDrawing("K1");
                Assert.Equal("新项目", stored.ProjectName);
                Assert.Equal(string.Empty, stored.ProjectKey);
                Assert.Equal(0d, stored.DistanceReviewRetreatEast);
                Assert.Single(store.LoadAll());
            }
        }

        [Fact]
        public void ReviewIssuesUpdateByIdentityAndReplaceOnlyTheirDrawing()
        {
            using (new RuntimeFolder())
            {
                var store = new GeneralPlanReviewIssueStore();
                // The second issue differs from the first only in the case of its drawing key,
                // review type, rule code and source handle. It updates the first, changing the
                // measured value from 4 to 5, and adds no new issue.
                store.AddOrUpdate(Issue("A", "Fire", "FIRE-1", "h1", 4));
                store.AddOrUpdate(Issue("a", "FIRE", "fire-1", "H1", 5));
                // A different review type and rule code give a separate issue. B's issue is stored
                // apart from A's.
                store.AddOrUpdate(Issue("A", "Retreat", "RETREAT-1", "h1", 2));
                store.AddOrUpdate(Issue("B", "Fire", "FIRE-1", "h1", 1));

                var issues = store.LoadByDrawing("A");
                Assert.Equal(new[] { "Fire", "Retreat" }, issues.Select(item => item.ReviewType));
                Assert.Equal(5d, issues[0].MeasuredValue);

                store.ReplaceDrawingIssues("A", null);
                Assert.Empty(store.LoadByDrawing("A"));
                Assert.Single(store.LoadByDrawing("B"));
            }
        }

        [Fact]
        public void MarkedEntitiesAreReplacedByDisplayNameAndUpdatedByHandle()
        {
            using (new RuntimeFolder())
            {
                var store = new GeneralPlanMarkedEntityStore();
                // Marking the same display name twice replaces the mark, so L2 and handle 2F
                // remain.
                store.AddOrReplaceByDisplayName(Mark("A", "办公楼", "L1", "1F", 0));
                store.AddOrReplaceByDisplayName(Mark("A", "办公楼", "L2", "2F", 10));
                // 仓库 and 丙类仓库 share handle 3F, so the second AddOrUpdate updates the first. The
                // name becomes 丙类仓库, while the asserted layer stays L1 rather than L3.
                store.AddOrUpdate(Mark("A", "仓库", "L1", "3F", 20));
                store.AddOrUpdate(Mark("A", "丙类仓库", "L3", "3F", 30));

                var records = store.LoadByDrawing("A");
                Assert.Equal(new[] { "办公楼", "丙类仓库" }, records.Select(item => item.DisplayName));
                Assert.Equal("L2", records[0].LayerName);
                Assert.Equal("L1", records[1].LayerName);

                // The drawing key is given in lower case, and only 办公楼 is removed.
                store.RemoveByDrawingAndName("a", "办公楼");
                Assert.Equal(new[] { "3F" }, store.LoadByDrawing("A").Select(item => item.EntityHandle));
            }
        }

        [Fact]
        public void BuildingEntriesAndBatchGroupsRoundTrip()
        {
            using (new RuntimeFolder())
            {
                var entries = new GeneralPlanBuildingEntryStore();
                entries.Save(new GeneralPlanBuildingEntryRecord { DrawingKey = "A", BuildingName = "车间", FloorCount = 2, FireCategory = "丙类" });
                // A blank name is not stored, as the single record in LoadAll shows.
                entries.Save(new GeneralPlanBuildingEntryRecord { DrawingKey = "A", BuildingName = " " });
                // The same name under a lower-case key replaces the record. The floor count
                // becomes 3, and FireCategory, unset here, comes back empty.
                entries.Save(new GeneralPlanBuildingEntryRecord { DrawingKey = "a", BuildingName = "车间", FloorCount = 3 });
                Assert.Equal(3, entries.LoadByDrawingAndName("A", "车间").FloorCount);
                Assert.Equal(string.Empty, entries.LoadByDrawingAndName("A", "车间").FireCategory);
                // A name with no entry gets a default record whose fire resistance level is 二级.
                Assert.Equal("二级", entries.LoadByDrawingAndName("A", "门卫").FireResistanceLevel);
                Assert.Single(entries.LoadAll());

                var groups = new GeneralPlanBatchGroupStore();
                // SampleNames is checked after the round trip, element by element.
                groups.ReplaceDrawingGroups("A", new[] { new GeneralPlanBatchGroupRecord { DrawingKey = "A", LayerName = "ZT-建筑主体", Count = 2, SampleNames = new List<string> { "1#", "2#" } } });
                var group = groups.LoadByDrawing("A").Single();
                Assert.Equal(2, group.Count);
                Assert.Equal(new[] { "1#", "2#" }, group.SampleNames);
            }
        }

        [Fact]
        public void ProjectStandardIsStoredUnderTheDrawingKeyTheStandardsRuntimeReads()
        {
            using (var runtime = new RuntimeFolder())
            {
                var environment = new TestEnvironment();
                // Three prompt answers are queued, and the second is blank. The status shows the
                // project number equal to the drawing key.
                environment.Answers.Enqueue("滨江项目");
                environment.Answers.Enqueue(" ");
                environment.Answers.Enqueue("GB50016");
                new SmartGeneralPlanHostCommandService(environment).ConfigureProjectStandard();

                var status = new SmartStandardRuntimeService(environment).BuildProjectStandardStatus();
                var drawingKey = Line(status, "图纸键值: ");
                // The drawing key starts with the platform name and a bar, followed by exactly 16
                // more characters.
                var prefix = environment.Platform + "|";
                Assert.StartsWith(prefix, drawingKey);
                Assert.Equal(prefix.Length + 16, drawingKey.Length);
                Assert.Equal(drawingKey, Line(status, "项目编号: "));
                Assert.Equal("滨江项目", Line(status, "项目名称: "));
                Assert.Contains("- 项目键: " + drawingKey, environment.Messages.Last());
            }
        }

        [Theory]
        [InlineData(1000d)]
        [InlineData(1d)]
        public void RetreatDistancesAreInMetresForMillimetreAndMetreDrawings(double unitsPerMeter)
        {
            using (new RuntimeFolder())
            {
                var environment = new TestEnvironment();
                var service = new SmartGeneralPlanHostCommandService(environment);
                var drawingKey = DrawingKeyOf(environment);
                var store = new GeneralPlanMarkedEntityStore();
                // A 20 m × 10 m office 3 m west of a north-south red line: below the 5 m limit.
                store.AddOrUpdate(Box(drawingKey, "办公楼", "ZT-建筑主体", "B1", 0, 0, 20 * unitsPerMeter, 10 * unitsPerMeter));
                store.AddOrUpdate(Box(drawingKey, "红线", "用地红线", "R1", 23 * unitsPerMeter, -50 * unitsPerMeter, 23 * unitsPerMeter, 50 * unitsPerMeter));

                service.RunRetreatReview();

                var issue = new GeneralPlanReviewIssueStore().LoadByDrawing(drawingKey).Single();
                Assert.Equal("RETREAT-BUILD-REDLINE", issue.RuleCode);
                // The measured value is 3 at both scales, so the review reports metres rather than
                // drawing units.
                Assert.Equal(3d, issue.MeasuredValue, 6);
                Assert.Equal(5d, issue.RequiredValue);
                Assert.Contains("违规问题: 1 条", environment.Messages.Last());
            }
        }

        [Fact]
        public void LayerDiagnosticsCompareTheStandardLayersWithTheDrawing()
        {
            using (new RuntimeFolder())
            {
                var environment = new TestEnvironment();
                // The layers include a used standard layer, a locked empty layer whose name
                // differs from a catalog name only in case, and a dependent xref layer that is
                // used but turned off.
                environment.Layers.Add(new CadLayerSnapshot { Name = "0", IsUsed = true });
                environment.Layers.Add(new CadLayerSnapshot { Name = "ZT-建筑主体", IsUsed = true });
                environment.Layers.Add(new CadLayerSnapshot { Name = "zt-绿地", IsLocked = true });
                environment.Layers.Add(new CadLayerSnapshot { Name = "xref|道路", IsDependent = true, IsUsed = true, IsOff = true });

                new SmartGeneralPlanHostCommandService(environment).ShowLayerDiagnostics();

                var message = environment.Messages.Single();
                var standardCount = StandardLayerCount();
                Assert.Contains("- 标准图层总数: " + standardCount, message);
                // ZT-建筑主体 and zt-绿地 both count as created standard layers, so names are matched
                // case-insensitively. Only ZT-建筑主体 is used.
                Assert.Contains("- 已建标准图层: 2", message);
                Assert.Contains("- 已用标准图层: 1", message);
                Assert.Contains("- 缺失标准图层: " + (standardCount - 2), message);
                // The empty layer is reported with the catalog spelling ZT-绿地, while the list of
                // layers needing attention shows the drawing's spelling zt-绿地.
                Assert.Contains("空图层: ZT-绿地", message);
                Assert.Contains("需处理图层: zt-绿地", message);
                Assert.Contains("- 非标准已用层: 1", message);
                // Both the dash-led count of 1 and another line with a count of 0 under the same
                // label are expected in the one message.
                Assert.Contains("非标准已用层: 0", message);
            }
        }

        [Fact]
        public void SummaryReportImportsExternalIssuesOfTheDrawingAndListsThem()
        {
            using (var runtime = new RuntimeFolder())
            {
                var environment = new TestEnvironment();
                environment.Layers.Add(new CadLayerSnapshot { Name = "0", IsUsed = true });
                var drawingKey = DrawingKeyOf(environment);
                // The external issue file sits in the test's runtime folder, where the export
                // reads it.
                var external = Path.Combine(runtime.Directory, "generalplan-review-issues-external.json");
                // The issue with an empty drawing key is taken into the current drawing. The one
                // keyed OTHER is not.
                var imported = Issue(string.Empty, "Fire", "FIRE-EXT-1", "E1", 4.5);
                imported.SourceName = "甲车间";
                imported.TargetName = "乙仓库";
                imported.RequiredValue = 6;
                WriteIssues(external, imported, Issue("OTHER", "Fire", "FIRE-EXT-2", "E2", 1));

                new SmartGeneralPlanHostCommandService(environment).ExportSummaryReport();

                // The imported issue is now stored under the current drawing's key.
                Assert.Equal("FIRE-EXT-1", new GeneralPlanReviewIssueStore().LoadByDrawing(drawingKey).Single().RuleCode);
                // Only the OTHER issue remains in the file, so imported issues are taken out of
                // it.
                Assert.Equal("OTHER", ReadIssues(external).Single().DrawingKey);
                var report = File.ReadAllText(Line(environment.Messages.Last(), "智慧总图汇总已导出: "));
                Assert.StartsWith("智慧总图汇总报告", report);
                Assert.Contains("图纸键: " + drawingKey, report);
                // The report line lists review type, rule code, severity, source, the pair, and
                // measured/required in metres.
                Assert.Contains("Fire | FIRE-EXT-1 | Warning | 甲车间 | 甲车间 ↔ 乙仓库 | 4.5/6m", report);
                // With a review issue present, no layer findings appear in the report.
                Assert.DoesNotContain("LAYER-", report);
            }
        }

        [Fact]
        public void SummaryPairsEachMarkedBuildingWithItsNeighboursSideBySide()
        {
            using (new RuntimeFolder())
            {
                var environment = new TestEnvironment();
                var drawingKey = DrawingKeyOf(environment);
                var store = new GeneralPlanMarkedEntityStore();
                store.AddOrUpdate(Box(drawingKey, "办公楼", "ZT-建筑主体", "B1", 0, 0, 20, 10));
                store.AddOrUpdate(Box(drawingKey, "仓库", "ZT-建筑主体", "B2", 30, 0, 50, 10));
                // The red line's box has equal X values of -2, which places it 2 m west of the
                // office's left edge.
                store.AddOrUpdate(Box(drawingKey, "红线", "用地红线", "R1", -2, -50, -2, 50));

                new SmartGeneralPlanHostCommandService(environment).ExportSummaryReport();

                var report = File.ReadAllText(Line(environment.Messages.Last(), "智慧总图汇总已导出: "));
                // West: 2 m to the red line (3 m required), no building; east: no red line, the
                // warehouse 10 m away (12 m required).
                Assert.Contains("办公楼 | 退:不足:用地红线(2/3m) / 消:缺项:未找到 | 退:缺项:用地红线 / 消:不足:仓库(10/12m) | ", report);
                // The west shortfall is also listed as a retreat issue whose rule code ends in
                // LEFT.
                Assert.Contains("Retreat | RETREAT-BUILDING-REDLINE-LEFT | Warning | 办公楼 | 办公楼 ↔ 红线 | 2/3m", report);
            }
        }

        [Fact]
        public void SummaryWithoutOtherIssuesListsLayerFindings()
        {
            using (new RuntimeFolder())
            {
                var environment = new TestEnvironment();
                // ZT-建筑主体 exists but is frozen and unused, which produces both the blocked and the
                // empty finding. 随意图层 is used and is not a standard layer.
                environment.Layers.Add(new CadLayerSnapshot { Name = "ZT-建筑主体", IsFrozen = true });
                environment.Layers.Add(new CadLayerSnapshot { Name = "随意图层", IsUsed = true });

                new SmartGeneralPlanHostCommandService(environment).ExportSummaryReport();

                var report = File.ReadAllText(Line(environment.Messages.Last(), "智慧总图汇总已导出: "));
                var missing = "缺失标准图层 " + (StandardLayerCount() - 1) + " 个";
                Assert.Contains("Layer | LAYER-STANDARD-MISSING | Info | " + missing + " | " + missing + " | -", report);
                Assert.Contains("Layer | LAYER-STATE-BLOCKED | Warning | 关闭/冻结/锁定图层 1 个 |", report);
                Assert.Contains("Layer | LAYER-STANDARD-EMPTY | Info | 空标准图层 1 个 |", report);
                Assert.Contains("Layer | LAYER-NONSTANDARD-USED | Warning | 非标准已用图层 1 个 |", report);
                // The total of 4 is the four layer findings above.
                Assert.Contains("合计 | 审查问题总数 | 4 条", report);
            }
        }

        /// <summary>
        /// The general-plan catalog lists some layers twice; diagnostics count each name once.
        /// </summary>
        private static int StandardLayerCount()
        {
            // Names are compared case-insensitively when duplicates are removed.
            return new SmartLayerCatalogService().GetGeneralPlanStandardLayers().Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        }

        private static double[][] Segment(double x0, double y0, double x1, double y1)
        {
            // A segment is an array of two [x, y] points.
            return new[] { new[] { x0, y0 }, new[] { x1, y1 } };
        }

        private static List<double[][]> Square(double x, double y, double size)
        {
            // The four edges run counter-clockwise from (x, y), each one ending where the next
            // starts.
            return new List<double[][]>
            {
                Segment(x, y, x + size, y),
                Segment(x + size, y, x + size, y + size),
                Segment(x + size, y + size, x, y + size),
                Segment(x, y + size, x, y)
            };
        }

        private static GeneralPlanReviewIssueRecord Issue(string drawingKey, string reviewType, string ruleCode, string sourceHandle, double measured)
        {
            // Severity and category are fixed, and RecordedAt is the current time.
            return new GeneralPlanReviewIssueRecord
            {
                DrawingKey = drawingKey,
                ReviewType = reviewType,
                RuleCode = ruleCode,
                Severity = "Warning",
                IssueCategory = "DistanceBelowLimit",
                SourceHandle = sourceHandle,
                MeasuredValue = measured,
                RecordedAt = DateTime.Now
            };
        }

        private static GeneralPlanMarkedEntityRecord Mark(string drawingKey, string name, string layer, string handle, int minutes)
        {
            // The minute offsets give the marks distinct, increasing times.
            return new GeneralPlanMarkedEntityRecord { DrawingKey = drawingKey, DisplayName = name, LayerName = layer, EntityHandle = handle, MarkedAt = new DateTime(2024, 1, 1).AddMinutes(minutes) };
        }

        private static GeneralPlanMarkedEntityRecord Box(string drawingKey, string name, string layer, string handle, double minX, double minY, double maxX, double maxY)
        {
            // HasExtents marks the min/max box as set. A red line is passed with equal X values as
            // a zero-width box.
            return new GeneralPlanMarkedEntityRecord { DrawingKey = drawingKey, DisplayName = name, LayerName = layer, EntityHandle = handle, MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY, HasExtents = true, MarkedAt = DateTime.Now };
        }

        /// <summary>
        /// The current drawing's key, as the standards runtime reports it.
        /// </summary>
        private static string DrawingKeyOf(TestEnvironment environment)
        {
            return Line(new SmartStandardRuntimeService(environment).BuildProjectStandardStatus(), "图纸键值: ");
        }

        private static string Line(string text, string prefix)
        {
            // Returns the text after the prefix on the first trimmed line that starts with it.
            // Trim also drops \r, and First throws if no line matches.
            return text.Split('\n').Select(line => line.Trim()).First(line => line.StartsWith(prefix, StringComparison.Ordinal)).Substring(prefix.Length);
        }

        private static void WriteIssues(string path, params GeneralPlanReviewIssueRecord[] issues)
        {
            using (var stream = File.Create(path))
            {
                // Writes the list in the same shape that ReadIssues reads back.
                new DataContractJsonSerializer(typeof(List<GeneralPlanReviewIssueRecord>)).WriteObject(stream, issues.ToList());
            }
        }

        private static List<GeneralPlanReviewIssueRecord> ReadIssues(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (List<GeneralPlanReviewIssueRecord>)new DataContractJsonSerializer(typeof(List<GeneralPlanReviewIssueRecord>)).ReadObject(stream);
            }
        }

        /// <summary>
        /// A runtime data folder of its own for one test.
        /// </summary>
        private sealed class RuntimeFolder : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so the previous value is
            /// captured before it is overwritten, and Directory is already set by then.
            /// </summary>
            private readonly string _oldRuntime = Environment.GetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR");

            public RuntimeFolder()
            {
                Environment.SetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR", Directory);
            }

            /// <summary>
            /// The GUID in N format is 32 hex digits without hyphens, giving each test its own
            /// folder name.
            /// </summary>
            public string Directory { get; } = Path.Combine(Path.GetTempPath(), "bribevo-generalplan-" + Guid.NewGuid().ToString("N"));

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR", _oldRuntime);
                // System.IO is written out because the Directory property hides that class here. A
                // recursive delete throws if the folder was never created.
                System.IO.Directory.Delete(Directory, true);
            }
        }

        /// <summary>
        /// A saved drawing with scripted answers, recorded messages and a fixed layer table; it
        /// has no entities.
        /// </summary>
        private sealed class TestEnvironment : ICadHostEnvironment, ICadMessageService, ICadInputService, ICadLayerService, ICadSelectionService
        {
            /// <summary>
            /// PromptForString dequeues the answers in order, and once the queue is empty every
            /// prompt gets null.
            /// </summary>
            public Queue<string> Answers { get; } = new Queue<string>();
            public List<string> Messages { get; } = new List<string>();
            public List<CadLayerSnapshot> Layers { get; } = new List<CadLayerSnapshot>();

            /// <summary>
            /// Drawing keys start with this platform, as the project-standard test checks.
            /// </summary>
            public HostCadPlatform Platform => HostCadPlatform.AutoCad;
            public string HostVersion => "test";
            public string CurrentDrawingPath => Path.Combine(Path.GetTempPath(), "site.dwg");
            public string CurrentDrawingName => "site.dwg";
            public ICadCommandExecutor CommandExecutor => null;
            public ICadMessageService MessageService => this;
            public ICadLayerService LayerService => this;
            public ICadSelectionService SelectionService => this;
            public ICadDraftingService DraftingService => null;
            public ICadInputService InputService => this;

            /// <summary>
            /// Messages are kept in order, and tests read the last one or the single one.
            /// </summary>
            public void WriteMessage(string message) => Messages.Add(message);
            public string PromptForString(string promptMessage) => Answers.Count > 0 ? Answers.Dequeue() : null;

            public void OpenNativeLayerManager() { }
            public IReadOnlyList<CadLayerSnapshot> GetLayers() => Layers;
            /// <summary>
            /// The used layer names come from the IsUsed flags of Layers.
            /// </summary>
            public IReadOnlyCollection<string> GetUsedLayerNames() => Layers.Where(item => item.IsUsed).Select(item => item.Name).ToList();
            /// <summary>
            /// Calls that would change layers do nothing and return 0 or false.
            /// </summary>
            public int EnsureLayers(IEnumerable<CadLayerDefinition> definitions) => 0;
            public bool EnsureLayer(CadLayerDefinition definition) => false;
            public string GetCurrentLayer() => "0";
            public bool SetCurrentLayer(string layerName) => false;
            public int SetLayerLocked(IEnumerable<string> layerNames, bool locked) => 0;
            public int DeleteUnusedLayers(IEnumerable<string> protectedLayerNames) => 0;
            public bool TurnOffLayer(string layerName) => false;
            public bool IsolateLayer(string layerName) => false;
            public int TurnOnAllLayers() => 0;

            /// <summary>
            /// Selection calls return null or an empty list, matching a drawing with no entities.
            /// </summary>
            public string PromptForEntityLayerName(string promptMessage) => null;
            public CadSelectedEntityInfo PromptForEntityInfo(string promptMessage) => null;
            public CadSelectedEntityInfo PromptForTextInfo(string promptMessage, bool allowMultipleSelection) => null;
            public IReadOnlyList<CadSelectedEntityInfo> GetEntityInfosByLayer(string layerName) => Array.Empty<CadSelectedEntityInfo>();
            public CadSelectedEntityInfo GetEntityInfoByHandle(string handle) => null;
        }
    }
}
