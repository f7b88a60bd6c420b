/*
 * Defines the serializable personal-center state: the last and signed-in email, account records
 * with a Base64 salt and password hash plus UTC tick timestamps, and pending registration
 * verifications with a hashed code plus creation and expiry ticks. The DataMember Order values fix
 * the member order in the serialized form.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Bribevo.Core.PersonalCenter
{
    [DataContract]
    public sealed class PersonalCenterAccountState
    {
        [DataMember(Order = 1)]
        public string LastEmail { get; set; }

        [DataMember(Order = 2)]
        public string SignedInEmail { get; set; }

        /// <summary>
        /// Starts as an empty list, so a newly built state has no null collection, but a serializer
        /// that skips constructors may still leave it null.
        /// </summary>
        [DataMember(Order = 3)]
        public List<PersonalCenterAccountRecord> Accounts { get; set; } = new List<PersonalCenterAccountRecord>();

        [DataMember(Order = 4)]
        public List<PersonalCenterRegisterVerificationRecord> PendingRegisterVerifications { get; set; } = new List<PersonalCenterRegisterVerificationRecord>();
    }

    [DataContract]
    public sealed class PersonalCenterAccountRecord
    {
        [DataMember(Order = 1)]
        public string Email { get; set; }

        [DataMember(Order = 2)]
        public string PasswordSaltBase64 { get; set; }

        [DataMember(Order = 3)]
        public string PasswordHashBase64 { get; set; }

        [DataMember(Order = 4)]
        public long CreatedUtcTicks { get; set; }

        [DataMember(Order = 5)]
        public long UpdatedUtcTicks { get; set; }
    }

    [DataContract]
    public sealed class PersonalCenterRegisterVerificationRecord
    {
        [DataMember(Order = 1)]
        public string Email { get; set; }

        [DataMember(Order = 2)]
        public string CodeHashBase64 { get; set; }

        [DataMember(Order = 3)]
        public long CreatedUtcTicks { get; set; }

        /// <summary>
        /// The expiry is kept in UTC ticks, like CreatedUtcTicks, so the two can be compared
        /// directly.
        /// </summary>
        [DataMember(Order = 4)]
        public long ExpiresUtcTicks { get; set; }
    }
}
