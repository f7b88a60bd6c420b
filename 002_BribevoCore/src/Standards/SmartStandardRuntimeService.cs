/*
 * Keeps a local standards folder under the runtime data directory supplied with rule files, and
 * builds Chinese status text about it and about the current drawing's project preferences.
 * BuildCategorySummary and BuildRuleLibraryStatus first call EnsureRuleLibraryReady, which copies
 * embedded resources without replacing local databases and then creates any default file still
 * missing. InitializeRuleLibrary instead forces every embedded resource over the local copy before
 * the same default pass. Default content comes from one fixed list of standard seeds, which fills
 * rule_lib.db and SiteDb.db, each inside its own transaction, so seed ids, clause ids and the
 * fire-distance rule table must stay in step. Project status reads preference records through a
 * per-drawing key built by BuildDrawingKey from the host platform, the normalized drawing path and
 * the drawing name.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.GeneralPlan;
using Bribevo.Core.Printing;

namespace Bribevo.Core.Standards
{
    /// <summary>
    /// The only instance state is the host environment and a preference store, and neither is
    /// cached between calls, so every method reads the file system and the store again. Most
    /// helpers are static and depend only on their arguments and the fixed constants.
    /// </summary>
    public sealed class SmartStandardRuntimeService
    {
        /// <summary>
        /// Supplies the platform, the current drawing name and the current drawing path. These
        /// appear in the summary header and are the inputs to the per-drawing preference key.
        /// </summary>
        private readonly ICadHostEnvironment _environment;
        /// <summary>
        /// Embedded resources are found by this prefix plus the bare file name, compared without
        /// regard to case. For example, SiteDb.db is looked up as
        /// "Bribevo.Core.Assets.Standards.SiteDb.db".
        /// </summary>
        private const string BundledRuleResourcePrefix = "Bribevo.Core.Assets.Standards.";
        internal const string DefaultDbFileName = "rule_lib.db";
        /// <summary>
        /// The JSON and text names are also written into the SourceJsonName and SourceMarkdownName
        /// columns of the two seeded standards that carry clauses. Renaming these constants changes
        /// what those rows record.
        /// </summary>
        internal const string FineChemJsonFileName = "GB51283-2020_4.2.9_rules_data.json";
        internal const string FineChemTextFileName = "GB51283-2020_表4.2.9_审图规则_Codex.txt";
        private const string GeneralPlanSchemaFileName = "general_plan_compliance_schema.sql";
        private const string SiteDbFileName = "SiteDb.db";
        private const string SiteDbBackupFileName = "SiteDb.before_remove_non_distance_gb50016_20260629_113014.db";
        /// <summary>
        /// Used only for reading here, through LoadAll for the history list and LoadByDrawing for
        /// the current drawing.
        /// </summary>
        private readonly GeneralPlanPreferenceStore _preferenceStore = new GeneralPlanPreferenceStore();

        public SmartStandardRuntimeService(ICadHostEnvironment environment)
        {
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        }

        public string BuildCategorySummary(SmartStandardCategory category)
        {
            // Repairs the folder first, so the file status section below describes the folder
            // after missing files have been restored.
            EnsureRuleLibraryReady();

            var builder = new StringBuilder();
            builder.AppendLine("智慧规范分类摘要");
            builder.AppendLine("当前分类: " + GetCategoryTitle(category));
            builder.AppendLine("宿主平台: " + _environment.Platform);
            // SafeValue trims the drawing name and replaces a null or blank name with the
            // placeholder text.
            builder.AppendLine("当前图纸: " + SafeValue(_environment.CurrentDrawingName, "(未打开图纸)"));
            builder.AppendLine("----------------------------------------");
            builder.AppendLine(GetCategoryDescription(category));
            builder.AppendLine();
            builder.AppendLine("规则库文件状态");
            builder.AppendLine(BuildRuleLibraryStatusCore());
            builder.AppendLine();
            builder.AppendLine("项目标准关联状态");
            builder.AppendLine(BuildProjectStandardStatusCore());
            // TrimEnd drops the newline that the last AppendLine leaves behind, so callers can
            // join this text with other lines without getting a blank line.
            return builder.ToString().TrimEnd();
        }

        public string InitializeRuleLibrary()
        {
            // A forced overwrite also replaces the local rule_lib.db and SiteDb.db whenever they
            // are embedded, so rules edited locally in those databases are lost. The default pass
            // afterwards only adds files that the assembly did not supply.
            var targetDirectory = GetRuleRuntimeDirectory();
            Directory.CreateDirectory(targetDirectory);

            var copied = ExtractBundledRuleFiles(targetDirectory, forceOverwrite: true);
            // The default pass runs after extraction, so a database just copied from the assembly
            // already exists and is not replaced by a generated one.
            var seeded = EnsureDefaultRuleFiles(targetDirectory);
            var builder = new StringBuilder();
            builder.AppendLine("规则库初始化完成");
            builder.AppendLine("目标目录: " + targetDirectory);
            builder.AppendLine("内嵌文件释放数: " + copied.Count);
            foreach (var item in copied)
            {
                builder.AppendLine("- " + item);
            }

            builder.AppendLine("默认文件补齐数: " + seeded.Count);
            foreach (var item in seeded)
            {
                builder.AppendLine("+ " + item);
            }

            // Every embedded file is rewritten when forced, so this message appears only when the
            // assembly has none of the bundled resources and every default file is already
            // present.
            if (copied.Count == 0 && seeded.Count == 0)
            {
                builder.AppendLine("当前运行目录已包含完整规则库文件。");
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// This is idempotent and is called before every library report. It creates the runtime
        /// directory, restores bundled files that are missing or (databases aside) differ, and
        /// seeds missing defaults.
        /// </summary>
        public void EnsureRuleLibraryReady()
        {
            var targetDirectory = GetRuleRuntimeDirectory();
            Directory.CreateDirectory(targetDirectory);

            // The first pass is non-forced. It writes an embedded file only when it is missing or,
            // for files that are not databases, when its bytes differ.
            ExtractBundledRuleFiles(targetDirectory, forceOverwrite: false);
            // This checks only the three known names. On a first run without an embedded
            // rule_lib.db, none of them exists yet, so a second, forced pass rewrites every
            // embedded file, including an existing SiteDb.db.
            if (!GetKnownRuleFileNames().Any(fileName => File.Exists(Path.Combine(targetDirectory, fileName))))
            {
                ExtractBundledRuleFiles(targetDirectory, forceOverwrite: true);
            }

            // Defaults are created last, so embedded copies take priority over generated ones. A
            // file that neither source supplies still gets a generated version here.
            EnsureDefaultRuleFiles(targetDirectory);
        }

        public string BuildRuleLibraryStatus()
        {
            EnsureRuleLibraryReady();
            return "规则库状态" + Environment.NewLine + BuildRuleLibraryStatusCore();
        }

        public string BuildProjectStandardStatus()
        {
            // Unlike the other reports, this one does not touch the standards folder. It only
            // reads preference records.
            return "项目标准状态" + Environment.NewLine + BuildProjectStandardStatusCore();
        }

        private string BuildRuleLibraryStatusCore()
        {
            var directory = GetRuleRuntimeDirectory();
            var builder = new StringBuilder();
            builder.AppendLine("运行目录: " + directory);
            // Known files are listed before optional ones. Each line shows "missing", or the size
            // in bytes and the local last-write time.
            foreach (var fileName in GetKnownRuleFileNames().Concat(GetOptionalRuleFileNames()))
            {
                var path = Path.Combine(directory, fileName);
                if (!File.Exists(path))
                {
                    builder.AppendLine("- " + fileName + ": missing");
                    continue;
                }

                var info = new FileInfo(path);
                builder.AppendLine("- " + fileName + ": " + info.Length + " bytes, updated " + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
            }

            builder.AppendLine("来源: Bribevo.Core 内嵌标准资源");
            return builder.ToString().TrimEnd();
        }

        private string BuildProjectStandardStatusCore()
        {
            // All records feed the history count, while the current record comes from the drawing
            // key. With no drawing open, the current record is empty and every field shows
            // "(empty)".
            var records = _preferenceStore.LoadAll();
            var currentRecord = LoadCurrentPreference();
            var builder = new StringBuilder();
            builder.AppendLine("图纸键值: " + SafeValue(currentRecord.DrawingKey, "(empty)"));
            builder.AppendLine("项目名称: " + SafeValue(currentRecord.ProjectName, "(empty)"));
            builder.AppendLine("项目编号: " + SafeValue(currentRecord.ProjectKey, "(empty)"));
            builder.AppendLine("默认文字图层: " + SafeValue(currentRecord.PreferredTextLayer, "(empty)"));
            builder.AppendLine("已选规范摘要: " + SafeValue(currentRecord.StandardSummary, "(empty)"));
            // A default DateTime means the record was never stamped, so it is shown as empty
            // instead of as the year-one date.
            builder.AppendLine("最近更新时间: " + (currentRecord.UpdatedAt == default ? "(empty)" : currentRecord.UpdatedAt.ToString("yyyy-MM-dd HH:mm:ss")));
            builder.AppendLine("历史项目记录数: " + records.Count);
            // Lists at most the eight most recently updated records, newest first. The count above
            // still includes every record.
            foreach (var record in records.OrderByDescending(item => item.UpdatedAt).Take(8))
            {
                builder.AppendLine("- " + SafeValue(record.ProjectName, "(empty)") + " | " + SafeValue(record.ProjectKey, "(empty)") + " | " + SafeValue(record.StandardSummary, "(empty)"));
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns the names actually written, in bundled order. A name with no matching embedded
        /// resource is skipped and is not reported.
        /// </summary>
        private IReadOnlyList<string> ExtractBundledRuleFiles(string targetDirectory, bool forceOverwrite)
        {
            var copied = new List<string>();
            var assembly = typeof(SmartStandardRuntimeService).Assembly;
            foreach (var fileName in GetBundledRuleFileNames())
            {
                // A null or blank resource name means the assembly does not embed this file.
                var resourceName = FindBundledResourceName(assembly, fileName);
                if (string.IsNullOrWhiteSpace(resourceName))
                {
                    continue;
                }

                var targetPath = Path.Combine(targetDirectory, fileName);
                // In non-forced mode an existing bundled database is kept as is, so local rule
                // edits survive; other bundled files are restored when any byte differs.
                if (!ShouldWriteBundledFile(assembly, resourceName, targetPath, forceOverwrite))
                {
                    continue;
                }

                // The resource is opened a second time here because ShouldWriteBundledFile
                // consumed its own stream for the byte comparison.
                using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
                {
                    // If the stream cannot be opened, nothing is written and the name is not added
                    // to the result.
                    if (resourceStream == null)
                    {
                        continue;
                    }

                    // Callers have already created the target directory, so this only matters if
                    // this method is called on its own.
                    var directory = Path.GetDirectoryName(targetPath) ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // File.Create truncates an existing file, so a shorter resource leaves no old
                    // bytes at the end.
                    using (var fileStream = File.Create(targetPath))
                    {
                        resourceStream.CopyTo(fileStream);
                    }
                }

                copied.Add(fileName);
            }

            return copied;
        }

        /// <summary>
        /// Rewriting is needed when forced, when the target is missing, or, for files other than
        /// databases, when its bytes differ from the embedded resource. A missing resource stream
        /// means nothing can be written, so false is returned. The comparison reads both copies
        /// fully into memory.
        /// </summary>
        private static bool ShouldWriteBundledFile(Assembly assembly, string resourceName, string targetPath, bool forceOverwrite)
        {
            if (forceOverwrite || !File.Exists(targetPath))
            {
                return true;
            }

            // The extension comparison ignores case. SiteDb.db and rule_lib.db are therefore kept
            // once they exist, while the .sql schema falls through to the byte comparison.
            if (string.Equals(Path.GetExtension(targetPath), ".db", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
            {
                if (resourceStream == null)
                {
                    return false;
                }

                var resourceBytes = ReadAllBytes(resourceStream);
                var fileBytes = File.ReadAllBytes(targetPath);
                // SequenceEqual compares length and then each byte, so a difference in line
                // endings or byte order mark alone is enough to trigger a rewrite.
                return !resourceBytes.SequenceEqual(fileBytes);
            }
        }

        private static string FindBundledResourceName(Assembly assembly, string fileName)
        {
            // The names are compared exactly, apart from case, so a resource stored under another
            // folder path is not found.
            var expected = BundledRuleResourcePrefix + fileName;
            return assembly.GetManifestResourceNames()
                .FirstOrDefault(name => string.Equals(name, expected, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each default is created only when its file is missing, with one exception for the text
        /// file below. The returned list names every file written here.
        /// </summary>
        private IReadOnlyList<string> EnsureDefaultRuleFiles(string targetDirectory)
        {
            var seeded = new List<string>();

            var databasePath = Path.Combine(targetDirectory, DefaultDbFileName);
            // rule_lib.db receives the schema and the seed standards. SiteDb.db follows with its
            // standards and distance rules.
            if (!File.Exists(databasePath))
            {
                CreateDefaultRuleLibraryDatabase(databasePath);
                seeded.Add(DefaultDbFileName);
            }

            // SiteDb.db feeds the general-plan distance review. Like rule_lib.db it is only created
            // when missing, so a bundled or user-maintained copy is kept.
            var siteDbPath = Path.Combine(targetDirectory, SiteDbFileName);
            if (!File.Exists(siteDbPath))
            {
                CreateDefaultSiteDatabase(siteDbPath);
                seeded.Add(SiteDbFileName);
            }

            var jsonPath = Path.Combine(targetDirectory, FineChemJsonFileName);
            if (!File.Exists(jsonPath))
            {
                // Both text files are written as UTF-8 with a byte order mark.
                File.WriteAllText(jsonPath, BuildDefaultFineChemRulesJson(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                seeded.Add(FineChemJsonFileName);
            }

            var textPath = Path.Combine(targetDirectory, FineChemTextFileName);
            if (!File.Exists(textPath))
            {
                File.WriteAllText(textPath, BuildDefaultFineChemRulesText(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                seeded.Add(FineChemTextFileName);
            }
            else if (IsLikelyMojibake(File.ReadAllText(textPath)))
            {
                // An existing text file is also replaced when IsLikelyMojibake finds one of its
                // marker substrings, and it is then reported as seeded. Any other edited content
                // is kept.
                File.WriteAllText(textPath, BuildDefaultFineChemRulesText(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                seeded.Add(FineChemTextFileName);
            }

            return seeded;
        }

        /// <summary>
        /// Called only when the file is missing. Opening a SQLite connection to a path that does
        /// not exist creates an empty database there.
        /// </summary>
        private static void CreateDefaultRuleLibraryDatabase(string databasePath)
        {
            var directory = Path.GetDirectoryName(databasePath) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using (var connection = new SQLiteConnection("Data Source=" + databasePath + ";Version=3;"))
            {
                connection.Open();
                // All table creation and seed rows share one transaction. If anything fails before
                // Commit, disposing the transaction rolls all of it back.
                using (var transaction = connection.BeginTransaction())
                {
                    ExecuteNonQuery(connection, transaction, "CREATE TABLE IF NOT EXISTS RuleStandard(StandardId TEXT PRIMARY KEY, StandardCode TEXT, StandardName TEXT, MarkdownText TEXT, SourceJsonName TEXT, SourceMarkdownName TEXT, SourceFolderPath TEXT, SourceJsonPath TEXT, SourceMarkdownPath TEXT, SourceFingerprint TEXT, SourceUpdatedAt TEXT, ClauseCount INTEGER DEFAULT 0, MandatoryCount INTEGER DEFAULT 0, ImageCount INTEGER DEFAULT 0, ImportedAt TEXT)");
                    // The unique pair (StandardId, ClauseId) lets INSERT OR REPLACE in
                    // InsertStandardSeed overwrite a clause row instead of duplicating it.
                    ExecuteNonQuery(connection, transaction, "CREATE TABLE IF NOT EXISTS RuleClause(ClausePk INTEGER PRIMARY KEY AUTOINCREMENT, StandardId TEXT NOT NULL, ClauseId TEXT NOT NULL, SectionId TEXT, SectionTitle TEXT, ClauseTitle TEXT, ClauseBody TEXT, ClauseExplanation TEXT, IsMandatory INTEGER DEFAULT 0, SourceUrl TEXT, TextHash TEXT, ImageCount INTEGER DEFAULT 0, SortOrder INTEGER DEFAULT 0, UNIQUE(StandardId, ClauseId))");
                    ExecuteNonQuery(connection, transaction, "CREATE TABLE IF NOT EXISTS RuleTableAsset(TablePk INTEGER PRIMARY KEY AUTOINCREMENT, StandardId TEXT NOT NULL, TableKey TEXT NOT NULL, SectionKey TEXT, ImageName TEXT, OcrLanguage TEXT, OcrText TEXT, CsvText TEXT, TableJson TEXT, SourceImageHash TEXT, ImportedAt TEXT, UNIQUE(StandardId, TableKey))");
                    // RuleTableAsset, RuleTableCell and RuleClauseImage are created empty. Only
                    // RuleStandard and RuleClause receive rows here.
                    ExecuteNonQuery(connection, transaction, "CREATE TABLE IF NOT EXISTS RuleTableCell(CellPk INTEGER PRIMARY KEY AUTOINCREMENT, StandardId TEXT NOT NULL, TableKey TEXT NOT NULL, RowIndex INTEGER DEFAULT 0, ColumnIndex INTEGER DEFAULT 0, CellText TEXT, LeftPos INTEGER DEFAULT 0, TopPos INTEGER DEFAULT 0, Width INTEGER DEFAULT 0, Height INTEGER DEFAULT 0, Confidence INTEGER DEFAULT 0)");
                    ExecuteNonQuery(connection, transaction, "CREATE TABLE IF NOT EXISTS RuleClauseImage(ImagePk INTEGER PRIMARY KEY AUTOINCREMENT, StandardId TEXT NOT NULL, ClauseId TEXT NOT NULL, ImageName TEXT, ImagePath TEXT, OcrText TEXT, ImportedAt TEXT)");
                    // Seeds are inserted in list order. Each one writes one RuleStandard row
                    // followed by its clause rows.
                    foreach (var standard in BuildDefaultStandardSeeds())
                    {
                        InsertStandardSeed(connection, transaction, standard);
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// SiteDb.db holds the standards offered to the distance review (ProjectStandard, one row
        /// per seeded standard with its review group) and the fire-distance rules
        /// (FireDistanceRule). A blank A/B condition column matches any object. The seeded rules
        /// are the 10.0 m and 8.0 m defaults of the GB50016-2014 and GB51283-2020 clauses above.
        /// </summary>
        private static void CreateDefaultSiteDatabase(string databasePath)
        {
            // The seed list is built once and used for both the ProjectStandard rows and the
            // clause lookups for each distance rule.
            var seeds = BuildDefaultStandardSeeds();
            using (var connection = new SQLiteConnection("Data Source=" + databasePath + ";Version=3;"))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    ExecuteNonQuery(connection, transaction, "CREATE TABLE IF NOT EXISTS ProjectStandard(StandardId TEXT PRIMARY KEY, StandardCode TEXT, StandardName TEXT, GroupName TEXT, SortOrder INTEGER DEFAULT 0)");
                    ExecuteNonQuery(connection, transaction, "CREATE TABLE IF NOT EXISTS FireDistanceRule(RulePk INTEGER PRIMARY KEY AUTOINCREMENT, StandardId TEXT NOT NULL, RuleTableName TEXT, ClauseNumber TEXT, ClauseContent TEXT, RuleCode TEXT, RuleText TEXT, EntityTypeA TEXT, EntityTypeB TEXT, FireClassA TEXT, FireClassB TEXT, FireResistA TEXT, FireResistB TEXT, HeightA TEXT, HeightB TEXT, RequiredDistance REAL DEFAULT 0)");
                    // SortOrder starts at 1 and follows the seed list. GB50016-2014 gets 1 and
                    // JX_GUIDE, the fourteenth seed, gets 14.
                    var sortOrder = 1;
                    foreach (var standard in seeds)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "INSERT OR REPLACE INTO ProjectStandard(StandardId, StandardCode, StandardName, GroupName, SortOrder) VALUES(@standardId, @standardCode, @standardName, @groupName, @sortOrder)";
                            command.Parameters.AddWithValue("@standardId", standard.StandardId);
                            command.Parameters.AddWithValue("@standardCode", standard.StandardCode);
                            command.Parameters.AddWithValue("@standardName", standard.StandardName);
                            command.Parameters.AddWithValue("@groupName", GetDistanceReviewGroup(standard.StandardId));
                            command.Parameters.AddWithValue("@sortOrder", sortOrder++);
                            command.ExecuteNonQuery();
                        }
                    }

                    // There are two rules per standard. Both GB51283-2020 rules point to the
                    // single clause 4.2.9-01, while the GB50016-2014 rules point to two separate
                    // clauses.
                    var rules = new[]
                    {
                        (StandardId: "GB50016-2014", ClauseId: "FIRE-BB-001", RuleCode: "FIRE-BUILD-BUILD", RuleText: "建筑与建筑防火间距", TypeB: "BUILD", Distance: 10.0),
                        (StandardId: "GB50016-2014", ClauseId: "FIRE-BS-001", RuleCode: "FIRE-BUILD-STRUCT", RuleText: "建筑与构筑物防火间距", TypeB: "STRUCT", Distance: 8.0),
                        (StandardId: "GB51283-2020", ClauseId: "4.2.9-01", RuleCode: "FIRE-BUILD-BUILD", RuleText: "建筑与建筑防火间距", TypeB: "BUILD", Distance: 10.0),
                        (StandardId: "GB51283-2020", ClauseId: "4.2.9-01", RuleCode: "FIRE-BUILD-STRUCT", RuleText: "建筑与构筑物防火间距", TypeB: "STRUCT", Distance: 8.0)
                    };
                    foreach (var rule in rules)
                    {
                        // First throws if a rule names a standard or clause that is missing from
                        // the seeds. The transaction is then never committed, so rule ClauseIds
                        // must match the ClauseSeed ids.
                        var clause = seeds.First(item => item.StandardId == rule.StandardId).Clauses.First(item => item.ClauseId == rule.ClauseId);
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // This is a plain INSERT into a table with only an auto-increment key.
                            // Its result therefore relies on this method running only against a
                            // newly created file.
                            command.CommandText = "INSERT INTO FireDistanceRule(StandardId, RuleTableName, ClauseNumber, ClauseContent, RuleCode, RuleText, EntityTypeA, EntityTypeB, FireClassA, FireClassB, FireResistA, FireResistB, HeightA, HeightB, RequiredDistance) VALUES(@standardId, @ruleTableName, @clauseNumber, @clauseContent, @ruleCode, @ruleText, @entityTypeA, @entityTypeB, '', '', '', '', '', '', @requiredDistance)";
                            command.Parameters.AddWithValue("@standardId", rule.StandardId);
                            // Copies clause text into the rule row. For example, the GB51283-2020
                            // rows get RuleTableName "表4.2.9", ClauseNumber "4.2.9-01" and that
                            // clause's body as ClauseContent.
                            command.Parameters.AddWithValue("@ruleTableName", clause.SectionTitle);
                            command.Parameters.AddWithValue("@clauseNumber", clause.ClauseId);
                            command.Parameters.AddWithValue("@clauseContent", clause.ClauseBody);
                            command.Parameters.AddWithValue("@ruleCode", rule.RuleCode);
                            command.Parameters.AddWithValue("@ruleText", rule.RuleText);
                            // Side A of every seeded rule is BUILD, and side B is BUILD or STRUCT
                            // with 10.0 or 8.0 as the required distance.
                            command.Parameters.AddWithValue("@entityTypeA", "BUILD");
                            command.Parameters.AddWithValue("@entityTypeB", rule.TypeB);
                            command.Parameters.AddWithValue("@requiredDistance", rule.Distance);
                            command.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// The distance review lists the general fire and building codes as COMMON, the internal
        /// guide as GUIDE and every other standard as PROFESSIONAL.
        /// </summary>
        private static string GetDistanceReviewGroup(string standardId)
        {
            // For example, GB55037-2022 maps to COMMON, JX_GUIDE to GUIDE, and GB51283-2020 or any
            // unknown id to PROFESSIONAL.
            switch (standardId)
            {
                case "GB50016-2014":
                case "GB55037-2022":
                case "GB50352-2019":
                    return "COMMON";
                case "JX_GUIDE":
                    return "GUIDE";
                default:
                    return "PROFESSIONAL";
            }
        }

        private static void ExecuteNonQuery(SQLiteConnection connection, SQLiteTransaction transaction, string sql)
        {
            // Binding the command to the caller's transaction keeps each DDL statement inside the
            // single commit or rollback of the database build.
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes the standard row and then its clauses. Both use INSERT OR REPLACE, so running the
        /// same seed twice replaces the rows instead of adding to them.
        /// </summary>
        private static void InsertStandardSeed(SQLiteConnection connection, SQLiteTransaction transaction, StandardSeed standard)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "INSERT OR REPLACE INTO RuleStandard(StandardId, StandardCode, StandardName, MarkdownText, SourceJsonName, SourceMarkdownName, SourceFolderPath, SourceJsonPath, SourceMarkdownPath, SourceFingerprint, SourceUpdatedAt, ClauseCount, MandatoryCount, ImageCount, ImportedAt) VALUES(@standardId, @standardCode, @standardName, @markdownText, @sourceJsonName, @sourceMarkdownName, @sourceFolderPath, @sourceJsonPath, @sourceMarkdownPath, @sourceFingerprint, @sourceUpdatedAt, @clauseCount, @mandatoryCount, @imageCount, @importedAt)";
                command.Parameters.AddWithValue("@standardId", standard.StandardId);
                command.Parameters.AddWithValue("@standardCode", standard.StandardCode);
                command.Parameters.AddWithValue("@standardName", standard.StandardName);
                command.Parameters.AddWithValue("@markdownText", standard.MarkdownText);
                command.Parameters.AddWithValue("@sourceJsonName", standard.SourceJsonName);
                command.Parameters.AddWithValue("@sourceMarkdownName", standard.SourceMarkdownName);
                // Seeds are not imported from files, so the source folder and file paths are
                // stored as empty strings.
                command.Parameters.AddWithValue("@sourceFolderPath", string.Empty);
                command.Parameters.AddWithValue("@sourceJsonPath", string.Empty);
                command.Parameters.AddWithValue("@sourceMarkdownPath", string.Empty);
                // The fingerprint is the 64-digit upper-case hex SHA-256 of "id|name", for example
                // "GB50016-2014|建筑设计防火规范".
                command.Parameters.AddWithValue("@sourceFingerprint", ComputeSha256(standard.StandardId + "|" + standard.StandardName));
                // Both time stamps use local time in the same yyyy-MM-dd HH:mm:ss text format.
                // They are read from two separate calls, so they can differ by a second.
                command.Parameters.AddWithValue("@sourceUpdatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                command.Parameters.AddWithValue("@clauseCount", standard.Clauses.Count);
                // GB50016-2014 stores 2 clauses with 2 mandatory, and GB51283-2020 stores 1 with
                // 1. Seeds with an empty clause list store 0 and 0.
                command.Parameters.AddWithValue("@mandatoryCount", standard.Clauses.Count(item => item.IsMandatory));
                command.Parameters.AddWithValue("@imageCount", 0);
                command.Parameters.AddWithValue("@importedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                command.ExecuteNonQuery();
            }

            // Clause SortOrder starts again at 1 for each standard and follows the order of the
            // clause list.
            var sortOrder = 1;
            foreach (var clause in standard.Clauses)
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT OR REPLACE INTO RuleClause(StandardId, ClauseId, SectionId, SectionTitle, ClauseTitle, ClauseBody, ClauseExplanation, IsMandatory, SourceUrl, TextHash, ImageCount, SortOrder) VALUES(@standardId, @clauseId, @sectionId, @sectionTitle, @clauseTitle, @clauseBody, @clauseExplanation, @isMandatory, @sourceUrl, @textHash, @imageCount, @sortOrder)";
                    command.Parameters.AddWithValue("@standardId", standard.StandardId);
                    command.Parameters.AddWithValue("@clauseId", clause.ClauseId);
                    command.Parameters.AddWithValue("@sectionId", clause.SectionId);
                    command.Parameters.AddWithValue("@sectionTitle", clause.SectionTitle);
                    command.Parameters.AddWithValue("@clauseTitle", clause.ClauseTitle);
                    command.Parameters.AddWithValue("@clauseBody", clause.ClauseBody);
                    command.Parameters.AddWithValue("@clauseExplanation", clause.ClauseExplanation);
                    command.Parameters.AddWithValue("@isMandatory", clause.IsMandatory ? 1 : 0);
                    command.Parameters.AddWithValue("@sourceUrl", string.Empty);
                    // TextHash covers the standard id, clause id and body, so a change to any of
                    // them changes the hash.
                    command.Parameters.AddWithValue("@textHash", ComputeSha256(standard.StandardId + "|" + clause.ClauseId + "|" + clause.ClauseBody));
                    command.Parameters.AddWithValue("@imageCount", 0);
                    command.Parameters.AddWithValue("@sortOrder", sortOrder++);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns a new list on every call. All fourteen standards are seeded, but only the first
        /// two carry clauses and source file names. The ids here must match the rule rows in
        /// CreateDefaultSiteDatabase and the cases in GetDistanceReviewGroup.
        /// </summary>
        private static List<StandardSeed> BuildDefaultStandardSeeds()
        {
            return new List<StandardSeed>
            {
                new StandardSeed(
                    "GB50016-2014",
                    "GB50016-2014",
                    "建筑设计防火规范",
                    "旧版智慧总图默认防火间距基础规则。",
                    FineChemJsonFileName,
                    FineChemTextFileName,
                    new List<ClauseSeed>
                    {
                        new ClauseSeed("FIRE-BB-001", "4.2", "总图防火间距", "建筑与建筑防火间距", "建筑与建筑的总图防火间距默认不得小于 10.0m。", "对应旧版智慧总图建筑与建筑基础阈值。", true),
                        new ClauseSeed("FIRE-BS-001", "4.2", "总图防火间距", "建筑与构筑物防火间距", "建筑与构筑物的总图防火间距默认不得小于 8.0m。", "对应旧版智慧总图建筑与构筑物基础阈值。", true)
                    }),
                new StandardSeed(
                    "GB51283-2020",
                    "GB51283-2020",
                    "精细化工企业工程设计防火标准",
                    "精细化工项目防火间距默认规则。",
                    FineChemJsonFileName,
                    FineChemTextFileName,
                    new List<ClauseSeed>
                    {
                        new ClauseSeed("4.2.9-01", "4.2.9", "表4.2.9", "精细化工总图防火间距审查", "精细化工项目总图审查时，插件默认兼容旧版总图基准值：建筑与建筑 10.0m，建筑与构筑物 8.0m。", "后续可继续细分到不同装置、仓库、储罐类别。", true)
                    }),
                new StandardSeed("AQ3062-2025", "AQ3062-2025", "精细化工企业安全规范", "精细化工项目安全间距补充规则。", string.Empty, string.Empty, new List<ClauseSeed>()),
                new StandardSeed("HG/T20506-2014", "HG/T20506-2014", "化工企业总图运输设计规范", "化工总图布置及运输相关规则。", string.Empty, string.Empty, new List<ClauseSeed>()),
                new StandardSeed("HG/T20546-2009", "HG/T20546-2009", "化工装置设备布置设计规定", "化工设备布置补充规则。", string.Empty, string.Empty, new List<ClauseSeed>()),
                new StandardSeed("GB50160-2008", "GB50160-2008", "石油化工企业设计防火标准", "石油化工项目总图防火间距规则。", string.Empty, string.Empty, new List<ClauseSeed>()),
                new StandardSeed("GB50067-2014", "GB50067-2014", "汽车库修车库停车场设计防火规范", "工贸项目常用规范。", string.Empty, string.Empty, new List<ClauseSeed>()),
                new StandardSeed("GB55037-2022", "GB55037-2022", "建筑防火通用规范", "通用建筑防火规范。", string.Empty, string.Empty, new List<ClauseSeed>()),
                new StandardSeed("GB50352-2019", "GB50352-2019", "民用建筑设计统一标准", "民用建筑通用标准。", string.Empty, string.Empty, new List<ClauseSeed>()),
                new StandardSeed("GB50052-2009", "GB50052-2009", "供配电系统设计规范", "公用工程配套标准。", string.Empty, string.Empty, new List<ClauseSeed>()),
                new StandardSeed("GB50074-2014", "GB50074-2014", "石油库设计规范", "石油库项目配套标准。", string.Empty, string.Empty, new List<ClauseSeed>()),
                new StandardSeed("GB50457-2019", "GB50457-2019", "医药工业洁净厂房设计标准", "医药项目配套标准。", string.Empty, string.Empty, new List<ClauseSeed>()),
                new StandardSeed("GB51428-2021", "GB51428-2021", "煤化工工程设计防火标准", "煤化工项目配套标准。", string.Empty, string.Empty, new List<ClauseSeed>()),
                new StandardSeed("JX_GUIDE", "JX_GUIDE", "示例设计院内部审图指引", "插件内部通用审图指引。", string.Empty, string.Empty, new List<ClauseSeed>())
            };
        }

        /// <summary>
        /// Fixed JSON text that is written once, when the file is missing. Its 10.0 and 8.0 values
        /// match the seeded FireDistanceRule rows, and it is not parsed anywhere in this class.
        /// </summary>
        private static string BuildDefaultFineChemRulesJson()
        {
            return
                "{" + Environment.NewLine +
                "  \"standardId\": \"GB51283-2020\"," + Environment.NewLine +
                "  \"module\": \"智慧总图\"," + Environment.NewLine +
                "  \"rules\": [" + Environment.NewLine +
                "    {" + Environment.NewLine +
                "      \"ruleCode\": \"FIRE-BUILD-BUILD\"," + Environment.NewLine +
                "      \"name\": \"建筑与建筑防火间距\"," + Environment.NewLine +
                "      \"requiredMeters\": 10.0," + Environment.NewLine +
                "      \"source\": \"旧版智慧总图默认阈值\"" + Environment.NewLine +
                "    }," + Environment.NewLine +
                "    {" + Environment.NewLine +
                "      \"ruleCode\": \"FIRE-BUILD-STRUCT\"," + Environment.NewLine +
                "      \"name\": \"建筑与构筑物防火间距\"," + Environment.NewLine +
                "      \"requiredMeters\": 8.0," + Environment.NewLine +
                "      \"source\": \"旧版智慧总图默认阈值\"" + Environment.NewLine +
                "    }" + Environment.NewLine +
                "  ]" + Environment.NewLine +
                "}";
        }

        /// <summary>
        /// Fixed placeholder text that points readers to standards\SiteDb.db and repeats the 10.0 m
        /// and 8.0 m values. AppendLine ends every line with Environment.NewLine.
        /// </summary>
        private static string BuildDefaultFineChemRulesText()
        {
            var builder = new StringBuilder();
            builder.AppendLine("GB51283-2020 表4.2.9 审图规则（插件默认兼容版）");
            builder.AppendLine("1. 当前浩辰/AutoCAD/中望三宿主防火间距面板统一读取本地标准库 standards\\SiteDb.db。");
            builder.AppendLine("2. 旧版智慧总图默认防火基准值：");
            builder.AppendLine("   - 建筑与建筑：10.0m");
            builder.AppendLine("   - 建筑与构筑物：8.0m");
            builder.AppendLine("3. 该文本用于规则库初始化占位，后续可继续补充更细分类别与条文。");
            return builder.ToString();
        }

        private GeneralPlanPreferenceRecord LoadCurrentPreference()
        {
            // The path is normalized before the blank check, so a path made only of whitespace or
            // stripped characters counts as absent. With neither a path nor a name, a new empty
            // record is returned without a lookup.
            if (string.IsNullOrWhiteSpace(NormalizeDrawingPathSafe(_environment.CurrentDrawingPath)) && string.IsNullOrWhiteSpace(_environment.CurrentDrawingName))
            {
                return new GeneralPlanPreferenceRecord();
            }

            return _preferenceStore.LoadByDrawing(BuildDrawingKey(_environment.Platform, _environment.CurrentDrawingName, _environment.CurrentDrawingPath));
        }

        /// <summary>
        /// The per-drawing key of every general-plan store, shared with the general-plan service.
        /// </summary>
        internal static string BuildDrawingKey(HostCadPlatform platform, string currentDrawingName, string currentDrawingPath)
        {
            // A null name becomes empty. The name is trimmed and upper-cased, so "a.dwg" and "
            // A.DWG " give the same key.
            var drawingName = currentDrawingName ?? string.Empty;
            var drawingPath = NormalizeDrawingPathSafe(currentDrawingPath ?? string.Empty);
            // The normalizer has already upper-cased the path, so a raw key looks like
            // "<platform>|C:\PROJ\A.DWG|A.DWG". With no path, the middle part is empty.
            var rawKey = platform + "|" + drawingPath + "|" + drawingName.Trim().ToUpperInvariant();

            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawKey));
                // The key keeps only the first 16 hex digits, which are 8 bytes of the hash, after
                // the platform text. For example, it has the form "<platform>|" followed by 16
                // upper-case hex characters.
                return platform + "|" + BitConverter.ToString(hash).Replace("-", string.Empty).Substring(0, 16);
            }
        }

        /// <summary>
        /// Never throws. It returns the full upper-cased path, a cleaned path retried through
        /// GetFullPath, or the cleaned text upper-cased. A null or blank input returns an empty
        /// string.
        /// </summary>
        private static string NormalizeDrawingPathSafe(string drawingPath)
        {
            var raw = (drawingPath ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            try
            {
                // GetFullPath resolves a relative path against the process's current directory, so
                // the same relative input can normalize differently if that directory changes.
                return Path.GetFullPath(raw).Trim().ToUpperInvariant();
            }
            catch
            {
                var invalidChars = Path.GetInvalidPathChars();
                var builder = new StringBuilder(raw.Length);
                foreach (var ch in raw)
                {
                    // Besides GetInvalidPathChars, wildcard and reserved characters are removed.
                    // For example, "C:\a?b.dwg" becomes "C:\ab.dwg" before the second attempt.
                    if (Array.IndexOf(invalidChars, ch) >= 0 || ch == '?' || ch == '*' || ch == '"' || ch == '<' || ch == '>' || ch == '|')
                    {
                        continue;
                    }

                    builder.Append(ch);
                }

                var sanitized = builder.ToString().Trim();
                if (string.IsNullOrWhiteSpace(sanitized))
                {
                    return string.Empty;
                }

                try
                {
                    return Path.GetFullPath(sanitized).Trim().ToUpperInvariant();
                }
                catch
                {
                    // If even the cleaned text cannot be expanded, it is used as it is, only
                    // upper-cased, so the key stays deterministic.
                    return sanitized.ToUpperInvariant();
                }
            }
        }

        /// <summary>
        /// The "standards" folder under the runtime data folder. It is not created here.
        /// </summary>
        public string GetRuleRuntimeDirectory()
        {
            return Path.Combine(SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(), "standards");
        }

        public string GetRuleDatabasePath()
        {
            // Both database paths are built from the same folder. Neither method checks whether
            // the file exists.
            return Path.Combine(GetRuleRuntimeDirectory(), DefaultDbFileName);
        }

        public string GetSiteDatabasePath()
        {
            return Path.Combine(GetRuleRuntimeDirectory(), SiteDbFileName);
        }

        /// <summary>
        /// Only these three files are extracted from the assembly. The JSON and text rule files
        /// come only from the default pass.
        /// </summary>
        private static IEnumerable<string> GetBundledRuleFileNames()
        {
            yield return DefaultDbFileName;
            yield return GeneralPlanSchemaFileName;
            yield return SiteDbFileName;
        }

        /// <summary>
        /// Whether any of these three files exists decides if EnsureRuleLibraryReady runs its
        /// second, forced extraction.
        /// </summary>
        private static IEnumerable<string> GetKnownRuleFileNames()
        {
            yield return DefaultDbFileName;
            yield return FineChemJsonFileName;
            yield return FineChemTextFileName;
        }

        /// <summary>
        /// These appear in the status listing after the known files but play no part in the
        /// forced-extraction check.
        /// </summary>
        private static IEnumerable<string> GetOptionalRuleFileNames()
        {
            yield return GeneralPlanSchemaFileName;
            yield return SiteDbFileName;
        }

        /// <summary>
        /// Enum values without a case, including any added later, get the overview title "总览".
        /// </summary>
        internal static string GetCategoryTitle(SmartStandardCategory category)
        {
            switch (category)
            {
                case SmartStandardCategory.Common:
                    return "通用规范";
                case SmartStandardCategory.FineChem:
                    return "精细化工";
                case SmartStandardCategory.IndustryTrade:
                    return "工贸项目";
                case SmartStandardCategory.Petrochem:
                    return "石化项目";
                case SmartStandardCategory.Pharma:
                    return "医药项目";
                case SmartStandardCategory.CoalChem:
                    return "煤化工项目";
                default:
                    return "总览";
            }
        }

        /// <summary>
        /// The default branch describes the overview view, which covers rule library status and
        /// upkeep of rule_lib.db.
        /// </summary>
        private static string GetCategoryDescription(SmartStandardCategory category)
        {
            switch (category)
            {
                case SmartStandardCategory.Common:
                    return "通用规范用于承接项目基础审图条文、图层规则、打印与图签共用约束。";
                case SmartStandardCategory.FineChem:
                    return "精细化工规范侧重总图防火间距、厂房仓库储罐审查和表4.2.9规则数据。";
                case SmartStandardCategory.IndustryTrade:
                    return "工贸项目规范侧重普通工业厂房、仓库、辅助用房及常规消防退距审查要求。";
                case SmartStandardCategory.Petrochem:
                    return "石化项目规范侧重装置、储运、工艺设备和危险品相关防火防爆规则。";
                case SmartStandardCategory.Pharma:
                    return "医药项目规范侧重洁净厂房、医药工艺、公辅与专业房间的专项约束。";
                case SmartStandardCategory.CoalChem:
                    return "煤化工项目规范侧重煤气化、储煤、输煤、合成及大型工业装置安全控制。";
                default:
                    return "智慧规范当前用于查看规则库文件状态，并对 rule_lib.db 做标准级与条文级维护。";
            }
        }

        private static string SafeValue(string value, string fallback)
        {
            // Returns a trimmed value, or the fallback for null, empty or whitespace-only input.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static byte[] ReadAllBytes(Stream stream)
        {
            // Copies from the stream's current position to its end. A freshly opened resource
            // stream starts at position 0, so this yields the whole resource.
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        private static bool IsLikelyMojibake(string text)
        {
            // Empty or whitespace-only text is never treated as corrupted, so an empty text file
            // is kept as it is.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Returns true if any of five fixed marker substrings appears. string.Contains
            // compares ordinally, so a match must be exact.
            return text.Contains("琛?") ||
                   text.Contains("瀹″浘") ||
                   text.Contains("瑙勫垯") ||
                   text.Contains("閺") ||
                   text.Contains("妞ゅ湱");
        }

        private static string ComputeSha256(string text)
        {
            using (var sha256 = SHA256.Create())
            {
                // Null is hashed as the empty string. The result is 64 upper-case hex digits with
                // the dashes from BitConverter removed.
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Read-only holder for one standard and its clauses. A null clause list becomes an empty
        /// list, so Count and the LINQ calls on Clauses need no null check.
        /// </summary>
        private sealed class StandardSeed
        {
            public StandardSeed(
                string standardId,
                string standardCode,
                string standardName,
                string markdownText,
                string sourceJsonName,
                string sourceMarkdownName,
                List<ClauseSeed> clauses)
            {
                StandardId = standardId;
                StandardCode = standardCode;
                StandardName = standardName;
                MarkdownText = markdownText;
                SourceJsonName = sourceJsonName;
                SourceMarkdownName = sourceMarkdownName;
                Clauses = clauses ?? new List<ClauseSeed>();
            }

            public string StandardId { get; }
            public string StandardCode { get; }
            public string StandardName { get; }
            public string MarkdownText { get; }
            public string SourceJsonName { get; }
            public string SourceMarkdownName { get; }
            public List<ClauseSeed> Clauses { get; }
        }

        /// <summary>
        /// Read-only clause data. IsMandatory is stored as 1 or 0 in RuleClause and is counted into
        /// RuleStandard.MandatoryCount.
        /// </summary>
        private sealed class ClauseSeed
        {
            public ClauseSeed(
                string clauseId,
                string sectionId,
                string sectionTitle,
                string clauseTitle,
                string clauseBody,
                string clauseExplanation,
                bool isMandatory)
            {
                ClauseId = clauseId;
                SectionId = sectionId;
                SectionTitle = sectionTitle;
                ClauseTitle = clauseTitle;
                ClauseBody = clauseBody;
                ClauseExplanation = clauseExplanation;
                IsMandatory = isMandatory;
            }

            public string ClauseId { get; }
            public string SectionId { get; }
            public string SectionTitle { get; }
            public string ClauseTitle { get; }
            public string ClauseBody { get; }
            public string ClauseExplanation { get; }
            public bool IsMandatory { get; }
        }
    }
}
