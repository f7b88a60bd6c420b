/*
 * Describes one review finding for a drawing: review type, rule code, severity, category and
 * description. It also names the source and target objects by name, layer and handle, and gives
 * the measured and required values with a unit and a recorded time. It is a data contract with
 * fixed member order, ready for the JSON data contract serializer.
 */
using System;
using System.Runtime.Serialization;

namespace Bribevo.Core.GeneralPlan
{
    [DataContract]
    public sealed class GeneralPlanReviewIssueRecord
    {
        [DataMember(Order = 1)]
        public string DrawingKey { get; set; } = string.Empty;

        [DataMember(Order = 2)]
        public string ReviewType { get; set; } = string.Empty;

        [DataMember(Order = 3)]
        public string RuleCode { get; set; } = string.Empty;

        [DataMember(Order = 4)]
        public string Severity { get; set; } = string.Empty;

        [DataMember(Order = 5)]
        public string IssueCategory { get; set; } = string.Empty;

        [DataMember(Order = 6)]
        public string Description { get; set; } = string.Empty;

        [DataMember(Order = 7)]
        public string SourceName { get; set; } = string.Empty;

        [DataMember(Order = 8)]
        public string SourceLayer { get; set; } = string.Empty;

        [DataMember(Order = 9)]
        public string SourceHandle { get; set; } = string.Empty;

        [DataMember(Order = 10)]
        public string TargetName { get; set; } = string.Empty;

        [DataMember(Order = 11)]
        public string TargetLayer { get; set; } = string.Empty;

        [DataMember(Order = 12)]
        public string TargetHandle { get; set; } = string.Empty;

        /// <summary>
        /// Stored as given; nothing here compares MeasuredValue with RequiredValue.
        /// </summary>
        [DataMember(Order = 13)]
        public double MeasuredValue { get; set; }

        [DataMember(Order = 14)]
        public double RequiredValue { get; set; }

        /// <summary>
        /// New objects get "m". Data contract deserialization skips initializers, so a record read
        /// without this member gets null, not "m".
        /// </summary>
        [DataMember(Order = 15)]
        public string Unit { get; set; } = "m";

        [DataMember(Order = 16)]
        public DateTime RecordedAt { get; set; }
    }
}
