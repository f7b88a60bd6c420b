using System.Data.SQLite;
using System.Web.Script.Serialization;

namespace Bribevo.Core.Standards
{
    /// <summary>
    /// One imported standard, with counts and source file details. Every string property defaults
    /// to empty, not null.
    /// </summary>
    public sealed class SmartStandardRuleDbStandardRecord
    {
        public string StandardId { get; set; } = string.Empty;

        public string StandardCode { get; set; } = string.Empty;

        public string StandardName { get; set; } = string.Empty;

        public int ClauseCount { get; set; }

        public int MandatoryCount { get; set; }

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

        /// <summary>
        /// Used as the list display text. When the code is blank or whitespace, only the name is
        /// shown; otherwise it reads "code - name".
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(StandardCode)
                ? StandardName
                : $"{StandardCode} - {StandardName}";
        }
    }

    /// <summary>
    /// One clause of a standard. ClausePk is the row key, StandardId links the clause to its
    /// standard, and SortOrder sets the display order.
    /// </summary>
    public sealed class SmartStandardRuleDbClauseRecord
    {
        public int ClausePk { get; set; }

        public string StandardId { get; set; } = string.Empty;

        public string ClauseId { get; set; } = string.Empty;

        public string SectionId { get; set; } = string.Empty;

        public string SectionTitle { get; set; } = string.Empty;

        public string ClauseTitle { get; set; } = string.Empty;

        public string ClauseBody { get; set; } = string.Empty;

        public string ClauseExplanation { get; set; } = string.Empty;

        public bool IsMandatory { get; set; }

        public int ImageCount { get; set; }

        public int SortOrder { get; set; }

        public string SourceUrl { get; set; } = string.Empty;

        /// <summary>
        /// Holds selection state for the user interface alongside the stored clause data.
        /// </summary>
        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// A table image from a standard, with its OCR text and the table built from it as CSV and
    /// JSON. CellCount gives the number of cells recorded.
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

        public int CellCount { get; set; }

        public string ImportedAt { get; set; } = string.Empty;

        /// <summary>
        /// Shows "key - image", or only the image name when the key is blank.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(TableKey)
                ? ImageName
                : $"{TableKey} - {ImageName}";
        }
    }

    /// <summary>
    /// One OCR table cell. RowIndex and ColumnIndex place the cell in the grid; the position and
    /// size fields give its box in the image.
    /// </summary>
    public sealed class SmartStandardRuleDbTableCellRecord
    {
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
}
