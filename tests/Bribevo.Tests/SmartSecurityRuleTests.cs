/*
 * Tests the lock rules directly on grant objects, with no host involved.
 * SmartSecurityDrawingLockRuntime.ValidateAndTouch decides whether an open is allowed and returns
 * an updated grant. SmartSecurityDrawingLockCodec turns a grant into text and back. Opens are
 * chained by feeding each UpdatedGrant into the next call, at times offset from the fixed UTC
 * Start. The cases cover machine binding, the open limit, expiry, a clock set back, and a tampered
 * or empty payload.
 */
using System;
using Bribevo.Core.Security;
using Xunit;

namespace Bribevo.Tests
{
    public class SmartSecurityRuleTests
    {
        /// <summary>
        /// A fixed UTC instant keeps tick comparisons and day offsets exact.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2024, 3, 1, 8, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Defaults are 3 opens within 30 days, issued by "ISSUER". The new grant has no machine
        /// bound.
        /// </summary>
        private static SmartSecurityDrawingLockGrant NewGrant(int maxOpenCount = 3, int validDays = 30)
        {
            return SmartSecurityDrawingLockRuntime.CreateInitialGrant("ISSUER", new SmartSecurityDrawingEncryptOptions
            {
                ValidDays = validDays,
                MaxOpenCount = maxOpenCount,
                XorKey = "73"
            });
        }

        /// <summary>
        /// Asserts the open is allowed, showing the refusal message on failure, and returns the
        /// updated grant for the next step.
        /// </summary>
        private static SmartSecurityDrawingLockGrant Open(SmartSecurityDrawingLockGrant grant, string machine, DateTime utcNow)
        {
            var result = SmartSecurityDrawingLockRuntime.ValidateAndTouch(grant, machine, utcNow);
            Assert.True(result.IsAllowed, result.Message);
            return result.UpdatedGrant;
        }

        [Fact]
        public void FirstOpenBindsTheMachineAndCountsTheOpen()
        {
            var grant = NewGrant();
            Assert.Equal(string.Empty, grant.MachineCode);

            var result = SmartSecurityDrawingLockRuntime.ValidateAndTouch(grant, "PC-A", Start);

            Assert.True(result.IsAllowed);
            Assert.True(result.ShouldPersistUpdate);
            Assert.Equal("PC-A", result.UpdatedGrant.MachineCode);
            Assert.Equal(1, result.UpdatedGrant.OpenCount);
            Assert.Equal(Start.Ticks, result.UpdatedGrant.FirstOpenUtcTicks);
            Assert.Equal(Start.Ticks, result.UpdatedGrant.LastOpenUtcTicks);
            // The grant passed in still has 0 opens: the counted open exists only in the grant
            // that ValidateAndTouch returns.
            Assert.Equal(0, grant.OpenCount);
        }

        [Fact]
        public void AnotherMachineIsRefused()
        {
            var grant = Open(NewGrant(), "PC-A", Start);

            var result = SmartSecurityDrawingLockRuntime.ValidateAndTouch(grant, "PC-B", Start.AddHours(1));

            Assert.False(result.IsAllowed);
            // A refusal also asks for no update to be written back.
            Assert.False(result.ShouldPersistUpdate);
            Assert.Contains("机器", result.Message);
        }

        [Fact]
        public void OpensBeyondTheMaximumAreRefused()
        {
            var grant = NewGrant(maxOpenCount: 2);
            grant = Open(grant, "PC-A", Start);
            grant = Open(grant, "PC-A", Start.AddHours(1));

            // This is the third open against a limit of 2. Opens one and two were allowed, so this
            // one exceeds the limit.
            var result = SmartSecurityDrawingLockRuntime.ValidateAndTouch(grant, "PC-A", Start.AddHours(2));

            Assert.False(result.IsAllowed);
            Assert.Equal("图纸已被锁定：打开次数已用完。", result.Message);
        }

        [Fact]
        public void OpenAfterTheValidDaysIsRefused()
        {
            var grant = Open(NewGrant(validDays: 7), "PC-A", Start);

            // An open exactly 7 days after the first one is still allowed, and one minute later it
            // is refused, so the end of the window is inclusive.
            Assert.True(SmartSecurityDrawingLockRuntime.ValidateAndTouch(grant, "PC-A", Start.AddDays(7)).IsAllowed);
            var result = SmartSecurityDrawingLockRuntime.ValidateAndTouch(grant, "PC-A", Start.AddDays(7).AddMinutes(1));

            Assert.False(result.IsAllowed);
            Assert.Contains("过期", result.Message);
        }

        [Fact]
        public void ClockRolledBackBeforeTheLastOpenIsRefused()
        {
            var grant = Open(NewGrant(), "PC-A", Start);

            // An open two minutes before the last one is tolerated, while one an hour before is
            // refused as a rolled-back clock. The allowed slack lies somewhere between those two.
            Assert.True(SmartSecurityDrawingLockRuntime.ValidateAndTouch(grant, "PC-A", Start.AddMinutes(-2)).IsAllowed);
            var result = SmartSecurityDrawingLockRuntime.ValidateAndTouch(grant, "PC-A", Start.AddHours(-1));

            Assert.False(result.IsAllowed);
            Assert.Contains("时间回拨", result.Message);
        }

        [Fact]
        public void CodecRoundTripsAGrantAsAsciiText()
        {
            // Binds a distinctive machine code so the test can check that its first characters do
            // not appear verbatim in the encoded text.
            var grant = Open(NewGrant(), "k3Jx+/Q9wLw=", Start);

            var encoded = SmartSecurityDrawingLockCodec.Encode(grant);
            // Every encoded character must be printable ASCII, 0x20 through 0x7E.
            Assert.DoesNotContain(encoded, ch => ch < 0x20 || ch > 0x7E);
            Assert.DoesNotContain("k3Jx", encoded);
            Assert.True(SmartSecurityDrawingLockCodec.TryDecode(encoded, out var decoded));

            Assert.Equal(grant.MachineCode, decoded.MachineCode);
            Assert.Equal("ISSUER", decoded.IssuerMachineCode);
            Assert.Equal(1, decoded.OpenCount);
            Assert.Equal(3, decoded.MaxOpenCount);
            Assert.Equal(30, decoded.ValidDays);
            Assert.Equal(Start.Ticks, decoded.FirstOpenUtcTicks);
            Assert.Equal(grant.LastOpenCalendarDate, decoded.LastOpenCalendarDate);
            Assert.Equal(new[] { "AUTH_MAIN", "AUTH_BAK_A", "AUTH_BAK_B" }, SmartSecurityDrawingLockCodec.XRecordNames);
        }

        [Fact]
        public void TamperedPayloadIsRefused()
        {
            var encoded = SmartSecurityDrawingLockCodec.Encode(NewGrant());
            // Swaps only the last character between '0' and '1', so the length stays the same and
            // only the content changes. Decoding must then fail and leave the out grant null.
            var last = encoded[encoded.Length - 1];
            var tampered = encoded.Substring(0, encoded.Length - 1) + (last == '0' ? '1' : '0');

            Assert.False(SmartSecurityDrawingLockCodec.TryDecode(tampered, out var grant));
            Assert.Null(grant);
            Assert.False(SmartSecurityDrawingLockCodec.TryDecode(string.Empty, out _));
        }
    }
}
