/*
 * Holds the fixed description of one rule document: its file name, display name, category and two
 * flags, all set once in the constructor and read-only afterwards.
 */
namespace Bribevo.Core.Standards
{
    public sealed class SmartStandardRuleDocumentDefinition
    {
        public SmartStandardRuleDocumentDefinition(
            string fileName,
            string displayName,
            SmartStandardCategory category,
            bool isEditable,
            bool isManualDocument)
        {
            // Values are stored as given, with no null checks.
            FileName = fileName;
            DisplayName = displayName;
            Category = category;
            IsEditable = isEditable;
            IsManualDocument = isManualDocument;
        }

        public string FileName { get; }

        public string DisplayName { get; }

        public SmartStandardCategory Category { get; }

        public bool IsEditable { get; }

        public bool IsManualDocument { get; }

        /// <summary>
        /// Returns DisplayName, which is null if none was given.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
