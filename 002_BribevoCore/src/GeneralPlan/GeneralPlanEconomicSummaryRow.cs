/*
 * Describes one stored row of a drawing's economic summary table: a named item with a numeric
 * value, unit and remark, tagged with a drawing key, a row key and a sort order.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Bribevo.Core.Printing;

namespace Bribevo.Core.GeneralPlan
{
    [DataContract]
    public sealed class GeneralPlanEconomicSummaryRow
    {
        [DataMember(Order = 1)] public string DrawingKey { get; set; } = string.Empty;
        [DataMember(Order = 2)] public int SortOrder { get; set; }
        [DataMember(Order = 3)] public string RowKey { get; set; } = string.Empty;
        [DataMember(Order = 4)] public string ItemName { get; set; } = string.Empty;
        [DataMember(Order = 5)] public double Value { get; set; }
        [DataMember(Order = 6)] public string Unit { get; set; } = string.Empty;
        [DataMember(Order = 7)] public string Remark { get; set; } = string.Empty;
    }
}
