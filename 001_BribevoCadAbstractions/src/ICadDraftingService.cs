using System.Collections.Generic;

namespace Bribevo.Cad.Abstractions
{
    public interface ICadDraftingService
    {
        CadPoint PromptForPoint(string promptMessage);

        CadPoint PromptForPoint(string promptMessage, CadPoint defaultPoint);

        void DrawPolyline(IReadOnlyList<CadPoint> vertices, bool closed, string layerName, short colorIndex);

        void DrawText(string text, CadPoint position, double textHeight, string layerName, short colorIndex, CadTextAlignment alignment);

        void DrawText(string text, CadPoint position, double textHeight, string layerName, short colorIndex, CadTextAlignment alignment, double rotationRadians);

        void DrawAlignedDimension(CadPoint pointA, CadPoint pointB, CadPoint dimensionLinePoint, string layerName, short colorIndex);
    }
}
