using System;
using System.IO;
using Bribevo.Core.Windows;
using Xunit;

namespace Bribevo.Tests
{
    public class SmartWindowRuleTests
    {
        /// <summary>
        /// The fields of a window row that the template bridge reads and writes by name.
        /// </summary>
        private sealed class Row
        {
            public string WinNo { get; set; } = "C1";
            public string WindowStyle { get; set; } = "双开";
            public string OpenMode { get; set; } = "推拉";
            public string HasTransom { get; set; } = "否";
            public double HoleW { get; set; } = 500;
            public double HoleH { get; set; } = 500;
            public string TemplateBindID { get; set; } = string.Empty;
            public string TemplateId { get; set; } = string.Empty;
            public string SourceBlockHandles { get; set; } = string.Empty;
        }

        [Fact]
        public void ABoundTemplateWinsThenTheRuleUnlessTheRowIsTiedToABlock()
        {
            Environment.SetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR", Path.Combine(Path.GetTempPath(), "bribevo-tests", Guid.NewGuid().ToString("N")));
            var library = new WindowTemplateLibraryService();

            var ruleId = library.FindByRule("双开", "推拉", "否").TemplateId;

            // An unbound row is matched by its style, opening and transom only with the fallback.
            var unbound = new Row();
            Assert.False(WindowTemplateRuntimeBridge.TryApplyBoundOrMatchedTemplate(unbound, library, false));
            Assert.True(WindowTemplateRuntimeBridge.TryApplyBoundOrMatchedTemplate(unbound, library, true));
            Assert.Equal(ruleId, unbound.TemplateBindID);

            // A bound template wins over the row's own rule and rewrites it.
            var bound = new Row { TemplateBindID = "builtin_quad_casement_50" };
            Assert.True(WindowTemplateRuntimeBridge.TryApplyBoundOrMatchedTemplate(bound, library, false));
            Assert.Equal("四开平开", bound.WindowStyle + bound.OpenMode);

            // A binding to a template that is gone is repaired by rule, fallback or not.
            var dangling = new Row { TemplateBindID = "missing" };
            Assert.True(WindowTemplateRuntimeBridge.TryApplyBoundOrMatchedTemplate(dangling, library, false));
            Assert.Equal(ruleId, dangling.TemplateBindID);

            // A row tied to a block in the drawing is never matched by rule.
            var tied = new Row { SourceBlockHandles = "2A" };
            Assert.False(WindowTemplateRuntimeBridge.TryApplyBoundOrMatchedTemplate(tied, library, true));
            Assert.Equal(string.Empty, tied.TemplateBindID);
        }

        [Fact]
        public void AnUnreadableLibraryFileIsNotReplacedWhenATemplateIsAdded()
        {
            var directory = Path.Combine(Path.GetTempPath(), "bribevo-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR", directory);
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "bribevo-window-template-library.json");
            const string halfWritten = "[{\"TemplateId\":\"mine\",\"TemplateName\":\"我的母版\"";
            File.WriteAllText(path, halfWritten);
            var library = new WindowTemplateLibraryService();

            // The built-ins are still there to read, but the file that could not be read is kept.
            Assert.NotNull(library.FindByRule("双开", "推拉", "否"));
            Assert.Throws<IOException>(() => library.Upsert(new WindowTemplateLibraryEntry { TemplateName = "新母版" }, true));
            Assert.Equal(halfWritten, File.ReadAllText(path));
        }
    }
}
