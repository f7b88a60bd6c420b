namespace Bribevo.Cad.Abstractions
{
    public sealed class CadLayerDefinition
    {
        public CadLayerDefinition(string name, short colorIndex)
        {
            Name = name;
            ColorIndex = colorIndex;
        }

        public string Name { get; }

        /// <summary>
        /// AutoCAD Color Index (ACI) of the layer.
        /// </summary>
        public short ColorIndex { get; }
    }
}
