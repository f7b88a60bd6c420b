namespace Bribevo.Core.Security
{
    /// <summary>
    /// User settings for drawing encryption. Unset or invalid values are filled in by
    /// <see cref="SmartSecurityRuntimeService"/> when it normalizes the options (30 days, 50 opens,
    /// XOR key "73", Desktop\BRIBEVO_Security); that normalization writes into this instance.
    /// </summary>
    public sealed class SmartSecurityDrawingEncryptOptions
    {
        /// <summary>
        /// Days the drawing stays usable, counted from its first open.
        /// </summary>
        public int ValidDays { get; set; }

        /// <summary>
        /// Number of opens allowed before the drawing is locked.
        /// </summary>
        public int MaxOpenCount { get; set; }

        /// <summary>
        /// XOR key as decimal text; anything that does not parse as an integer is replaced.
        /// </summary>
        public string XorKey { get; set; }

        /// <summary>
        /// Directory for exported scripts and encrypted copies.
        /// </summary>
        public string OutputDirectory { get; set; }
    }
}
