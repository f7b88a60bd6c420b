/*
 * Configures the items dialog base for confirming buildings that are already marked, with columns
 * from SequenceNumber through Category. The confirm and insert callbacks are handed to the base
 * unchanged.
 */
using System;
using System.Collections.Generic;
using Bribevo.Core.GeneralPlan;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Confirmation table for marked buildings: name, fire category and floor count are edited in
    /// place.
    /// </summary>
    public sealed class SmartGeneralPlanMarkSummaryDialog : SmartGeneralPlanItemsDialog<GeneralPlanMarkSummaryItem>
    {
        /// <summary>
        /// The flag in each column tuple is false only for DisplayName, FireCategory and
        /// FloorCount, the three fields the summary lists as editable. SequenceNumber,
        /// OriginalDisplayName, LayerName and Category are shown for reference.
        /// </summary>
        public SmartGeneralPlanMarkSummaryDialog(
            Action<IReadOnlyList<GeneralPlanMarkSummaryItem>> confirm,
            Action<IReadOnlyList<GeneralPlanMarkSummaryItem>> insertIntoCad)
            : base(
                confirm,
                insertIntoCad,
                "示例工作室 - 标记汇总确认",
                900,
                "可直接修改名称、火灾危险类别、层数，确认后更新后台记录。",
                "共 {0} 条标记，名称为空的行不会插入。",
                (nameof(GeneralPlanMarkSummaryItem.SequenceNumber), "序号", 56, true),
                (nameof(GeneralPlanMarkSummaryItem.DisplayName), "名称", 180, false),
                (nameof(GeneralPlanMarkSummaryItem.FireCategory), "火灾危险类别", 130, false),
                (nameof(GeneralPlanMarkSummaryItem.FloorCount), "层数", 60, false),
                (nameof(GeneralPlanMarkSummaryItem.OriginalDisplayName), "原名称", 150, true),
                (nameof(GeneralPlanMarkSummaryItem.LayerName), "图层", 160, true),
                (nameof(GeneralPlanMarkSummaryItem.Category), "分类", 110, true))
        {
        }
    }
}
