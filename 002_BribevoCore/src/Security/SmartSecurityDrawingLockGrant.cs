namespace Bribevo.Core.Security
{
    /// <summary>
    /// The lock record stored in a drawing. Its fields follow the generated EmbedLock script's
    /// payload (machine, open count, first/last open, first/last calendar date, limits,
    /// auto-destroy), with UTC ticks in place of the script's Julian dates.
    /// </summary>
    public sealed class SmartSecurityDrawingLockGrant
    {
        /// <summary>
        /// Machine code the drawing is bound to; empty until the first open binds it.
        /// </summary>
        public string MachineCode { get; set; } = string.Empty;

        /// <summary>
        /// Machine code of the computer that wrote the lock; informational only.
        /// </summary>
        public string IssuerMachineCode { get; set; } = string.Empty;

        /// <summary>
        /// Opens counted so far; a fresh grant starts at 0.
        /// </summary>
        public int OpenCount { get; set; }

        public int MaxOpenCount { get; set; }

        /// <summary>
        /// Days the drawing stays usable, counted from <see cref="FirstOpenUtcTicks"/>.
        /// </summary>
        public int ValidDays { get; set; }

        /// <summary>
        /// UTC ticks of the first open; 0 until the first open.
        /// </summary>
        public long FirstOpenUtcTicks { get; set; }

        /// <summary>
        /// UTC ticks of the latest open, used for the clock-rollback check; 0 until the first open.
        /// </summary>
        public long LastOpenUtcTicks { get; set; }

        /// <summary>
        /// Local calendar time of the first open as "yyyyMMdd.HHmmss" (the script's CDATE form);
        /// empty until the first open.
        /// </summary>
        public string FirstOpenCalendarDate { get; set; } = string.Empty;

        /// <summary>
        /// Local calendar time of the latest open as "yyyyMMdd.HHmmss"; empty until the first open.
        /// </summary>
        public string LastOpenCalendarDate { get; set; } = string.Empty;

        /// <summary>
        /// Always false: a violation locks the drawing and never clears it.
        /// </summary>
        public bool AutoDestroy { get; set; }

        /// <summary>
        /// Byte key (1–255) the codec XORs the payload with.
        /// </summary>
        public int XorKey { get; set; } = SmartSecurityDrawingLockCodec.DefaultXorKey;

        public SmartSecurityDrawingLockGrant Clone()
        {
            return (SmartSecurityDrawingLockGrant)MemberwiseClone();
        }
    }
}
