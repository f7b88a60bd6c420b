/*
 * Holds one checklist line that compares two named objects under a cited standard clause and rule.
 * It records the actual and required distance, a compliance flag, and the CAD handle and layer of
 * each end. It has no serialization attributes and no logic. IsCompliant is set by whoever fills
 * the object and is not computed from the two distances.
 */
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.GeneralPlan
{
    public sealed class GeneralPlanFireChecklistItem
    {
        public int SequenceNumber { get; set; }

        public string ReviewType { get; set; } = string.Empty;

        public string ObjectAName { get; set; } = string.Empty;

        public string ObjectBName { get; set; } = string.Empty;

        public string StandardName { get; set; } = string.Empty;

        public string ClauseNumber { get; set; } = string.Empty;

        public string ClauseContent { get; set; } = string.Empty;

        public string RuleText { get; set; } = string.Empty;

        public double ActualDistance { get; set; }

        public double RequiredDistance { get; set; }

        public bool IsCompliant { get; set; }

        public string SourceHandle { get; set; } = string.Empty;

        public string TargetHandle { get; set; } = string.Empty;

        public string SourceLayer { get; set; } = string.Empty;

        public string TargetLayer { get; set; } = string.Empty;

        public string RuleCode { get; set; } = string.Empty;

        public string DirectionLabel { get; set; } = string.Empty;
    }
}
