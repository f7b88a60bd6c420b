/*
 * Tests the title-block rules from two sides: how SmartPrintRuleService.Sort orders frame records
 * for each order mode, and how TitleBlockExtractionStoreService saves, reloads and fills in
 * records. The store tests write to a JSON file that only that test uses, then read it back
 * through a new instance. They expect records to be replaced by handle, or by drawing number when
 * the handle is blank. They expect blank fields to be filled only when exactly one stored record
 * matches. Every record is built by Frame, so all positions are the centres of 100x100 boxes.
 */
using System;
using System.IO;
using System.Linq;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;
using Xunit;

namespace Bribevo.Tests
{
    public class TitleBlockRuleTests
    {
        [Fact]
        public void OrderModesSweepTheGridOrFollowTheDrawingNumber()
        {
            // 100x100 frames on a 2x2 grid; Y grows upwards, so a and b are the top row.
            var records = new[]
            {
                Frame("c", 0, 0, "A-2", "Plan"),
                Frame("a", 0, 200, "A-10", "Plan"),
                Frame("d", 200, 0, string.Empty, string.Empty),
                Frame("b", 200, 200, "A-2", "Section")
            };
            var rules = new SmartPrintRuleService();
            // Joins the handles of the sorted records into one string, so each assertion checks
            // the whole order at once; "abcd" means a, b, c, d.
            Func<SmartPrintOrderMode, string> order = mode => string.Concat(rules.Sort(records, mode).Select(item => item.FrameHandle));

            Assert.Equal("abcd", order(SmartPrintOrderMode.TopToBottomLeftToRight));
            Assert.Equal("dcba", order(SmartPrintOrderMode.BottomToTopRightToLeft));
            // The right column comes first, top before bottom: b and d sit at x=200, then a and c
            // at x=0.
            Assert.Equal("bdac", order(SmartPrintOrderMode.RightToLeftTopToBottom));
            // The expected order puts a (A-10) ahead of b and c (A-2), and d, whose number and
            // name are blank, last.
            Assert.Equal("abcd", order(SmartPrintOrderMode.ByFrameName));
            Assert.Equal("dcba", order(SmartPrintOrderMode.BusinessRule));
            // Expects the input order, c, a, d, b, unchanged.
            Assert.Equal("cadb", order(SmartPrintOrderMode.CadOrder));
            // Asserts that WindowSelection and Window are equal values of the range enum.
            Assert.Equal(SmartPrintRangeMode.WindowSelection, SmartPrintRangeMode.Window);
        }

        [Fact]
        public void StoreReplacesByHandleThenByNumberAndKeepsNewestLast()
        {
            // Each run gets a new file name under the temp folder; the "N" format writes the GUID
            // as 32 hex digits without hyphens.
            var path = Path.Combine(Path.GetTempPath(), "titleblock-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                var store = new TitleBlockExtractionStoreService(path);
                // A store whose file does not exist yet loads as empty.
                Assert.Empty(store.LoadRecords());

                store.SaveRecords(new[] { Frame("H1", 0, 0, "A-1", "Plan"), Frame("H2", 200, 0, "A-2", "Section") }, "H1");
                // This has the same handle H1, so it replaces the first H1 instead of adding a
                // third record.
                store.SaveRecords(new[] { Frame("H1", 0, 0, "A-1", "Plan revised") }, "H1");
                // With no handle, the match falls to drawing number A-2, which replaces H2; the
                // expected load order puts this newest record last.
                var status = store.SaveRecords(new[] { Frame(string.Empty, 0, 0, "A-2", "Section", "S2") }, null);

                Assert.StartsWith(path, status);
                Assert.Contains("库内共 2 条", status);
                // A second instance on the same path shows that the records were written to the
                // file, not only held in memory.
                var loaded = new TitleBlockExtractionStoreService(path).LoadRecords();
                Assert.Equal(new[] { "H1", string.Empty }, loaded.Select(item => item.FrameHandle).ToArray());
                Assert.Equal("Plan revised", loaded[0].DrawingName);
                // H1 was centred at x=0, so its box runs to 0+50=50, and the point survives the
                // save and reload.
                Assert.Equal(50, loaded[0].MaxPoint.X);
                Assert.Equal("S2", loaded[1].SingleName);
            }
            finally
            {
                // This runs even when an assertion throws, so no temp file is left behind.
                File.Delete(path);
            }
        }

        [Fact]
        public void EnrichFillsOnlyBlankFieldsFromAnUnambiguousMatch()
        {
            var path = Path.Combine(Path.GetTempPath(), "titleblock-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                var store = new TitleBlockExtractionStoreService(path);
                store.SaveRecords(new[]
                {
                    Frame("H1", 0, 0, "A-1", "Plan", "S1"),
                    Frame("H2", 200, 0, "A-2", "Section", "S2"),
                    Frame("H3", 400, 0, "A-3", "Detail 1", "S3"),
                    Frame("H4", 600, 0, "A-3", "Detail 2", "S3")
                }, null);
                var byHandle = Frame("H1", 0, 0, string.Empty, "Own name");
                // Handle X9 is not in the store, so only drawing number A-2 can match, and it
                // matches H2.
                var byNumber = Frame("X9", 0, 0, "A-2", string.Empty);
                // A-3 is shared by H3 and H4, so the match is ambiguous and the blanks are
                // expected to stay empty.
                var ambiguous = Frame(string.Empty, 0, 0, "A-3", string.Empty);

                store.EnrichRecords(new[] { byHandle, byNumber, ambiguous }.ToList());

                // DrawingName was already set, so it keeps "Own name"; only the blank number and
                // single name are copied from H1.
                Assert.Equal(new[] { "A-1", "Own name", "S1" }, new[] { byHandle.DrawingNo, byHandle.DrawingName, byHandle.SingleName });
                Assert.Equal(new[] { "A-2", "Section", "S2" }, new[] { byNumber.DrawingNo, byNumber.DrawingName, byNumber.SingleName });
                Assert.Equal(string.Empty, ambiguous.DrawingName + ambiguous.SingleName);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Builds a record whose frame is a 100x100 box centred on (x, y); for example x=200, y=0
        /// gives corners (150,-50) and (250,50).
        /// </summary>
        private static SmartPrintRecord Frame(string handle, double x, double y, string drawingNo, string drawingName, string singleName = "")
        {
            return new SmartPrintRecord
            {
                FrameHandle = handle,
                DrawingNo = drawingNo,
                DrawingName = drawingName,
                SingleName = singleName,
                MinPoint = new CadPoint(x - 50, y - 50),
                MaxPoint = new CadPoint(x + 50, y + 50)
            };
        }
    }
}
