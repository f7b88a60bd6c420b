using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Bribevo.Core.Security
{
    /// <summary>
    /// Text form of a <see cref="SmartSecurityDrawingLockGrant"/> for the XRECORDs of the
    /// BRIBEVO_EMBED_LOCK dictionary, using the generated EmbedLock script's scheme: the fields are
    /// joined with '|', a checksum (sum of the payload bytes) is written in front, and the payload
    /// is XORed with a one-byte key. Unlike the script, the XORed bytes are written as hex so the
    /// text stays ASCII, and the key leads the text so any reader can decode it:
    /// <c>key|checksum|HEX(payload XOR key)</c>.
    /// </summary>
    /// <remarks>
    /// The checksum only detects edits and damage; it is no protection against someone who knows
    /// the format. Payload fields, in the script's order: MachineCode, OpenCount,
    /// FirstOpenUtcTicks, LastOpenUtcTicks, FirstOpenCalendarDate, LastOpenCalendarDate,
    /// MaxOpenCount, ValidDays, AutoDestroy (0/1), IssuerMachineCode.
    /// </remarks>
    public static class SmartSecurityDrawingLockCodec
    {
        /// <summary>
        /// Key used when the configured key is missing, not a number or 0 modulo 256.
        /// </summary>
        public const int DefaultXorKey = 73;

        private const char Separator = '|';
        private const int PayloadFieldCount = 10;
        private const int MinimumPayloadFieldCount = 9;
        private const int MaximumEncodedLength = 8192;

        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        private static readonly IReadOnlyList<string> _xRecordNames =
            Array.AsReadOnly(new[] { "AUTH_MAIN", "AUTH_BAK_A", "AUTH_BAK_B" });

        /// <summary>
        /// Records that each hold the same encoded text, as in the generated script.
        /// </summary>
        public static IReadOnlyList<string> XRecordNames => _xRecordNames;

        /// <summary>
        /// Reduces a key given as decimal text to the byte key actually used (1–255).
        /// </summary>
        public static int NormalizeXorKey(string xorKey)
        {
            int parsed;
            if (string.IsNullOrWhiteSpace(xorKey)
                || !int.TryParse(xorKey.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return DefaultXorKey;
            }

            return NormalizeXorKey(parsed);
        }

        public static string Encode(SmartSecurityDrawingLockGrant grant)
        {
            if (grant == null)
            {
                throw new ArgumentNullException(nameof(grant));
            }

            var raw = string.Join(Separator.ToString(), new[]
            {
                CheckText(grant.MachineCode, nameof(grant.MachineCode)),
                grant.OpenCount.ToString(CultureInfo.InvariantCulture),
                grant.FirstOpenUtcTicks.ToString(CultureInfo.InvariantCulture),
                grant.LastOpenUtcTicks.ToString(CultureInfo.InvariantCulture),
                CheckText(grant.FirstOpenCalendarDate, nameof(grant.FirstOpenCalendarDate)),
                CheckText(grant.LastOpenCalendarDate, nameof(grant.LastOpenCalendarDate)),
                grant.MaxOpenCount.ToString(CultureInfo.InvariantCulture),
                grant.ValidDays.ToString(CultureInfo.InvariantCulture),
                grant.AutoDestroy ? "1" : "0",
                CheckText(grant.IssuerMachineCode, nameof(grant.IssuerMachineCode))
            });

            var key = NormalizeXorKey(grant.XorKey);
            var bytes = StrictUtf8.GetBytes(raw);
            var hex = new StringBuilder(bytes.Length * 2);
            foreach (var value in bytes)
            {
                hex.Append(((byte)(value ^ key)).ToString("X2", CultureInfo.InvariantCulture));
            }

            return key.ToString(CultureInfo.InvariantCulture) + Separator
                   + Checksum(bytes).ToString(CultureInfo.InvariantCulture) + Separator
                   + hex;
        }

        /// <summary>
        /// Never throws; blank, malformed, tampered (checksum mismatch) or out-of-range text gives
        /// false and a null grant.
        /// </summary>
        public static bool TryDecode(string encoded, out SmartSecurityDrawingLockGrant grant)
        {
            grant = null;
            try
            {
                return TryDecodeCore(encoded, out grant);
            }
            catch (Exception)
            {
                grant = null;
                return false;
            }
        }

        private static bool TryDecodeCore(string encoded, out SmartSecurityDrawingLockGrant grant)
        {
            grant = null;
            if (string.IsNullOrWhiteSpace(encoded) || encoded.Length > MaximumEncodedLength)
            {
                return false;
            }

            var parts = encoded.Trim().Split(Separator);
            if (parts.Length != 3)
            {
                return false;
            }

            int key;
            long checksum;
            if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out key)
                || key < 1 || key > 255
                || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out checksum))
            {
                return false;
            }

            var hex = parts[2];
            if (hex.Length == 0 || hex.Length % 2 != 0)
            {
                return false;
            }

            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                byte value;
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
                {
                    return false;
                }

                bytes[i] = (byte)(value ^ key);
            }

            if (Checksum(bytes) != checksum)
            {
                return false;
            }

            var fields = StrictUtf8.GetString(bytes).Split(Separator);
            if (fields.Length < MinimumPayloadFieldCount || fields.Length > PayloadFieldCount)
            {
                return false;
            }

            int openCount, maxOpenCount, validDays;
            long firstTicks, lastTicks;
            if (!TryParseInt(fields[1], out openCount)
                || !TryParseTicks(fields[2], out firstTicks)
                || !TryParseTicks(fields[3], out lastTicks)
                || !TryParseInt(fields[6], out maxOpenCount) || maxOpenCount <= 0
                || !TryParseInt(fields[7], out validDays) || validDays <= 0
                || (fields[8] != "0" && fields[8] != "1"))
            {
                return false;
            }

            grant = new SmartSecurityDrawingLockGrant
            {
                MachineCode = fields[0],
                OpenCount = openCount,
                FirstOpenUtcTicks = firstTicks,
                LastOpenUtcTicks = lastTicks,
                FirstOpenCalendarDate = fields[4],
                LastOpenCalendarDate = fields[5],
                MaxOpenCount = maxOpenCount,
                ValidDays = validDays,
                AutoDestroy = fields[8] == "1",
                IssuerMachineCode = fields.Length > 9 ? fields[9] : string.Empty,
                XorKey = key
            };
            return true;
        }

        private static int NormalizeXorKey(int key)
        {
            var reduced = key & 0xFF;
            return reduced == 0 ? DefaultXorKey : reduced;
        }

        /// <summary>
        /// Same checksum as the script: the sum of the payload's byte values.
        /// </summary>
        private static long Checksum(byte[] bytes)
        {
            long total = 0;
            foreach (var value in bytes)
            {
                total += value;
            }

            return total;
        }

        private static string CheckText(string value, string fieldName)
        {
            var text = value ?? string.Empty;
            foreach (var ch in text)
            {
                if (ch == Separator || char.IsControl(ch))
                {
                    throw new ArgumentException("锁图字段不能包含 '|' 或控制字符。", fieldName);
                }
            }

            return text;
        }

        private static bool TryParseInt(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryParseTicks(string text, out long value)
        {
            return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value)
                   && value <= DateTime.MaxValue.Ticks;
        }
    }
}
