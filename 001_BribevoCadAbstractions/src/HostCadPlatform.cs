namespace Bribevo.Cad.Abstractions
{
    /// <summary>
    /// One value per host. The other spellings the code uses are aliases of their host's value, so
    /// every comparison sees the host whatever spelling the host reports.
    /// </summary>
    public enum HostCadPlatform
    {
        None = 0,
        AutoCad = 1,
        AutoCAD = AutoCad,
        AutoCadLike = AutoCad,
        GstarCad = 2,
        GstarCAD = GstarCad,
        Gstarcad = GstarCad,
        Gstar = GstarCad,
        Gcad = GstarCad,
        Haochen = GstarCad,
        ZwCad = 3,
        ZWCAD = ZwCad,
        Zwcad = ZwCad,
        DynamicTch = 4
    }
}
