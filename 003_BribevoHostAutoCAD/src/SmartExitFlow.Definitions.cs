/*
 * Serializable rule record pairing a project type with an occupant-density figure and an
 * exit-width factor, plus a clause reference and notes.
 */
using System.Runtime.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Bribevo.Host.AutoCAD;

[DataContract]
internal sealed class AutoCadSmartSingleBuildingRuleDefinition
{
    [DataMember] public string ProjectType { get; set; } = string.Empty;

    [DataMember] public double OccupantAreaPerPerson { get; set; }

    [DataMember] public double WidthPerHundred { get; set; }

    /// <summary>
    /// Defaults to true only for instances built with new, because DataContract deserialization
    /// does not run property initializers.
    /// </summary>
    [DataMember] public bool UsesHundredPersonWidth { get; set; } = true;

    [DataMember] public string ClauseReference { get; set; } = string.Empty;

    [DataMember] public string Notes { get; set; } = string.Empty;
}
