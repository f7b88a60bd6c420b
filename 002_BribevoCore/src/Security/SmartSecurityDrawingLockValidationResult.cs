namespace Bribevo.Core.Security
{
    /// <summary>
    /// Outcome of <see cref="SmartSecurityDrawingLockRuntime.ValidateAndTouch"/>.
    /// </summary>
    public sealed class SmartSecurityDrawingLockValidationResult
    {
        public bool IsAllowed { get; set; }

        /// <summary>
        /// True when <see cref="UpdatedGrant"/> differs from the stored grant and must be written
        /// back to the drawing.
        /// </summary>
        public bool ShouldPersistUpdate { get; set; }

        /// <summary>
        /// The grant after this open; an unchanged copy when the open is refused, null when there
        /// was no grant.
        /// </summary>
        public SmartSecurityDrawingLockGrant UpdatedGrant { get; set; }

        public string Message { get; set; } = string.Empty;
    }
}
