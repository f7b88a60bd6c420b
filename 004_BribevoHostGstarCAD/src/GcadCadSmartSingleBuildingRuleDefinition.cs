/*
 * Data-contract record for one building rule: a project type, an area per occupant, a
 * per-hundred-persons width with its flag, a clause reference and notes.
 */
using System.Runtime.Serialization;
using System.Web.Script.Serialization;

namespace Bribevo.Host.GstarCAD
{
    [DataContract]
    internal sealed class GcadCadSmartSingleBuildingRuleDefinition
    {
        /// <summary>
        /// String members start empty rather than null when built through the constructor.
        /// </summary>
        [DataMember]
        public string ProjectType { get; set; } = string.Empty;

        [DataMember]
        public double OccupantAreaPerPerson { get; set; }

        /// <summary>
        /// Starts true while WidthPerHundred starts at 0, so a new instance has the flag set but
        /// zero width until assigned.
        /// </summary>
        [DataMember]
        public bool UsesHundredPersonWidth { get; set; } = true;

        [DataMember]
        public double WidthPerHundred { get; set; }

        [DataMember]
        public string ClauseReference { get; set; } = string.Empty;

        [DataMember]
        public string Notes { get; set; } = string.Empty;
    }
}
