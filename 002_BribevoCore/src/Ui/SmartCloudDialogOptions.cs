using System;
using System.Collections.Generic;
using System.Globalization;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Settings chosen in the 智慧云线 dialog. The hosts clone them into each pending cloud request
    /// and resolve the target layers and colour from the review type.
    /// </summary>
    public sealed class SmartCloudDialogOptions
    {
        /// <summary>Equal to the hosts' private ShapeRectangle.</summary>
        public const int ShapeTypeRectangle = 0;

        /// <summary>Equal to the hosts' private ShapeCircle.</summary>
        public const int ShapeTypeCircle = 1;

        /// <summary>Same value as the hosts' DefaultScaleDenominator (1:50).</summary>
        public const double DefaultScaleDenominator = 50.0;

        public const string DefaultAnnotationText = "批注文字";
        public const string DefaultReviewType = "审核";

        private static readonly string[] KnownReviewTypes = { "审核", "审定", "校对", "设计" };

        /// <summary>The review types the dialog offers, in display order.</summary>
        public static IReadOnlyList<string> ReviewTypes => KnownReviewTypes;

        public int ShapeType { get; set; } = ShapeTypeRectangle;
        public string AnnotationText { get; set; } = DefaultAnnotationText;
        public string ReviewType { get; set; } = DefaultReviewType;
        public string ReviewDateText { get; set; } = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        public string Reviewer { get; set; } = string.Empty;
        public double ScaleDenominator { get; set; } = DefaultScaleDenominator;

        public SmartCloudDialogOptions Clone()
        {
            return (SmartCloudDialogOptions)MemberwiseClone();
        }

        /// <summary>Cloud layer for the review type, e.g. "BRIBEVO-云线-审核".</summary>
        public static string ResolveCloudLayerName(string reviewType)
        {
            return "BRIBEVO-云线-" + NormalizeReviewType(reviewType);
        }

        /// <summary>Leader/index-box layer for the review type, e.g. "BRIBEVO-批注-审核".</summary>
        public static string ResolveAnnotationLayerName(string reviewType)
        {
            return "BRIBEVO-批注-" + NormalizeReviewType(reviewType);
        }

        /// <summary>ACI colour: 审核 1 red, 审定 6 magenta, 校对 3 green, 设计 5 blue.</summary>
        public static short ResolveColorIndex(string reviewType)
        {
            switch (NormalizeReviewType(reviewType))
            {
                case "审定": return 6;
                case "校对": return 3;
                case "设计": return 5;
                default: return 1;
            }
        }

        /// <summary>
        /// Trims the value and maps blank or unknown types to 审核, so free text typed into the
        /// editable combo box never creates stray layers.
        /// </summary>
        private static string NormalizeReviewType(string reviewType)
        {
            var trimmed = (reviewType ?? string.Empty).Trim();
            return Array.IndexOf(KnownReviewTypes, trimmed) >= 0 ? trimmed : DefaultReviewType;
        }
    }
}
