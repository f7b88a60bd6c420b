/*
 * Carries one CAD entity found during batch recognition: its display name, fire category, layer,
 * handle and type, an outline point list, a MinX/MinY/MaxX/MaxY box and the recognition time. It
 * has no serialization attributes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.GeneralPlan
{
    public sealed class GeneralPlanBatchRecognitionItem
    {
        public string DisplayName { get; set; } = string.Empty;
        public string FireCategory { get; set; } = string.Empty;
        public string LayerName { get; set; } = string.Empty;
        public string EntityHandle { get; set; } = string.Empty;
        public string EntityType { get; set; } = string.Empty;
        public bool IsClosedOutline { get; set; }
        public List<CadPoint> OutlinePoints { get; set; } = new List<CadPoint>();
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        /// <summary>
        /// This flag is kept apart from the four bounds, which all default to zero.
        /// </summary>
        public bool HasExtents { get; set; }
        public DateTime RecognizedAt { get; set; }
    }
}
