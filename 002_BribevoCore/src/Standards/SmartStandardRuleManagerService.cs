using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Standards
{
    /// <summary>
    /// Back end of the rule manager dialog and of the general-plan distance review. Rule files
    /// live in the runtime "standards" folder; rule_lib.db is maintained through
    /// SmartStandardRuleDatabaseService and SiteDb.db is read through
    /// SmartGeneralPlanDistanceRuleQueryService. The library is prepared before it is read. Write
    /// methods return the message to show; refused input is reported in that message, not thrown.
    /// </summary>
    public sealed class SmartStandardRuleManagerService
    {
        private const string ManualDocumentPrefix = "manual_rules_";
        private readonly SmartStandardRuntimeService _runtimeService;

        /// <summary>
        /// A null runtime service is replaced by a new one for the environment.
        /// </summary>
        public SmartStandardRuleManagerService(ICadHostEnvironment environment, SmartStandardRuntimeService runtimeService)
        {
            if (environment == null)
            {
                throw new ArgumentNullException(nameof(environment));
            }

            _runtimeService = runtimeService ?? new SmartStandardRuntimeService(environment);
        }

        public string InitializeRuleLibrary()
        {
            return _runtimeService.InitializeRuleLibrary();
        }

        public string GetRuntimeDirectory()
        {
            return _runtimeService.GetRuleRuntimeDirectory();
        }

        public string BuildStatusSummary()
        {
            return _runtimeService.BuildRuleLibraryStatus() + Environment.NewLine + Environment.NewLine + _runtimeService.BuildProjectStandardStatus();
        }

        /// <summary>
        /// Overview lists rule_lib.db, the GB51283 JSON and text files and every category's manual
        /// clause file. Another category lists its own files, its manual clause file
        /// (manual_rules_{Category}.txt, created on first append or save) and rule_lib.db last.
        /// </summary>
        public IReadOnlyList<SmartStandardRuleDocumentDefinition> GetDocuments(SmartStandardCategory category)
        {
            var database = new SmartStandardRuleDocumentDefinition(SmartStandardRuntimeService.DefaultDbFileName, "规则库数据库 rule_lib.db", SmartStandardCategory.Overview, false, false);
            var fineChem = new[]
            {
                new SmartStandardRuleDocumentDefinition(SmartStandardRuntimeService.FineChemJsonFileName, "GB51283-2020 表4.2.9 规则数据 (JSON)", SmartStandardCategory.FineChem, true, false),
                new SmartStandardRuleDocumentDefinition(SmartStandardRuntimeService.FineChemTextFileName, "GB51283-2020 表4.2.9 审图规则", SmartStandardCategory.FineChem, true, false)
            };
            var categories = Enum.GetValues(typeof(SmartStandardCategory)).Cast<SmartStandardCategory>().Where(item => item != SmartStandardCategory.Overview);
            if (category == SmartStandardCategory.Overview)
            {
                return new[] { database }.Concat(fineChem).Concat(categories.Select(ManualDocument)).ToList();
            }

            return fineChem.Where(item => item.Category == category).Concat(new[] { ManualDocument(category), database }).ToList();
        }

        public bool IsDatabaseDocument(SmartStandardRuleDocumentDefinition document)
        {
            return document != null && string.Equals(document.FileName, SmartStandardRuntimeService.DefaultDbFileName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A file's text (empty when it does not exist yet), or for rule_lib.db the category
        /// summary with the list of standards. pathSummary is the file path, marked when the file
        /// is missing.
        /// </summary>
        public string LoadDocumentContent(SmartStandardRuleDocumentDefinition document, SmartStandardCategory category, out string pathSummary)
        {
            pathSummary = string.Empty;
            if (document == null)
            {
                return string.Empty;
            }

            _runtimeService.EnsureRuleLibraryReady();
            var path = GetDocumentPath(document);
            if (IsDatabaseDocument(document))
            {
                pathSummary = path;
                var builder = new StringBuilder(_runtimeService.BuildCategorySummary(category));
                var standards = RuleDatabase().GetStandards();
                builder.AppendLine().AppendLine().AppendLine("标准主表 (" + standards.Count + ")");
                foreach (var standard in standards)
                {
                    builder.AppendLine("- " + standard + " | 条文 " + standard.ClauseCount + " | 强条 " + standard.MandatoryCount);
                }

                return builder.ToString().TrimEnd();
            }

            pathSummary = File.Exists(path) ? path : path + " (尚未创建)";
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : string.Empty;
        }

        /// <summary>
        /// Drops a byte-order mark and gives every line break as CR LF, which the WinForms text
        /// box needs.
        /// </summary>
        public string NormalizeDocumentContentForDisplay(SmartStandardRuleDocumentDefinition document, string content)
        {
            if (document == null || string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }

            return content.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
        }

        /// <summary>
        /// For rule_lib.db, every clause as "[standard] clause title"; for the JSON file, each rule
        /// with its required distance; for a text file, its "[...]", numbered and "-" lines. Empty
        /// when there is nothing to list or the JSON does not parse.
        /// </summary>
        public string BuildRuleClausePreview(SmartStandardRuleDocumentDefinition document, SmartStandardCategory category, string displayText)
        {
            if (document == null)
            {
                return string.Empty;
            }

            var lines = new List<string>();
            if (IsDatabaseDocument(document))
            {
                var database = RuleDatabase();
                foreach (var standard in database.GetStandards().Where(item => item.ClauseCount > 0))
                {
                    lines.AddRange(database.GetClauses(standard.StandardId, null, false)
                        .Select(clause => "[" + standard.StandardCode + "] " + clause.ClauseId + " " + clause.ClauseTitle + (clause.IsMandatory ? " (强条)" : string.Empty)));
                }
            }
            else if (document.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var root = new JavaScriptSerializer().DeserializeObject(displayText ?? string.Empty) as IDictionary<string, object>;
                    if (root != null && root.TryGetValue("rules", out var rules) && rules is IEnumerable items)
                    {
                        lines.AddRange(items.OfType<IDictionary<string, object>>()
                            .Select(rule => Value(rule, "ruleCode") + " " + Value(rule, "name") + ": " + Value(rule, "requiredMeters") + "m"));
                    }
                }
                catch (ArgumentException)
                {
                    // Text being edited may not be valid JSON; the preview is then left empty.
                }
            }
            else
            {
                lines.AddRange((displayText ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                    .Select(line => line.Trim())
                    .Where(line => line.StartsWith("[") || line.StartsWith("-") || (line.Length > 1 && char.IsDigit(line[0]) && line.TrimStart("0123456789".ToCharArray()).StartsWith("."))));
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Overwrites an editable rule file with the text, as UTF-8 with a byte-order mark like the
        /// runtime's own files. rule_lib.db and read-only files are refused.
        /// </summary>
        public string SaveDocumentContent(SmartStandardRuleDocumentDefinition document, string content)
        {
            var refusal = RefuseFileWrite(document, "覆盖");
            if (refusal != null)
            {
                return refusal;
            }

            var path = GetDocumentPath(document);
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
            File.WriteAllText(path, content ?? string.Empty, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            return "已保存规则文件: " + path;
        }

        /// <summary>
        /// Appends "[code] title" (either part left out when blank), the body and "审图说明:
        /// explanation" as a block at the end of an editable text rule file. updatedContent is the
        /// new file text, or empty when the append is refused (no document, rule_lib.db, read-only,
        /// not a .txt file, or a blank body).
        /// </summary>
        public string AppendClause(SmartStandardRuleDocumentDefinition document, string code, string title, string body, string explanation, out string updatedContent)
        {
            updatedContent = string.Empty;
            var refusal = RefuseFileWrite(document, "追加条文");
            if (refusal != null)
            {
                return refusal;
            }

            if (!document.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                return "只有文本规则文件可以追加条文。";
            }

            if (string.IsNullOrWhiteSpace(body))
            {
                return "条文内容不能为空。";
            }

            _runtimeService.EnsureRuleLibraryReady();
            var path = GetDocumentPath(document);
            var existing = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF').TrimEnd() : string.Empty;
            var builder = new StringBuilder(existing);
            if (existing.Length > 0)
            {
                builder.AppendLine().AppendLine();
            }

            var clauseCode = (code ?? string.Empty).Trim();
            var header = ((clauseCode.Length > 0 ? "[" + clauseCode + "] " : string.Empty) + (title ?? string.Empty).Trim()).TrimEnd();
            if (header.Length > 0)
            {
                builder.AppendLine(header);
            }

            builder.AppendLine(body.Trim());
            if (!string.IsNullOrWhiteSpace(explanation))
            {
                builder.AppendLine("审图说明: " + explanation.Trim());
            }

            updatedContent = builder.ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
            File.WriteAllText(path, updatedContent, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            return "已追加条文到: " + path;
        }

        /// <summary>
        /// rule_lib.db has no category column, so every category lists the whole library.
        /// </summary>
        public IReadOnlyList<SmartStandardRuleDbStandardRecord> GetDatabaseStandards(SmartStandardCategory category)
        {
            return RuleDatabase().GetStandards();
        }

        /// <summary>
        /// Null for a blank or unknown id.
        /// </summary>
        public SmartStandardRuleDbStandardRecord LoadDatabaseStandard(string standardId)
        {
            return string.IsNullOrWhiteSpace(standardId) ? null : RuleDatabase().GetStandard(standardId.Trim());
        }

        /// <summary>
        /// Saves the standard with trimmed id, code and name. A blank name is refused; a blank id
        /// takes the code, and both blank are refused. A blank ImportedAt is stamped now.
        /// </summary>
        public string UpsertDatabaseStandard(SmartStandardRuleDbStandardRecord record)
        {
            if (record == null)
            {
                return "没有可保存的标准。";
            }

            var name = (record.StandardName ?? string.Empty).Trim();
            var code = (record.StandardCode ?? string.Empty).Trim();
            var id = string.IsNullOrWhiteSpace(record.StandardId) ? code : record.StandardId.Trim();
            if (name.Length == 0)
            {
                return "标准名称不能为空。";
            }

            if (id.Length == 0)
            {
                return "StandardId 和标准代码不能同时为空。";
            }

            var saved = new SmartStandardRuleDbStandardRecord
            {
                StandardId = id,
                StandardCode = code,
                StandardName = name,
                MarkdownText = record.MarkdownText ?? string.Empty,
                SourceJsonName = record.SourceJsonName ?? string.Empty,
                SourceMarkdownName = record.SourceMarkdownName ?? string.Empty,
                SourceFolderPath = record.SourceFolderPath ?? string.Empty,
                SourceJsonPath = record.SourceJsonPath ?? string.Empty,
                SourceMarkdownPath = record.SourceMarkdownPath ?? string.Empty,
                SourceFingerprint = record.SourceFingerprint ?? string.Empty,
                SourceUpdatedAt = record.SourceUpdatedAt ?? string.Empty,
                ImageCount = record.ImageCount,
                ImportedAt = string.IsNullOrWhiteSpace(record.ImportedAt) ? Now() : record.ImportedAt.Trim()
            };
            RuleDatabase().UpsertStandard(saved);
            return "已保存标准: " + saved;
        }

        /// <summary>
        /// Deletes the standard with its clauses and table assets.
        /// </summary>
        public string DeleteDatabaseStandard(string standardId)
        {
            if (string.IsNullOrWhiteSpace(standardId))
            {
                return "请先选择标准。";
            }

            return RuleDatabase().DeleteStandard(standardId.Trim()) > 0
                ? "已删除标准: " + standardId.Trim()
                : "未找到标准: " + standardId.Trim();
        }

        /// <summary>
        /// Empty for a blank standard id.
        /// </summary>
        public IReadOnlyList<SmartStandardRuleDbClauseRecord> GetDatabaseClauses(string standardId, string keyword, bool mandatoryOnly)
        {
            return string.IsNullOrWhiteSpace(standardId)
                ? Array.Empty<SmartStandardRuleDbClauseRecord>()
                : RuleDatabase().GetClauses(standardId.Trim(), keyword, mandatoryOnly);
        }

        /// <summary>
        /// Saves the clause under its standard, keyed by the trimmed clause id. A blank or unknown
        /// standard and a blank clause id are refused.
        /// </summary>
        public string UpsertDatabaseClause(SmartStandardRuleDbClauseRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.StandardId))
            {
                return "请先选择标准。";
            }

            if (string.IsNullOrWhiteSpace(record.ClauseId))
            {
                return "条文号不能为空。";
            }

            var database = RuleDatabase();
            record.StandardId = record.StandardId.Trim();
            record.ClauseId = record.ClauseId.Trim();
            if (database.GetStandard(record.StandardId) == null)
            {
                return "未找到标准: " + record.StandardId;
            }

            database.UpsertClause(record);
            return "已保存条文: " + record.ClauseId;
        }

        public string DeleteDatabaseClauses(string standardId, List<string> clauseIds)
        {
            if (string.IsNullOrWhiteSpace(standardId))
            {
                return "请先选择标准。";
            }

            var ids = (clauseIds ?? new List<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).ToList();
            if (ids.Count == 0)
            {
                return "请先勾选或选中条文。";
            }

            return "已删除条文 " + RuleDatabase().DeleteClauses(standardId.Trim(), ids) + " 条。";
        }

        /// <summary>
        /// Empty for a blank standard id.
        /// </summary>
        public IReadOnlyList<SmartStandardRuleDbTableAssetRecord> GetDatabaseTableAssets(string standardId, string keyword)
        {
            return string.IsNullOrWhiteSpace(standardId)
                ? Array.Empty<SmartStandardRuleDbTableAssetRecord>()
                : RuleDatabase().GetTableAssets(standardId.Trim(), keyword);
        }

        /// <summary>
        /// Empty when either key is blank.
        /// </summary>
        public IReadOnlyList<SmartStandardRuleDbTableCellRecord> GetDatabaseTableCells(string standardId, string tableKey)
        {
            return string.IsNullOrWhiteSpace(standardId) || string.IsNullOrWhiteSpace(tableKey)
                ? Array.Empty<SmartStandardRuleDbTableCellRecord>()
                : RuleDatabase().GetTableCells(standardId.Trim(), tableKey.Trim());
        }

        /// <summary>
        /// Saves the asset and replaces its cells with the given list. A blank or unknown standard
        /// and a blank TableKey are refused; a blank ImportedAt is stamped now.
        /// </summary>
        public string UpsertDatabaseTableAsset(SmartStandardRuleDbTableAssetRecord asset, List<SmartStandardRuleDbTableCellRecord> cells)
        {
            if (asset == null || string.IsNullOrWhiteSpace(asset.StandardId))
            {
                return "请先选择标准。";
            }

            if (string.IsNullOrWhiteSpace(asset.TableKey))
            {
                return "TableKey 不能为空。";
            }

            var database = RuleDatabase();
            asset.StandardId = asset.StandardId.Trim();
            asset.TableKey = asset.TableKey.Trim();
            if (database.GetStandard(asset.StandardId) == null)
            {
                return "未找到标准: " + asset.StandardId;
            }

            if (string.IsNullOrWhiteSpace(asset.ImportedAt))
            {
                asset.ImportedAt = Now();
            }

            var cellList = (cells ?? new List<SmartStandardRuleDbTableCellRecord>()).Where(item => item != null).ToList();
            database.UpsertTableAsset(asset, cellList);
            return "已保存表格: " + asset.TableKey + " (单元格 " + cellList.Count + " 个)";
        }

        public string DeleteDatabaseTableAsset(string standardId, string tableKey)
        {
            if (string.IsNullOrWhiteSpace(standardId) || string.IsNullOrWhiteSpace(tableKey))
            {
                return "请先选择表格资产。";
            }

            return RuleDatabase().DeleteTableAsset(standardId.Trim(), tableKey.Trim()) > 0
                ? "已删除表格: " + tableKey.Trim()
                : "未找到表格: " + tableKey.Trim();
        }

        /// <summary>
        /// The project standards listed in SiteDb.db.
        /// </summary>
        public IEnumerable<SmartStandardSelectionItem> GetDistanceReviewSelectionItems()
        {
            return SiteDatabase().GetSelectionItems();
        }

        /// <summary>
        /// Fire-distance rules of the selected standards that apply between the two objects; see
        /// SmartGeneralPlanDistanceRuleQueryService.ResolveFireDistanceRules.
        /// </summary>
        public IEnumerable<SmartGeneralPlanDistanceRuleMatch> ResolveFireDistanceRules(
            SmartGeneralPlanDistanceRuleProfile profileA,
            SmartGeneralPlanDistanceRuleProfile profileB,
            List<string> selectedStandardIds)
        {
            return SiteDatabase().ResolveFireDistanceRules(profileA, profileB, selectedStandardIds);
        }

        private SmartStandardRuleDatabaseService RuleDatabase()
        {
            _runtimeService.EnsureRuleLibraryReady();
            return new SmartStandardRuleDatabaseService(_runtimeService.GetRuleDatabasePath());
        }

        /// <summary>
        /// The library is only prepared when SiteDb.db is missing, because the review asks once per
        /// pair of objects.
        /// </summary>
        private SmartGeneralPlanDistanceRuleQueryService SiteDatabase()
        {
            var path = _runtimeService.GetSiteDatabasePath();
            if (!File.Exists(path))
            {
                _runtimeService.EnsureRuleLibraryReady();
            }

            return new SmartGeneralPlanDistanceRuleQueryService(path);
        }

        /// <summary>
        /// Null when the file may be written; otherwise the message saying why not.
        /// </summary>
        private string RefuseFileWrite(SmartStandardRuleDocumentDefinition document, string action)
        {
            if (document == null)
            {
                return "请先选择规则文件。";
            }

            if (IsDatabaseDocument(document))
            {
                return "rule_lib.db 请在“标准主表/条文库/表格资产”页签中维护。";
            }

            return document.IsEditable ? null : "当前规则文件为只读预览，不能" + action + "。";
        }

        private string GetDocumentPath(SmartStandardRuleDocumentDefinition document)
        {
            return Path.Combine(_runtimeService.GetRuleRuntimeDirectory(), document.FileName);
        }

        private static SmartStandardRuleDocumentDefinition ManualDocument(SmartStandardCategory category)
        {
            return new SmartStandardRuleDocumentDefinition(ManualDocumentPrefix + category + ".txt", SmartStandardRuntimeService.GetCategoryTitle(category) + " 手工条文", category, true, true);
        }

        private static string Value(IDictionary<string, object> item, string key)
        {
            return item.TryGetValue(key, out var value) ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;
        }

        private static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
