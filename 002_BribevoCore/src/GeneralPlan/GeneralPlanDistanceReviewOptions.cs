/*
 * Holds the settings for a general-plan distance review: selected standard ids and labels in two
 * separate lists, plus four per-direction retreat distances in meters, each defaulting to zero.
 */
using System.Collections.Generic;

namespace Bribevo.Core.GeneralPlan
{
    public sealed class GeneralPlanDistanceReviewOptions
    {
        public List<string> SelectedStandardIds { get; set; } = new List<string>();
        public List<string> SelectedStandardLabels { get; set; } = new List<string>();
        public double RetreatEastMeters { get; set; }
        public double RetreatSouthMeters { get; set; }
        public double RetreatWestMeters { get; set; }
        public double RetreatNorthMeters { get; set; }
    }
}
