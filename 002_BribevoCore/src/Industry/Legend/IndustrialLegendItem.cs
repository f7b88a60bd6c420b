/*
 * Carries one legend entry as stored in the JSON catalog: identity, category keys and names,
 * drawing source, placement defaults, descriptive text and flags.
 * IndustrialLegendCatalogService.NormalizeItems fills blanks and keeps the category fields
 * consistent on load and before save.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Bribevo.Core.Industry.Legend
{
    [DataContract]
    public sealed class IndustrialLegendItem
    {
        [DataMember]
        public string Id { get; set; } = string.Empty;

        [DataMember]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// EmitDefaultValue = false omits a member only at its type default (null, 0 or false), so
        /// an empty string is still written. DataContractJsonSerializer does not run the property
        /// initializers when reading, so an omitted member comes back null, 0 or false rather than
        /// the values set here.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string PrimaryCategoryKey { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string PrimaryCategoryName { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string SecondaryCategoryKey { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string SecondaryCategoryName { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string StandardCode { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string LayerName { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string TagPrefix { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string UsageNote { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string Keywords { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string DwgPath { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string BlockName { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string EquipmentTag { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string Medium { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string InstrumentCode { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string StandardBasis { get; set; } = "HG20519";

        /// <summary>
        /// An omitted or 0 value is turned back into 100 by NormalizeItems.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int PreviewScalePercent { get; set; } = 100;

        [DataMember(EmitDefaultValue = false)]
        public bool IsFavorite { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool IsCustom { get; set; }

        /// <summary>
        /// NormalizeItems rewrites this to the primary display name, and it is also tried as a
        /// fallback when resolving the primary key.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Category { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string Description { get; set; } = string.Empty;
    }
}
