using System;
using System.Globalization;

namespace Bribevo.Core.Security
{
    /// <summary>
    /// Creates lock grants and checks them on open: machine binding, clock rollback, expiry and
    /// open count, in the same order as the generated EmbedLock script.
    /// </summary>
    public static class SmartSecurityDrawingLockRuntime
    {
        /// <summary>
        /// A clock this far behind the last open is still accepted, to allow for small
        /// corrections and time-zone or sync drift.
        /// </summary>
        public static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Builds an unbound grant: the machine that opens it first gets bound. <paramref name="machineCode"/>
        /// is the writing machine, kept as <see cref="SmartSecurityDrawingLockGrant.IssuerMachineCode"/>.
        /// </summary>
        public static SmartSecurityDrawingLockGrant CreateInitialGrant(string machineCode, SmartSecurityDrawingEncryptOptions normalized)
        {
            if (normalized == null)
            {
                throw new ArgumentNullException(nameof(normalized));
            }

            if (normalized.ValidDays <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(normalized), "有效天数必须大于 0。");
            }

            if (normalized.MaxOpenCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(normalized), "最大打开次数必须大于 0。");
            }

            return new SmartSecurityDrawingLockGrant
            {
                MachineCode = string.Empty,
                IssuerMachineCode = (machineCode ?? string.Empty).Trim(),
                OpenCount = 0,
                MaxOpenCount = normalized.MaxOpenCount,
                ValidDays = normalized.ValidDays,
                FirstOpenUtcTicks = 0,
                LastOpenUtcTicks = 0,
                FirstOpenCalendarDate = string.Empty,
                LastOpenCalendarDate = string.Empty,
                AutoDestroy = false,
                XorKey = SmartSecurityDrawingLockCodec.NormalizeXorKey(normalized.XorKey)
            };
        }

        /// <summary>
        /// Checks one open of a locked drawing on <paramref name="machineCode"/> at
        /// <paramref name="utcNow"/>. An allowed open returns an updated copy (count + 1, last open,
        /// and on the first open the machine binding) to be written back; the passed grant is
        /// never modified.
        /// </summary>
        public static SmartSecurityDrawingLockValidationResult ValidateAndTouch(SmartSecurityDrawingLockGrant grant, string machineCode, DateTime utcNow)
        {
            if (grant == null)
            {
                return Refuse(null, "图纸已被锁定：锁定数据无效。");
            }

            var current = grant.Clone();
            if (current.MaxOpenCount <= 0 || current.ValidDays <= 0 || current.OpenCount < 0)
            {
                return Refuse(current, "图纸已被锁定：锁定数据已损坏。");
            }

            var machine = (machineCode ?? string.Empty).Trim();
            if (machine.Length == 0)
            {
                return Refuse(current, "图纸已被锁定：无法获取当前机器码。");
            }

            var boundMachine = (current.MachineCode ?? string.Empty).Trim();
            var isFirstOpen = boundMachine.Length == 0;
            if (!isFirstOpen && !string.Equals(boundMachine, machine, StringComparison.Ordinal))
            {
                return Refuse(current, "图纸已被锁定：当前机器与首次打开的机器不一致。");
            }

            var now = ToUtc(utcNow);
            if (current.LastOpenUtcTicks > 0 && now.Ticks < current.LastOpenUtcTicks - ClockRollbackTolerance.Ticks)
            {
                return Refuse(current, "图纸已被锁定：检测到系统时间回拨。");
            }

            if (current.FirstOpenUtcTicks > 0 && now.Ticks - current.FirstOpenUtcTicks > TimeSpan.FromDays(current.ValidDays).Ticks)
            {
                return Refuse(current, "图纸已被锁定：授权已过期（有效期 " + current.ValidDays + " 天）。");
            }

            if (current.OpenCount >= current.MaxOpenCount)
            {
                return Refuse(current, "图纸已被锁定：打开次数已用完。");
            }

            var calendarDate = now.ToLocalTime().ToString("yyyyMMdd.HHmmss", CultureInfo.InvariantCulture);
            if (isFirstOpen)
            {
                current.MachineCode = machine;
                current.FirstOpenUtcTicks = now.Ticks;
                current.FirstOpenCalendarDate = calendarDate;
            }

            current.OpenCount++;
            // Within the tolerance the clock may sit slightly behind the last open; the stored
            // value never moves backwards.
            if (now.Ticks > current.LastOpenUtcTicks)
            {
                current.LastOpenUtcTicks = now.Ticks;
                current.LastOpenCalendarDate = calendarDate;
            }

            var expiresLocal = new DateTime(current.FirstOpenUtcTicks, DateTimeKind.Utc).AddDays(current.ValidDays).ToLocalTime();
            var message = (isFirstOpen ? "图纸已绑定当前机器。" : "图纸授权校验通过。")
                          + "第 " + current.OpenCount + "/" + current.MaxOpenCount + " 次打开，剩余 "
                          + (current.MaxOpenCount - current.OpenCount) + " 次，有效期至 "
                          + expiresLocal.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "。";
            return new SmartSecurityDrawingLockValidationResult
            {
                IsAllowed = true,
                ShouldPersistUpdate = true,
                UpdatedGrant = current,
                Message = message
            };
        }

        private static SmartSecurityDrawingLockValidationResult Refuse(SmartSecurityDrawingLockGrant unchanged, string message)
        {
            return new SmartSecurityDrawingLockValidationResult
            {
                IsAllowed = false,
                ShouldPersistUpdate = false,
                UpdatedGrant = unchanged,
                Message = message
            };
        }

        /// <summary>
        /// Local times are converted; Unspecified is taken as UTC, as the name of the parameter says.
        /// </summary>
        private static DateTime ToUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Local)
            {
                return value.ToUniversalTime();
            }

            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }
}
