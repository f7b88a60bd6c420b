using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartStairService
    {
    }
}
