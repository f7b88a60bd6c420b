namespace Bribevo.Core.Standards
{
    /// <summary>
    /// One standard offered for the general-plan distance review. GroupName places it in one of
    /// the review dialog's lists: "COMMON", "PROFESSIONAL" or "GUIDE" (trimmed, any case). String
    /// properties start empty, not null.
    /// </summary>
    public sealed class SmartStandardSelectionItem
    {
        public string StandardId { get; set; } = string.Empty;

        public string GroupName { get; set; } = string.Empty;

        public string DisplayText { get; set; } = string.Empty;

        /// <summary>
        /// The item goes straight into a CheckedListBox, which shows this text.
        /// </summary>
        public override string ToString()
        {
            return DisplayText;
        }
    }
}
