using System.Data.SQLite;

namespace Bribevo.Core.Standards
{
    /// <summary>
    /// Attributes of one drawn object used to look up separation rules. String properties start
    /// empty, not null.
    /// </summary>
    public sealed class SmartGeneralPlanDistanceRuleProfile
    {
        public string DisplayName { get; set; } = string.Empty;

        public string LayerName { get; set; } = string.Empty;

        public string SubjectKind { get; set; } = string.Empty;

        public string FormalObjectType { get; set; } = string.Empty;

        public string FireCategory { get; set; } = string.Empty;

        public string FireResistanceLevel { get; set; } = string.Empty;

        public string HeightCategory { get; set; } = string.Empty;

        /// <summary>
        /// Height and floor count default to 0 when not set, so 0 cannot be told apart from
        /// unknown.
        /// </summary>
        public double HeightMeters { get; set; }

        public int FloorCount { get; set; }
    }

    /// <summary>
    /// One separation rule found for a pair of objects. The A and B fields hold each side's type,
    /// fire class, fire resistance and height.
    /// </summary>
    public sealed class SmartGeneralPlanDistanceRuleMatch
    {
        public string StandardId { get; set; } = string.Empty;

        public string StandardCode { get; set; } = string.Empty;

        public string StandardName { get; set; } = string.Empty;

        public string RuleTableName { get; set; } = string.Empty;

        public string ClauseNumber { get; set; } = string.Empty;

        public string ClauseContent { get; set; } = string.Empty;

        public string EntityTypeA { get; set; } = string.Empty;

        public string EntityTypeB { get; set; } = string.Empty;

        public string FireClassA { get; set; } = string.Empty;

        public string FireClassB { get; set; } = string.Empty;

        public string FireResistA { get; set; } = string.Empty;

        public string FireResistB { get; set; } = string.Empty;

        public string HeightA { get; set; } = string.Empty;

        public string HeightB { get; set; } = string.Empty;

        public string RuleCode { get; set; } = string.Empty;

        public string RuleText { get; set; } = string.Empty;

        /// <summary>
        /// Unit is not fixed in this class; the profile gives heights in metres.
        /// </summary>
        public double RequiredDistance { get; set; }
    }
}
