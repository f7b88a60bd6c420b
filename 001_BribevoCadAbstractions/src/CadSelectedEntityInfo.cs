using System.Collections.Generic;

namespace Bribevo.Cad.Abstractions
{
    public sealed class CadSelectedEntityInfo
    {
        public string LayerName { get; set; }

        public string Handle { get; set; }

        public string EntityType { get; set; }

        public string TextContent { get; set; }

        /// <summary>
        /// Null, with <see cref="MaxPoint"/>, when the entity has no extents.
        /// </summary>
        public CadPoint MinPoint { get; set; }

        public CadPoint MaxPoint { get; set; }

        public List<CadPoint> OutlinePoints { get; set; }

        public bool IsClosedOutline { get; set; }
    }
}
