/*
 * Supplies the column set and the texts for reviewing batch-recognised plan items. All table
 * behaviour, all editing and the two callbacks belong to the SmartGeneralPlanItemsDialog base.
 */
using System;
using System.Collections.Generic;
using Bribevo.Core.GeneralPlan;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Review table for a batch-convert pass: name and fire category are edited in place.
    /// </summary>
    public sealed class SmartGeneralPlanBatchConvertDialog : SmartGeneralPlanItemsDialog<GeneralPlanBatchRecognitionItem>
    {
        /// <summary>
        /// Each tuple is one column, given as property name, header, width and a flag. The flag is
        /// false only for DisplayName and FireCategory, the two columns the summary calls editable.
        /// The footer text carries a {0} format slot.
        /// </summary>
        public SmartGeneralPlanBatchConvertDialog(
            Action<IReadOnlyList<GeneralPlanBatchRecognitionItem>> confirm,
            Action<IReadOnlyList<GeneralPlanBatchRecognitionItem>> insertIntoCad)
            : base(
                confirm,
                insertIntoCad,
                "示例工作室 - 批量转换审核",
                860,
                "请核查“建筑物名字”和“火灾危险类别”，可直接在表内修改。",
                "共识别 {0} 条，名称为空的行不会入库或插入。",
                (nameof(GeneralPlanBatchRecognitionItem.DisplayName), "建筑物名字", 200, false),
                (nameof(GeneralPlanBatchRecognitionItem.FireCategory), "火灾危险类别", 140, false),
                (nameof(GeneralPlanBatchRecognitionItem.LayerName), "图层", 200, true),
                (nameof(GeneralPlanBatchRecognitionItem.EntityType), "对象类型", 140, true),
                (nameof(GeneralPlanBatchRecognitionItem.EntityHandle), "句柄", 120, true))
        {
        }
    }
}
