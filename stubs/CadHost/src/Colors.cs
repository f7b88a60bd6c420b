// Stand-in for the CAD host's colour type: an ACI index or ByLayer/ByBlock.
#if AUTOCAD
namespace Autodesk.AutoCAD.Colors
#elif GSTARCAD
namespace GrxCAD.Colors
#elif ZWCAD
namespace ZwSoft.ZwCAD.Colors
#endif
{
    public enum ColorMethod
    {
        ByBlock = 193,
        ByLayer = 192,
        ByColor = 194,
        ByAci = 195,
        None = 200
    }

    public sealed class Color
    {
        private Color(ColorMethod method, short index)
        {
            ColorMethod = method;
            ColorIndex = index;
        }

        public ColorMethod ColorMethod { get; }

        /// <summary>
        /// ACI index; ByLayer reports 256 and ByBlock 0.
        /// </summary>
        public short ColorIndex { get; }

        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;

        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;

        public bool IsByAci => ColorMethod == ColorMethod.ByAci;

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            if (colorMethod == ColorMethod.ByLayer || colorIndex == 256)
            {
                return new Color(ColorMethod.ByLayer, 256);
            }

            if (colorMethod == ColorMethod.ByBlock || colorIndex == 0)
            {
                return new Color(ColorMethod.ByBlock, 0);
            }

            return new Color(ColorMethod.ByAci, colorIndex);
        }

        public override string ToString()
        {
            return IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : ColorIndex.ToString();
        }
    }
}
