namespace Bribevo.Cad.Abstractions
{
    /// <summary>
    /// The hosts centre text on one value and draw everything else left-aligned, so the centred
    /// spellings share that value.
    /// </summary>
    public enum CadTextAlignment
    {
        Left = 0,
        Middle = 1,
        Center = Middle,
        MiddleCenter = Middle
    }
}
