/*
 * Keeps email-and-password accounts for a personal center in one JSON file, with login,
 * registration through an emailed six-digit code, and password reset through the same kind of
 * code. Each public method loads the whole state from the file, normalizes it and drops expired
 * codes, changes it in memory, then writes it all back, so the file is the only state shared
 * between calls. Requesting a code stores a peppered SHA-256 hash of it with an expiry and mails
 * the code over SMTP settings read from environment variables. A later register or reset call
 * consumes the matching record, and passwords are stored as a random salt plus a PBKDF2 hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Bribevo.Core.Printing;

namespace Bribevo.Core.PersonalCenter
{
    public sealed class PersonalCenterAccountStore
    {
        /// <summary>
        /// Used both when hashing and when verifying; the count is not saved with each account, so
        /// changing it makes every stored password fail verification.
        /// </summary>
        private const int PasswordHashIterations = 10000;
        /// <summary>
        /// Checked by TryValidateVerificationCode and used as the zero-padding width in
        /// GenerateRegisterVerificationCode, whose modulus of 1000000 is written separately and
        /// must stay ten to this power.
        /// </summary>
        private const int RegisterVerificationCodeLength = 6;
        /// <summary>
        /// The mail body states ten minutes as literal text, so the two must be changed together.
        /// </summary>
        private static readonly TimeSpan RegisterVerificationCodeLifetime = TimeSpan.FromMinutes(10d);
        /// <summary>
        /// Prefixed to every code before hashing, so each stored code hash depends on these bytes;
        /// changing them makes all pending codes fail to match.
        /// </summary>
        private static readonly byte[] RegisterVerificationPepper = Encoding.UTF8.GetBytes("REPLACE_WITH_REGISTER_VERIFICATION_PEPPER");
        private static readonly StringComparer EmailComparer = StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// Evaluated once per instance; the directory comes from the printing configuration
        /// catalog.
        /// </summary>
        private readonly string _path = Path.Combine(SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(), "personal-center-auth.json");

        /// <summary>
        /// Empty when nothing was remembered, when the file is missing or when it cannot be read.
        /// </summary>
        public string GetLastEmail()
        {
            return Load().LastEmail ?? string.Empty;
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: email format, non-blank
        /// password, account exists, password matches. Only a full success writes the file.
        /// </summary>
        public bool TryLogin(string email, string password, bool rememberEmail, out string message)
        {
            email = NormalizeEmail(email);
            password = password ?? string.Empty;
            if (!TryValidateEmail(email, out message))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                message = "请输入密码。";
                return false;
            }

            PersonalCenterAccountState state = Load();
            PersonalCenterAccountRecord account = state.Accounts.FirstOrDefault(item =>
                EmailComparer.Equals(item.Email ?? string.Empty, email));
            if (account == null)
            {
                message = "该邮箱尚未注册。";
                return false;
            }

            if (!VerifyPassword(password, account.PasswordSaltBase64, account.PasswordHashBase64))
            {
                message = "密码错误。";
                return false;
            }

            // Logging in without rememberEmail clears any email remembered by an earlier login,
            // while SignedInEmail is set either way.
            state.LastEmail = rememberEmail ? email : string.Empty;
            state.SignedInEmail = email;
            Save(state);
            message = "登录成功。";
            return true;
        }

        /// <summary>
        /// On success verificationCode holds the plain code that was mailed; on any failure it is
        /// empty.
        /// </summary>
        public bool TryRequestRegisterVerificationCode(string email, out string verificationCode, out string message)
        {
            verificationCode = string.Empty;
            email = NormalizeEmail(email);
            if (!TryValidateEmail(email, out message))
            {
                return false;
            }

            PersonalCenterAccountState state = Load();
            CleanupExpiredRegisterVerifications(state);
            verificationCode = GenerateRegisterVerificationCode();
            string codeHash = HashRegisterVerificationCode(email, verificationCode);
            // Dropping older records for this email first keeps at most one pending code per
            // email, so only the newest requested code can be consumed.
            state.PendingRegisterVerifications.RemoveAll(item =>
                EmailComparer.Equals(item.Email ?? string.Empty, email));
            state.PendingRegisterVerifications.Add(new PersonalCenterRegisterVerificationRecord
            {
                Email = email,
                CodeHashBase64 = codeHash,
                CreatedUtcTicks = DateTime.UtcNow.Ticks,
                ExpiresUtcTicks = DateTime.UtcNow.Add(RegisterVerificationCodeLifetime).Ticks
            });
            // Saved before the mail is sent, so if sending fails the hash stays in the file until
            // it expires or a new request replaces it.
            Save(state);

            string mailMessage;
            if (TrySendVerificationEmail(email, verificationCode, out mailMessage))
            {
                message = mailMessage;
            }
            else
            {
                // Cleared so a caller never gets a code that was not delivered.
                verificationCode = string.Empty;
                // Failure texts from TrySendVerificationEmail end in a comma, and this appends the
                // retry prompt after it.
                message = mailMessage + "请稍后重试。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Input checks (email, code format, non-blank password, matching confirmation) run before
        /// the file is read; the code is consumed only after the email is found to be free.
        /// </summary>
        public bool TryRegister(string email, string verificationCode, string password, string confirmPassword, out string message)
        {
            email = NormalizeEmail(email);
            verificationCode = NormalizeVerificationCode(verificationCode);
            password = password ?? string.Empty;
            confirmPassword = confirmPassword ?? string.Empty;
            if (!TryValidateEmail(email, out message))
            {
                return false;
            }

            if (!TryValidateVerificationCode(verificationCode, out message))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                message = "请输入密码。";
                return false;
            }

            if (!string.Equals(password, confirmPassword, StringComparison.Ordinal))
            {
                message = "两次输入的密码不一致。";
                return false;
            }

            PersonalCenterAccountState state = Load();
            // Checked before consuming, so a code is not spent on an email that already has an
            // account.
            if (state.Accounts.Any(item => EmailComparer.Equals(item.Email ?? string.Empty, email)))
            {
                message = "该邮箱已经注册。";
                return false;
            }

            if (!TryConsumeRegisterVerificationCode(state, email, verificationCode, out message))
            {
                // Saved even on failure because consuming may have removed an expired record; a
                // wrong code leaves its record in place, so the user can retry until expiry.
                Save(state);
                return false;
            }

            string saltBase64;
            string hashBase64;
            CreatePasswordHash(password, out saltBase64, out hashBase64);
            state.Accounts.Add(new PersonalCenterAccountRecord
            {
                Email = email,
                PasswordSaltBase64 = saltBase64,
                PasswordHashBase64 = hashBase64,
                CreatedUtcTicks = DateTime.UtcNow.Ticks,
                UpdatedUtcTicks = DateTime.UtcNow.Ticks
            });
            // Registration remembers the email but does not sign in, so a separate TryLogin is
            // still needed.
            state.LastEmail = email;
            state.SignedInEmail = string.Empty;
            Save(state);
            message = "注册成功。";
            return true;
        }

        /// <summary>
        /// Uses the same pending-code list as registration, so a code obtained through
        /// TryRequestRegisterVerificationCode is what this method consumes; it needs an existing
        /// account instead of a free email.
        /// </summary>
        public bool TryResetPassword(string email, string verificationCode, string newPassword, string confirmPassword, out string message)
        {
            email = NormalizeEmail(email);
            verificationCode = NormalizeVerificationCode(verificationCode);
            newPassword = newPassword ?? string.Empty;
            confirmPassword = confirmPassword ?? string.Empty;
            if (!TryValidateEmail(email, out message))
            {
                return false;
            }

            if (!TryValidateVerificationCode(verificationCode, out message))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(newPassword))
            {
                message = "请输入新密码。";
                return false;
            }

            if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
            {
                message = "两次输入的新密码不一致。";
                return false;
            }

            PersonalCenterAccountState state = Load();
            PersonalCenterAccountRecord account = state.Accounts.FirstOrDefault(item =>
                EmailComparer.Equals(item.Email ?? string.Empty, email));
            if (account == null)
            {
                message = "该邮箱尚未注册。";
                return false;
            }

            if (!TryConsumeRegisterVerificationCode(state, email, verificationCode, out message))
            {
                // As in TryRegister, this persists any expired record that consuming removed.
                Save(state);
                return false;
            }

            string saltBase64;
            string hashBase64;
            CreatePasswordHash(newPassword, out saltBase64, out hashBase64);
            // A fresh salt replaces the old one, so the old password stops verifying.
            account.PasswordSaltBase64 = saltBase64;
            account.PasswordHashBase64 = hashBase64;
            account.UpdatedUtcTicks = DateTime.UtcNow.Ticks;
            state.LastEmail = email;
            // Resetting signs the user out, so the new password has to be used through TryLogin.
            state.SignedInEmail = string.Empty;
            Save(state);
            message = "密码已重置。";
            return true;
        }

        /// <summary>
        /// A signed-in email wins; otherwise the remembered email is shown as signed out; with
        /// neither, a not-recorded line is returned.
        /// </summary>
        public string GetLoginStatusSummary()
        {
            PersonalCenterAccountState state = Load();
            if (!string.IsNullOrWhiteSpace(state.SignedInEmail))
            {
                return "当前登录邮箱: " + state.SignedInEmail + Environment.NewLine + "状态: 已登录";
            }

            if (!string.IsNullOrWhiteSpace(state.LastEmail))
            {
                return "当前登录邮箱: " + state.LastEmail + Environment.NewLine + "状态: 未登录";
            }

            return "当前登录邮箱: 未记录" + Environment.NewLine + "状态: 未登录";
        }

        /// <summary>
        /// A missing file gives an empty state. Any read or parse error also gives an empty state,
        /// and the next Save then overwrites the unreadable file with it.
        /// </summary>
        private PersonalCenterAccountState Load()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return new PersonalCenterAccountState();
                }

                using (FileStream stream = File.OpenRead(_path))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PersonalCenterAccountState));
                    // The as-cast yields null for a null or wrong-typed result, which
                    // NormalizeState turns into an empty state.
                    return NormalizeState(serializer.ReadObject(stream) as PersonalCenterAccountState);
                }
            }
            catch
            {
                return NormalizeState(null);
            }
        }

        /// <summary>
        /// Any exception is swallowed, so callers cannot tell whether the file was written and go
        /// on with their success messages.
        /// </summary>
        private void Save(PersonalCenterAccountState state)
        {
            try
            {
                state = NormalizeState(state);
                string directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // File.Create truncates an existing file, so the whole state is rewritten each
                // time.
                using (FileStream stream = File.Create(_path))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PersonalCenterAccountState));
                    serializer.WriteObject(stream, state ?? new PersonalCenterAccountState());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Guarantees non-null lists and strings for the rest of the class and, since Load calls
        /// it, drops expired codes on every read.
        /// </summary>
        private static PersonalCenterAccountState NormalizeState(PersonalCenterAccountState state)
        {
            if (state == null)
            {
                state = new PersonalCenterAccountState();
            }

            if (state.Accounts == null)
            {
                state.Accounts = new List<PersonalCenterAccountRecord>();
            }

            if (state.PendingRegisterVerifications == null)
            {
                state.PendingRegisterVerifications = new List<PersonalCenterRegisterVerificationRecord>();
            }

            state.LastEmail = state.LastEmail ?? string.Empty;
            state.SignedInEmail = state.SignedInEmail ?? string.Empty;
            CleanupExpiredRegisterVerifications(state);
            return state;
        }

        /// <summary>
        /// Uses the MailAddress constructor as the parser, which throws on malformed input; the
        /// catch maps that to a format message. Callers keep the trimmed input string, not the
        /// parsed address.
        /// </summary>
        private static bool TryValidateEmail(string email, out string message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(email))
                {
                    message = "请输入邮箱地址。";
                    return false;
                }

                MailAddress address = new MailAddress(email);
                if (string.IsNullOrWhiteSpace(address.Address))
                {
                    message = "邮箱格式不正确。";
                    return false;
                }

                message = string.Empty;
                return true;
            }
            catch
            {
                message = "邮箱格式不正确。";
                return false;
            }
        }

        /// <summary>
        /// After trimming, "012345" passes, while "12345" (too short) and "12a456" (non-digit) fail
        /// with the format message.
        /// </summary>
        private static bool TryValidateVerificationCode(string verificationCode, out string message)
        {
            if (string.IsNullOrWhiteSpace(verificationCode))
            {
                message = "请输入邮箱验证码。";
                return false;
            }

            if (verificationCode.Length != RegisterVerificationCodeLength || !verificationCode.All(char.IsDigit))
            {
                message = "验证码格式不正确。";
                return false;
            }

            message = string.Empty;
            return true;
        }

        /// <summary>
        /// Null or whitespace becomes empty so validation reports a missing email; anything else is
        /// only trimmed, keeping its case.
        /// </summary>
        private static string NormalizeEmail(string email)
        {
            return string.IsNullOrWhiteSpace(email) ? string.Empty : email.Trim();
        }

        private static string NormalizeVerificationCode(string verificationCode)
        {
            return string.IsNullOrWhiteSpace(verificationCode) ? string.Empty : verificationCode.Trim();
        }

        /// <summary>
        /// Four random bytes become an int; masking with int.MaxValue clears the sign bit, and the
        /// remainder keeps six digits. For bytes reading as -5 the mask gives 2147483643, the
        /// remainder 483643; a value of 42 is padded by "D6" to "000042".
        /// </summary>
        private static string GenerateRegisterVerificationCode()
        {
            byte[] bytes = new byte[4];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            int value = BitConverter.ToInt32(bytes, 0);
            value = value & int.MaxValue;
            value = value % 1000000;
            return value.ToString("D" + RegisterVerificationCodeLength);
        }

        private static string HashRegisterVerificationCode(string email, string verificationCode)
        {
            byte[] emailBytes = Encoding.UTF8.GetBytes(NormalizeEmail(email).ToLowerInvariant());
            byte[] codeBytes = Encoding.UTF8.GetBytes(NormalizeVerificationCode(verificationCode));
            byte[] payload = new byte[RegisterVerificationPepper.Length + emailBytes.Length + 1 + codeBytes.Length];
            Buffer.BlockCopy(RegisterVerificationPepper, 0, payload, 0, RegisterVerificationPepper.Length);
            Buffer.BlockCopy(emailBytes, 0, payload, RegisterVerificationPepper.Length, emailBytes.Length);
            payload[RegisterVerificationPepper.Length + emailBytes.Length] = (byte)'|';
            Buffer.BlockCopy(codeBytes, 0, payload, RegisterVerificationPepper.Length + emailBytes.Length + 1, codeBytes.Length);

            using (SHA256 sha256 = SHA256.Create())
            {
                return Convert.ToBase64String(sha256.ComputeHash(payload));
            }
        }

        /// <summary>
        /// Removes the pending record only on success or on expiry; a wrong code leaves it so the
        /// same code can still be entered. The caller is responsible for saving the state
        /// afterwards.
        /// </summary>
        private static bool TryConsumeRegisterVerificationCode(
            PersonalCenterAccountState state,
            string email,
            string verificationCode,
            out string message)
        {
            CleanupExpiredRegisterVerifications(state);
            PersonalCenterRegisterVerificationRecord pendingVerification = state.PendingRegisterVerifications
                .FirstOrDefault(item => EmailComparer.Equals(item.Email ?? string.Empty, email));
            if (pendingVerification == null)
            {
                message = "请先获取邮箱验证码。";
                return false;
            }

            // Rejects a record whose expiry has passed since the cleanup just above and removes it
            // so the caller's save persists that.
            if (DateTime.UtcNow.Ticks > pendingVerification.ExpiresUtcTicks)
            {
                state.PendingRegisterVerifications.Remove(pendingVerification);
                message = "验证码已过期，请重新获取。";
                return false;
            }

            string expectedHash = HashRegisterVerificationCode(email, verificationCode);
            if (!string.Equals(expectedHash, pendingVerification.CodeHashBase64 ?? string.Empty, StringComparison.Ordinal))
            {
                message = "验证码不正确。";
                return false;
            }

            state.PendingRegisterVerifications.Remove(pendingVerification);
            message = string.Empty;
            return true;
        }

        /// <summary>
        /// A record whose expiry equals the current tick counts as expired; null entries read from
        /// the file are dropped too.
        /// </summary>
        private static void CleanupExpiredRegisterVerifications(PersonalCenterAccountState state)
        {
            if (state == null || state.PendingRegisterVerifications == null)
            {
                return;
            }

            long nowTicks = DateTime.UtcNow.Ticks;
            state.PendingRegisterVerifications.RemoveAll(item =>
                item == null || item.ExpiresUtcTicks <= nowTicks);
        }

        /// <summary>
        /// Host and sender must both be set; username, password, port, SSL flag and display name
        /// are optional. Returned messages end in a comma because the caller appends to them on
        /// failure.
        /// </summary>
        private static bool TrySendVerificationEmail(string email, string verificationCode, out string message)
        {
            string smtpHost = Environment.GetEnvironmentVariable("BRIBEVO_SMTP_HOST") ?? string.Empty;
            string smtpFrom = Environment.GetEnvironmentVariable("BRIBEVO_SMTP_FROM") ?? string.Empty;
            string smtpUser = Environment.GetEnvironmentVariable("BRIBEVO_SMTP_USER") ?? string.Empty;
            string smtpPassword = Environment.GetEnvironmentVariable("BRIBEVO_SMTP_PASSWORD") ?? string.Empty;
            string smtpDisplayName = Environment.GetEnvironmentVariable("BRIBEVO_SMTP_DISPLAY_NAME") ?? "PrinoRo";
            if (string.IsNullOrWhiteSpace(smtpHost) || string.IsNullOrWhiteSpace(smtpFrom))
            {
                message = "当前未配置邮件服务器，";
                return false;
            }

            // int.TryParse sets port to 0 when parsing fails, so text such as "abc" falls back to
            // 587 through the check below, as does "-1"; "2525" is used as given.
            int port = 587;
            string smtpPort = Environment.GetEnvironmentVariable("BRIBEVO_SMTP_PORT") ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(smtpPort))
            {
                int.TryParse(smtpPort, out port);
                if (port <= 0)
                {
                    port = 587;
                }
            }

            // bool.TryParse accepts only "true" or "false" in any case; anything else, including
            // "1", leaves SSL off.
            bool enableSsl = false;
            string smtpSsl = Environment.GetEnvironmentVariable("BRIBEVO_SMTP_SSL") ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(smtpSsl))
            {
                bool.TryParse(smtpSsl, out enableSsl);
            }

            try
            {
                using (MailMessage mail = new MailMessage())
                {
                    mail.From = new MailAddress(smtpFrom, smtpDisplayName, Encoding.UTF8);
                    mail.To.Add(new MailAddress(email));
                    mail.Subject = "奕辰建筑插件邮箱验证码";
                    mail.SubjectEncoding = Encoding.UTF8;
                    mail.BodyEncoding = Encoding.UTF8;
                    mail.IsBodyHtml = false;
                    mail.Body = "你的验证码是：" + verificationCode + Environment.NewLine + "10分钟内有效。";

                    using (SmtpClient smtpClient = new SmtpClient(smtpHost, port))
                    {
                        smtpClient.EnableSsl = enableSsl;
                        // Credentials are attached only when a username is set; the password may
                        // then be empty.
                        if (!string.IsNullOrWhiteSpace(smtpUser))
                        {
                            smtpClient.Credentials = new NetworkCredential(smtpUser, smtpPassword);
                        }

                        smtpClient.Send(mail);
                    }
                }

                message = "验证码已发送到邮箱。";
                return true;
            }
            catch (Exception)
            {
                message = "邮件发送失败，";
                return false;
            }
        }

        /// <summary>
        /// Draws a 16-byte random salt and derives a 32-byte key with Rfc2898DeriveBytes at
        /// PasswordHashIterations, returning both as Base64 for the account record.
        /// </summary>
        private static void CreatePasswordHash(string password, out string saltBase64, out string hashBase64)
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, salt, PasswordHashIterations))
            {
                saltBase64 = Convert.ToBase64String(salt);
                hashBase64 = Convert.ToBase64String(derive.GetBytes(32));
            }
        }

        /// <summary>
        /// Rederives with the stored salt and the same iteration count, asking for as many bytes as
        /// the stored hash holds, then compares byte by byte. Blank inputs or invalid Base64 return
        /// false instead of throwing.
        /// </summary>
        private static bool VerifyPassword(string password, string saltBase64, string hashBase64)
        {
            if (string.IsNullOrWhiteSpace(password) ||
                string.IsNullOrWhiteSpace(saltBase64) ||
                string.IsNullOrWhiteSpace(hashBase64))
            {
                return false;
            }

            byte[] salt;
            byte[] storedHash;
            try
            {
                salt = Convert.FromBase64String(saltBase64);
                storedHash = Convert.FromBase64String(hashBase64);
            }
            catch
            {
                return false;
            }

            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, salt, PasswordHashIterations))
            {
                byte[] actualHash = derive.GetBytes(storedHash.Length);
                return actualHash.SequenceEqual(storedHash);
            }
        }
        /// <summary>
        /// The constructor sets nothing beyond the file path field, so instances can be created
        /// freely and share data only through the file.
        /// </summary>
        public PersonalCenterAccountStore()
        {
        }
    }
}
