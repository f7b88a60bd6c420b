namespace Bribevo.Cad.Abstractions
{
    public sealed class CadLayerSnapshot
    {
        public string Name { get; set; }

        public short ColorIndex { get; set; }

        public bool IsOff { get; set; }

        public bool IsFrozen { get; set; }

        public bool IsLocked { get; set; }

        public bool IsDependent { get; set; }

        public bool IsCurrent { get; set; }

        public bool IsUsed { get; set; }
    }
}
