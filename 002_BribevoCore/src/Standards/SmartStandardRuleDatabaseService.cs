/*
 * Stores the standards rule library in SQLite. Four record classes mirror rows of RuleStandard,
 * RuleClause, RuleTableAsset and RuleTableCell, and SmartStandardRuleDatabaseService reads and
 * writes them. Reads go through Query, which opens a connection, binds parameters and maps each
 * row with a reader function. Writes go through Execute, which runs a batch of commands in one
 * transaction. UpsertStandard, UpsertClause and DeleteClauses each end with RecountClauses, so a
 * standard's ClauseCount and MandatoryCount follow its clause rows. Each call opens its own
 * connection, so nothing but the path is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Bribevo.Core.Standards
{
    /// <summary>
    /// One RuleStandard row. The database service maintains its clause counts from the clause rows.
    /// </summary>
    public sealed class SmartStandardRuleDbStandardRecord
    {
        public string StandardId { get; set; } = string.Empty;

        public string StandardCode { get; set; } = string.Empty;

        public string StandardName { get; set; } = string.Empty;

        /// <summary>
        /// Read from the stored row. UpsertStandard ignores the value given here and recounts from
        /// RuleClause.
        /// </summary>
        public int ClauseCount { get; set; }

        public int MandatoryCount { get; set; }

        /// <summary>
        /// Written only when UpsertStandard inserts a new row; later upserts leave the stored count
        /// alone.
        /// </summary>
        public int ImageCount { get; set; }

        public string MarkdownText { get; set; } = string.Empty;

        public string SourceJsonName { get; set; } = string.Empty;

        public string SourceMarkdownName { get; set; } = string.Empty;

        public string SourceFolderPath { get; set; } = string.Empty;

        public string SourceJsonPath { get; set; } = string.Empty;

        public string SourceMarkdownPath { get; set; } = string.Empty;

        public string SourceFingerprint { get; set; } = string.Empty;

        public string SourceUpdatedAt { get; set; } = string.Empty;

        public string ImportedAt { get; set; } = string.Empty;

        public override string ToString()
        {
            // A blank code gives the name alone. Otherwise the text is "code - name" even when the
            // name is blank, so code "A1" with no name shows "A1 - ".
            return string.IsNullOrWhiteSpace(StandardCode)
                ? StandardName
                : $"{StandardCode} - {StandardName}";
        }
    }

    /// <summary>
    /// One RuleClause row. A clause is identified by StandardId plus ClauseId, which UpsertClause
    /// uses as its conflict key.
    /// </summary>
    public sealed class SmartStandardRuleDbClauseRecord
    {
        /// <summary>
        /// Assigned by the database. UpsertClause does not send it, and GetClauses uses it only to
        /// break ties in SortOrder.
        /// </summary>
        public int ClausePk { get; set; }

        public string StandardId { get; set; } = string.Empty;

        public string ClauseId { get; set; } = string.Empty;

        public string SectionId { get; set; } = string.Empty;

        public string SectionTitle { get; set; } = string.Empty;

        public string ClauseTitle { get; set; } = string.Empty;

        public string ClauseBody { get; set; } = string.Empty;

        public string ClauseExplanation { get; set; } = string.Empty;

        /// <summary>
        /// Stored as 1 or 0; any non-zero stored value reads back as true.
        /// </summary>
        public bool IsMandatory { get; set; }

        public int ImageCount { get; set; }

        public int SortOrder { get; set; }

        public string SourceUrl { get; set; } = string.Empty;

        /// <summary>
        /// Not a column: ReadClause leaves it false and UpsertClause does not write it.
        /// </summary>
        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// One RuleTableAsset row, identified by StandardId plus TableKey.
    /// </summary>
    public sealed class SmartStandardRuleDbTableAssetRecord
    {
        public int TablePk { get; set; }

        public string StandardId { get; set; } = string.Empty;

        public string TableKey { get; set; } = string.Empty;

        public string SectionKey { get; set; } = string.Empty;

        public string ImageName { get; set; } = string.Empty;

        public string OcrLanguage { get; set; } = string.Empty;

        public string OcrText { get; set; } = string.Empty;

        public string CsvText { get; set; } = string.Empty;

        public string TableJson { get; set; } = string.Empty;

        public string SourceImageHash { get; set; } = string.Empty;

        /// <summary>
        /// Not a column. GetTableAssets fills it by counting the asset's RuleTableCell rows, and
        /// UpsertTableAsset ignores it.
        /// </summary>
        public int CellCount { get; set; }

        public string ImportedAt { get; set; } = string.Empty;

        public override string ToString()
        {
            // A blank key gives the image name alone; otherwise the text is "key - image".
            return string.IsNullOrWhiteSpace(TableKey)
                ? ImageName
                : $"{TableKey} - {ImageName}";
        }
    }

    /// <summary>
    /// One RuleTableCell row, belonging to the asset with the same StandardId and TableKey.
    /// </summary>
    public sealed class SmartStandardRuleDbTableCellRecord
    {
        /// <summary>
        /// When cells are saved through UpsertTableAsset, the CellPk, StandardId and TableKey given
        /// here are not written.
        /// </summary>
        public int CellPk { get; set; }

        public string StandardId { get; set; } = string.Empty;

        public string TableKey { get; set; } = string.Empty;

        public int RowIndex { get; set; }

        public int ColumnIndex { get; set; }

        public int LeftPos { get; set; }

        public int TopPos { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public string CellText { get; set; } = string.Empty;

        public int Confidence { get; set; }
    }

    /// <summary>
    /// Reads and writes rule_lib.db: standards (RuleStandard), their clauses (RuleClause), table
    /// assets (RuleTableAsset) and their cells (RuleTableCell). The schema is created by
    /// SmartStandardRuntimeService when it seeds the database. Every value goes in as a parameter.
    /// Ids are compared as stored (SQLite's default, case-sensitive).
    /// </summary>
    public sealed class SmartStandardRuleDatabaseService
    {
        /// <summary>
        /// Column order matters. ReadStandard reads these columns by index 0 to 14, and the VALUES
        /// list in UpsertStandard follows the same order, so a change here must be made in both
        /// places.
        /// </summary>
        private const string StandardColumns = "StandardId, StandardCode, StandardName, MarkdownText, SourceJsonName, SourceMarkdownName, SourceFolderPath, SourceJsonPath, SourceMarkdownPath, SourceFingerprint, SourceUpdatedAt, ClauseCount, MandatoryCount, ImageCount, ImportedAt";
        /// <summary>
        /// ReadClause reads these columns by index 0 to 11, in this order.
        /// </summary>
        private const string ClauseColumns = "ClausePk, StandardId, ClauseId, SectionId, SectionTitle, ClauseTitle, ClauseBody, ClauseExplanation, IsMandatory, ImageCount, SortOrder, SourceUrl";
        private readonly string _databasePath;

        public SmartStandardRuleDatabaseService(string databasePath)
        {
            // Only null is rejected.
            _databasePath = databasePath ?? throw new ArgumentNullException(nameof(databasePath));
        }

        /// <summary>
        /// Every standard, ordered by code then id.
        /// </summary>
        public IReadOnlyList<SmartStandardRuleDbStandardRecord> GetStandards()
        {
            // StandardId breaks ties between equal codes, so the order is stable.
            return Query("SELECT " + StandardColumns + " FROM RuleStandard ORDER BY StandardCode, StandardId", null, ReadStandard);
        }

        /// <summary>
        /// Null when no standard has this id.
        /// </summary>
        public SmartStandardRuleDbStandardRecord GetStandard(string standardId)
        {
            // A null id is bound as an empty string. FirstOrDefault gives null when no row
            // matches.
            return Query("SELECT " + StandardColumns + " FROM RuleStandard WHERE StandardId = @standardId", command => command.Parameters.AddWithValue("@standardId", standardId ?? string.Empty), ReadStandard).FirstOrDefault();
        }

        /// <summary>
        /// Inserts the standard or updates its text columns. The counts are not taken from the
        /// record: clause and mandatory counts are recounted from RuleClause, and ImageCount is
        /// only written when the row is new.
        /// </summary>
        public void UpsertStandard(SmartStandardRuleDbStandardRecord record)
        {
            // ON CONFLICT(StandardId) needs a unique key on StandardId, or SQLite rejects the
            // statement. A new row starts with zero clause counts. RecountClauses then corrects
            // them in the same transaction, so a standard inserted after its clauses still gets
            // the right counts.
            Execute((connection, transaction) =>
            {
                using (var command = Command(connection, transaction, "INSERT INTO RuleStandard(" + StandardColumns + ") VALUES(@standardId, @standardCode, @standardName, @markdownText, @sourceJsonName, @sourceMarkdownName, @sourceFolderPath, @sourceJsonPath, @sourceMarkdownPath, @sourceFingerprint, @sourceUpdatedAt, 0, 0, @imageCount, @importedAt) " +
                    "ON CONFLICT(StandardId) DO UPDATE SET StandardCode = excluded.StandardCode, StandardName = excluded.StandardName, MarkdownText = excluded.MarkdownText, SourceJsonName = excluded.SourceJsonName, SourceMarkdownName = excluded.SourceMarkdownName, SourceFolderPath = excluded.SourceFolderPath, SourceJsonPath = excluded.SourceJsonPath, SourceMarkdownPath = excluded.SourceMarkdownPath, SourceFingerprint = excluded.SourceFingerprint, SourceUpdatedAt = excluded.SourceUpdatedAt, ImportedAt = excluded.ImportedAt"))
                {
                    // A null record throws at this first access.
                    command.Parameters.AddWithValue("@standardId", record.StandardId ?? string.Empty);
                    command.Parameters.AddWithValue("@standardCode", record.StandardCode ?? string.Empty);
                    command.Parameters.AddWithValue("@standardName", record.StandardName ?? string.Empty);
                    command.Parameters.AddWithValue("@markdownText", record.MarkdownText ?? string.Empty);
                    command.Parameters.AddWithValue("@sourceJsonName", record.SourceJsonName ?? string.Empty);
                    command.Parameters.AddWithValue("@sourceMarkdownName", record.SourceMarkdownName ?? string.Empty);
                    command.Parameters.AddWithValue("@sourceFolderPath", record.SourceFolderPath ?? string.Empty);
                    command.Parameters.AddWithValue("@sourceJsonPath", record.SourceJsonPath ?? string.Empty);
                    command.Parameters.AddWithValue("@sourceMarkdownPath", record.SourceMarkdownPath ?? string.Empty);
                    command.Parameters.AddWithValue("@sourceFingerprint", record.SourceFingerprint ?? string.Empty);
                    command.Parameters.AddWithValue("@sourceUpdatedAt", record.SourceUpdatedAt ?? string.Empty);
                    // Bound for the insert only; the UPDATE branch does not set ImageCount.
                    command.Parameters.AddWithValue("@imageCount", record.ImageCount);
                    command.Parameters.AddWithValue("@importedAt", record.ImportedAt ?? string.Empty);
                    command.ExecuteNonQuery();
                }

                // Runs after the upsert, so the row exists when the counts are written.
                RecountClauses(connection, transaction, record.StandardId);
            });
        }

        /// <summary>
        /// Deletes the standard with its clauses, clause images, table assets and cells. Returns
        /// the number of standard rows deleted (0 or 1).
        /// </summary>
        public int DeleteStandard(string standardId)
        {
            // Set inside the transaction delegate and returned only after Commit succeeds.
            var deleted = 0;
            Execute((connection, transaction) =>
            {
                // The dependent rows in all four tables go first, then the standard row. All five
                // deletes share one transaction, so a failure leaves every table as it was.
                foreach (var table in new[] { "RuleTableCell", "RuleTableAsset", "RuleClauseImage", "RuleClause" })
                {
                    ExecuteForStandard(connection, transaction, "DELETE FROM " + table + " WHERE StandardId = @standardId", standardId);
                }

                // Only this count is returned; rows removed from the other tables are not counted.
                deleted = ExecuteForStandard(connection, transaction, "DELETE FROM RuleStandard WHERE StandardId = @standardId", standardId);
            });
            return deleted;
        }

        /// <summary>
        /// Clauses of one standard in SortOrder. A keyword (case-insensitive for ASCII, taken
        /// literally) must occur in the clause id, section, title, body or explanation;
        /// mandatoryOnly keeps only mandatory clauses.
        /// </summary>
        public IReadOnlyList<SmartStandardRuleDbClauseRecord> GetClauses(string standardId, string keyword, bool mandatoryOnly)
        {
            // Null when the keyword is blank, which drops the text filter entirely.
            var pattern = ToLikePattern(keyword);
            // Only fixed SQL fragments are joined here; the id and keyword go in as @standardId
            // and @keyword. ESCAPE '\\' in this C# string is a single backslash in the SQL, the
            // same escape character ToLikePattern inserts. ClausePk breaks ties in SortOrder.
            var sql = "SELECT " + ClauseColumns + " FROM RuleClause WHERE StandardId = @standardId" +
                (mandatoryOnly ? " AND IsMandatory = 1" : string.Empty) +
                (pattern == null ? string.Empty : " AND (ClauseId LIKE @keyword ESCAPE '\\' OR SectionId LIKE @keyword ESCAPE '\\' OR SectionTitle LIKE @keyword ESCAPE '\\' OR ClauseTitle LIKE @keyword ESCAPE '\\' OR ClauseBody LIKE @keyword ESCAPE '\\' OR ClauseExplanation LIKE @keyword ESCAPE '\\')") +
                " ORDER BY SortOrder, ClausePk";
            return Query(sql, command =>
            {
                command.Parameters.AddWithValue("@standardId", standardId ?? string.Empty);
                if (pattern != null)
                {
                    command.Parameters.AddWithValue("@keyword", pattern);
                }
            }, ReadClause);
        }

        /// <summary>
        /// Inserts the clause or replaces the one with the same standard and clause id, then
        /// recounts the standard's clauses.
        /// </summary>
        public void UpsertClause(SmartStandardRuleDbClauseRecord record)
        {
            // ON CONFLICT(StandardId, ClauseId) needs a unique key on those two columns. On a
            // conflict the key columns stay and every other column, TextHash included, is
            // overwritten. ClausePk in the record is ignored.
            Execute((connection, transaction) =>
            {
                using (var command = Command(connection, transaction, "INSERT INTO RuleClause(StandardId, ClauseId, SectionId, SectionTitle, ClauseTitle, ClauseBody, ClauseExplanation, IsMandatory, SourceUrl, TextHash, ImageCount, SortOrder) VALUES(@standardId, @clauseId, @sectionId, @sectionTitle, @clauseTitle, @clauseBody, @clauseExplanation, @isMandatory, @sourceUrl, @textHash, @imageCount, @sortOrder) " +
                    "ON CONFLICT(StandardId, ClauseId) DO UPDATE SET SectionId = excluded.SectionId, SectionTitle = excluded.SectionTitle, ClauseTitle = excluded.ClauseTitle, ClauseBody = excluded.ClauseBody, ClauseExplanation = excluded.ClauseExplanation, IsMandatory = excluded.IsMandatory, SourceUrl = excluded.SourceUrl, TextHash = excluded.TextHash, ImageCount = excluded.ImageCount, SortOrder = excluded.SortOrder"))
                {
                    command.Parameters.AddWithValue("@standardId", record.StandardId ?? string.Empty);
                    command.Parameters.AddWithValue("@clauseId", record.ClauseId ?? string.Empty);
                    command.Parameters.AddWithValue("@sectionId", record.SectionId ?? string.Empty);
                    command.Parameters.AddWithValue("@sectionTitle", record.SectionTitle ?? string.Empty);
                    command.Parameters.AddWithValue("@clauseTitle", record.ClauseTitle ?? string.Empty);
                    command.Parameters.AddWithValue("@clauseBody", record.ClauseBody ?? string.Empty);
                    command.Parameters.AddWithValue("@clauseExplanation", record.ClauseExplanation ?? string.Empty);
                    command.Parameters.AddWithValue("@isMandatory", record.IsMandatory ? 1 : 0);
                    command.Parameters.AddWithValue("@sourceUrl", record.SourceUrl ?? string.Empty);
                    // Same hash as the runtime seed: standard id, clause id and body joined with bars.
                    command.Parameters.AddWithValue("@textHash", ComputeSha256(record.StandardId + "|" + record.ClauseId + "|" + record.ClauseBody));
                    command.Parameters.AddWithValue("@imageCount", record.ImageCount);
                    command.Parameters.AddWithValue("@sortOrder", record.SortOrder);
                    command.ExecuteNonQuery();
                }

                // The recount runs even when only text changed, since IsMandatory may have
                // flipped.
                RecountClauses(connection, transaction, record.StandardId);
            });
        }

        /// <summary>
        /// Deletes the listed clauses of one standard and recounts it. Returns the rows deleted.
        /// </summary>
        public int DeleteClauses(string standardId, IEnumerable<string> clauseIds)
        {
            var deleted = 0;
            Execute((connection, transaction) =>
            {
                // Distinct here is ordinal and case-sensitive, so "a" and "A" give two deletes. A
                // null entry is bound as an empty string. A null list deletes nothing, but the
                // recount below still runs.
                foreach (var clauseId in (clauseIds ?? Enumerable.Empty<string>()).Distinct())
                {
                    using (var command = Command(connection, transaction, "DELETE FROM RuleClause WHERE StandardId = @standardId AND ClauseId = @clauseId"))
                    {
                        command.Parameters.AddWithValue("@standardId", standardId ?? string.Empty);
                        command.Parameters.AddWithValue("@clauseId", clauseId ?? string.Empty);
                        // ExecuteNonQuery returns 0 for a clause id that does not exist, so the
                        // total counts only rows actually removed.
                        deleted += command.ExecuteNonQuery();
                    }
                }

                RecountClauses(connection, transaction, standardId);
            });
            return deleted;
        }

        /// <summary>
        /// Table assets of one standard by TableKey, each with its cell count. A keyword must occur
        /// in the key, section, image name, OCR text or CSV text.
        /// </summary>
        public IReadOnlyList<SmartStandardRuleDbTableAssetRecord> GetTableAssets(string standardId, string keyword)
        {
            // The keyword is handled the same way as in GetClauses.
            var pattern = ToLikePattern(keyword);
            // The correlated subquery counts cells matching both StandardId and TableKey and
            // arrives as column 11. Ordering by TableKey alone is enough, because TableKey is
            // unique within a standard as the conflict key of UpsertTableAsset.
            var sql = "SELECT a.TablePk, a.StandardId, a.TableKey, a.SectionKey, a.ImageName, a.OcrLanguage, a.OcrText, a.CsvText, a.TableJson, a.SourceImageHash, a.ImportedAt, " +
                "(SELECT COUNT(*) FROM RuleTableCell c WHERE c.StandardId = a.StandardId AND c.TableKey = a.TableKey) FROM RuleTableAsset a WHERE a.StandardId = @standardId" +
                (pattern == null ? string.Empty : " AND (a.TableKey LIKE @keyword ESCAPE '\\' OR a.SectionKey LIKE @keyword ESCAPE '\\' OR a.ImageName LIKE @keyword ESCAPE '\\' OR a.OcrText LIKE @keyword ESCAPE '\\' OR a.CsvText LIKE @keyword ESCAPE '\\')") +
                " ORDER BY a.TableKey";
            return Query(sql, command =>
            {
                command.Parameters.AddWithValue("@standardId", standardId ?? string.Empty);
                if (pattern != null)
                {
                    command.Parameters.AddWithValue("@keyword", pattern);
                }
            }, reader => new SmartStandardRuleDbTableAssetRecord
            {
                TablePk = GetInt(reader, 0),
                StandardId = GetText(reader, 1),
                TableKey = GetText(reader, 2),
                SectionKey = GetText(reader, 3),
                ImageName = GetText(reader, 4),
                OcrLanguage = GetText(reader, 5),
                OcrText = GetText(reader, 6),
                CsvText = GetText(reader, 7),
                TableJson = GetText(reader, 8),
                SourceImageHash = GetText(reader, 9),
                ImportedAt = GetText(reader, 10),
                CellCount = GetInt(reader, 11)
            });
        }

        /// <summary>
        /// Cells of one table, row by row, then column by column.
        /// </summary>
        public IReadOnlyList<SmartStandardRuleDbTableCellRecord> GetTableCells(string standardId, string tableKey)
        {
            // CellPk breaks ties when two cells share a row and column index.
            return Query("SELECT CellPk, StandardId, TableKey, RowIndex, ColumnIndex, LeftPos, TopPos, Width, Height, CellText, Confidence FROM RuleTableCell WHERE StandardId = @standardId AND TableKey = @tableKey ORDER BY RowIndex, ColumnIndex, CellPk", command =>
            {
                command.Parameters.AddWithValue("@standardId", standardId ?? string.Empty);
                command.Parameters.AddWithValue("@tableKey", tableKey ?? string.Empty);
            }, reader => new SmartStandardRuleDbTableCellRecord
            {
                CellPk = GetInt(reader, 0),
                StandardId = GetText(reader, 1),
                TableKey = GetText(reader, 2),
                RowIndex = GetInt(reader, 3),
                ColumnIndex = GetInt(reader, 4),
                LeftPos = GetInt(reader, 5),
                TopPos = GetInt(reader, 6),
                Width = GetInt(reader, 7),
                Height = GetInt(reader, 8),
                CellText = GetText(reader, 9),
                Confidence = GetInt(reader, 10)
            });
        }

        /// <summary>
        /// Inserts or updates the asset and replaces all of its cells with the given ones. Cells
        /// are stored under the asset's StandardId and TableKey, whatever their own values.
        /// </summary>
        public void UpsertTableAsset(SmartStandardRuleDbTableAssetRecord asset, IEnumerable<SmartStandardRuleDbTableCellRecord> cells)
        {
            // TablePk and CellCount are not written. An empty or null cells list leaves the asset
            // with no cells, because the old cells are deleted first.
            Execute((connection, transaction) =>
            {
                using (var command = Command(connection, transaction, "INSERT INTO RuleTableAsset(StandardId, TableKey, SectionKey, ImageName, OcrLanguage, OcrText, CsvText, TableJson, SourceImageHash, ImportedAt) VALUES(@standardId, @tableKey, @sectionKey, @imageName, @ocrLanguage, @ocrText, @csvText, @tableJson, @sourceImageHash, @importedAt) " +
                    "ON CONFLICT(StandardId, TableKey) DO UPDATE SET SectionKey = excluded.SectionKey, ImageName = excluded.ImageName, OcrLanguage = excluded.OcrLanguage, OcrText = excluded.OcrText, CsvText = excluded.CsvText, TableJson = excluded.TableJson, SourceImageHash = excluded.SourceImageHash, ImportedAt = excluded.ImportedAt"))
                {
                    command.Parameters.AddWithValue("@standardId", asset.StandardId ?? string.Empty);
                    command.Parameters.AddWithValue("@tableKey", asset.TableKey ?? string.Empty);
                    command.Parameters.AddWithValue("@sectionKey", asset.SectionKey ?? string.Empty);
                    command.Parameters.AddWithValue("@imageName", asset.ImageName ?? string.Empty);
                    command.Parameters.AddWithValue("@ocrLanguage", asset.OcrLanguage ?? string.Empty);
                    command.Parameters.AddWithValue("@ocrText", asset.OcrText ?? string.Empty);
                    command.Parameters.AddWithValue("@csvText", asset.CsvText ?? string.Empty);
                    command.Parameters.AddWithValue("@tableJson", asset.TableJson ?? string.Empty);
                    command.Parameters.AddWithValue("@sourceImageHash", asset.SourceImageHash ?? string.Empty);
                    command.Parameters.AddWithValue("@importedAt", asset.ImportedAt ?? string.Empty);
                    command.ExecuteNonQuery();
                }

                // The old cells go before the new ones are added, so the result replaces the set
                // rather than merging into it. Both steps share the transaction, so a failed
                // insert keeps the old cells.
                DeleteTableCells(connection, transaction, asset.StandardId, asset.TableKey);
                // Null cells are skipped rather than throwing.
                foreach (var cell in (cells ?? Enumerable.Empty<SmartStandardRuleDbTableCellRecord>()).Where(item => item != null))
                {
                    using (var command = Command(connection, transaction, "INSERT INTO RuleTableCell(StandardId, TableKey, RowIndex, ColumnIndex, CellText, LeftPos, TopPos, Width, Height, Confidence) VALUES(@standardId, @tableKey, @rowIndex, @columnIndex, @cellText, @leftPos, @topPos, @width, @height, @confidence)"))
                    {
                        command.Parameters.AddWithValue("@standardId", asset.StandardId ?? string.Empty);
                        command.Parameters.AddWithValue("@tableKey", asset.TableKey ?? string.Empty);
                        command.Parameters.AddWithValue("@rowIndex", cell.RowIndex);
                        command.Parameters.AddWithValue("@columnIndex", cell.ColumnIndex);
                        command.Parameters.AddWithValue("@cellText", cell.CellText ?? string.Empty);
                        command.Parameters.AddWithValue("@leftPos", cell.LeftPos);
                        command.Parameters.AddWithValue("@topPos", cell.TopPos);
                        command.Parameters.AddWithValue("@width", cell.Width);
                        command.Parameters.AddWithValue("@height", cell.Height);
                        command.Parameters.AddWithValue("@confidence", cell.Confidence);
                        command.ExecuteNonQuery();
                    }
                }
            });
        }

        /// <summary>
        /// Deletes the asset and its cells. Returns the number of asset rows deleted (0 or 1).
        /// </summary>
        public int DeleteTableAsset(string standardId, string tableKey)
        {
            var deleted = 0;
            Execute((connection, transaction) =>
            {
                // Cells are removed first, even when no asset row matches; in that case the method
                // returns 0.
                DeleteTableCells(connection, transaction, standardId, tableKey);
                using (var command = Command(connection, transaction, "DELETE FROM RuleTableAsset WHERE StandardId = @standardId AND TableKey = @tableKey"))
                {
                    command.Parameters.AddWithValue("@standardId", standardId ?? string.Empty);
                    command.Parameters.AddWithValue("@tableKey", tableKey ?? string.Empty);
                    deleted = command.ExecuteNonQuery();
                }
            });
            return deleted;
        }

        /// <summary>
        /// Each call opens a fresh connection, which the caller disposes.
        /// </summary>
        private SQLiteConnection Open()
        {
            var connection = new SQLiteConnection("Data Source=" + _databasePath + ";Version=3;");
            connection.Open();
            return connection;
        }

        /// <summary>
        /// bind may be null for queries without parameters. read is called once per row while the
        /// reader sits on that row, so it should only read columns and not advance the reader.
        /// Reads run without a transaction.
        /// </summary>
        private IReadOnlyList<T> Query<T>(string sql, Action<SQLiteCommand> bind, Func<SQLiteDataReader, T> read)
        {
            var items = new List<T>();
            using (var connection = Open())
            using (var command = Command(connection, null, sql))
            {
                bind?.Invoke(command);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(read(reader));
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Runs the writes in one transaction; nothing is committed if any of them throws.
        /// </summary>
        private void Execute(Action<SQLiteConnection, SQLiteTransaction> write)
        {
            // Commit is reached only when write returns. On an exception the transaction is
            // disposed uncommitted and the exception passes on to the caller.
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                write(connection, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// transaction is null for reads; the caller disposes the command.
        /// </summary>
        private static SQLiteCommand Command(SQLiteConnection connection, SQLiteTransaction transaction, string sql)
        {
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            return command;
        }

        private static int ExecuteForStandard(SQLiteConnection connection, SQLiteTransaction transaction, string sql, string standardId)
        {
            using (var command = Command(connection, transaction, sql))
            {
                command.Parameters.AddWithValue("@standardId", standardId ?? string.Empty);
                return command.ExecuteNonQuery();
            }
        }

        private static void RecountClauses(SQLiteConnection connection, SQLiteTransaction transaction, string standardId)
        {
            // Example: a standard with five clauses, two of them mandatory, gets ClauseCount 5 and
            // MandatoryCount 2. If no RuleStandard row has this id, the UPDATE changes nothing.
            ExecuteForStandard(connection, transaction, "UPDATE RuleStandard SET ClauseCount = (SELECT COUNT(*) FROM RuleClause WHERE StandardId = @standardId), MandatoryCount = (SELECT COUNT(*) FROM RuleClause WHERE StandardId = @standardId AND IsMandatory = 1) WHERE StandardId = @standardId", standardId);
        }

        private static void DeleteTableCells(SQLiteConnection connection, SQLiteTransaction transaction, string standardId, string tableKey)
        {
            // Shared by UpsertTableAsset and DeleteTableAsset. A null key part is bound as an
            // empty string.
            using (var command = Command(connection, transaction, "DELETE FROM RuleTableCell WHERE StandardId = @standardId AND TableKey = @tableKey"))
            {
                command.Parameters.AddWithValue("@standardId", standardId ?? string.Empty);
                command.Parameters.AddWithValue("@tableKey", tableKey ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Null for a blank keyword; otherwise the trimmed keyword with %, _ and \ escaped, wrapped
        /// in %.
        /// </summary>
        private static string ToLikePattern(string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return null;
            }

            // The backslash is escaped first; otherwise the backslashes added for % and _ would be
            // doubled again. Example: " 10%_a " becomes %10\%\_a%.
            return "%" + keyword.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        }

        /// <summary>
        /// Column indexes follow StandardColumns.
        /// </summary>
        private static SmartStandardRuleDbStandardRecord ReadStandard(SQLiteDataReader reader)
        {
            return new SmartStandardRuleDbStandardRecord
            {
                StandardId = GetText(reader, 0),
                StandardCode = GetText(reader, 1),
                StandardName = GetText(reader, 2),
                MarkdownText = GetText(reader, 3),
                SourceJsonName = GetText(reader, 4),
                SourceMarkdownName = GetText(reader, 5),
                SourceFolderPath = GetText(reader, 6),
                SourceJsonPath = GetText(reader, 7),
                SourceMarkdownPath = GetText(reader, 8),
                SourceFingerprint = GetText(reader, 9),
                SourceUpdatedAt = GetText(reader, 10),
                ClauseCount = GetInt(reader, 11),
                MandatoryCount = GetInt(reader, 12),
                ImageCount = GetInt(reader, 13),
                ImportedAt = GetText(reader, 14)
            };
        }

        /// <summary>
        /// Column indexes follow ClauseColumns.
        /// </summary>
        private static SmartStandardRuleDbClauseRecord ReadClause(SQLiteDataReader reader)
        {
            return new SmartStandardRuleDbClauseRecord
            {
                ClausePk = GetInt(reader, 0),
                StandardId = GetText(reader, 1),
                ClauseId = GetText(reader, 2),
                SectionId = GetText(reader, 3),
                SectionTitle = GetText(reader, 4),
                ClauseTitle = GetText(reader, 5),
                ClauseBody = GetText(reader, 6),
                ClauseExplanation = GetText(reader, 7),
                IsMandatory = GetInt(reader, 8) != 0,
                ImageCount = GetInt(reader, 9),
                SortOrder = GetInt(reader, 10),
                SourceUrl = GetText(reader, 11)
            };
        }

        private static string GetText(SQLiteDataReader reader, int index)
        {
            // NULL reads as an empty string; other values are converted to text.
            return reader.IsDBNull(index) ? string.Empty : Convert.ToString(reader.GetValue(index)) ?? string.Empty;
        }

        private static int GetInt(SQLiteDataReader reader, int index)
        {
            // NULL reads as 0. SQLite integers arrive as 64-bit values, so one outside the int
            // range throws OverflowException, and non-numeric text throws FormatException.
            return reader.IsDBNull(index) ? 0 : Convert.ToInt32(reader.GetValue(index));
        }

        private static string ComputeSha256(string text)
        {
            // Returns the 32-byte hash of the UTF-8 text as 64 upper-case hex digits without
            // dashes. Null text hashes as an empty string.
            using (var sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty))).Replace("-", string.Empty);
            }
        }
    }
}
