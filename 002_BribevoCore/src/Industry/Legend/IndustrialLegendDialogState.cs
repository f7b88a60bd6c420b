/*
 * Holds a legend dialog's saved window position and size, its selected primary and secondary keys,
 * its expanded primary keys and its preview zoom. Every member is left out of the JSON when it
 * holds its default, zero or null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Bribevo.Core.Industry.Legend
{
    [DataContract]
    public sealed class IndustrialLegendDialogState
    {
        [DataMember(EmitDefaultValue = false)]
        public int WindowX { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int WindowY { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int WindowWidth { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int WindowHeight { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string SelectedPrimaryKey { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public string SelectedSecondaryKey { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        public List<string> ExpandedPrimaryKeys { get; set; } = new List<string>();

        /// <summary>
        /// DataContractJsonSerializer does not run this initializer, so a state read from JSON
        /// without this member has zoom 0, not 100.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int PreviewZoomPercent { get; set; } = 100;
    }
}
