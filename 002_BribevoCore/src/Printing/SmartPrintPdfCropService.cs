/*
 * Trims every page of an existing PDF so that each page keeps only a centered region matching a
 * frame size given in millimetres. The frame size is converted to PDF points. Each page's media
 * box is checked to be at least that large, within half a point. Both the media box and the crop
 * box are then replaced with the centered rectangle. The edited document is saved to a uniquely
 * named sibling file, which then takes the original file's place.
 */
using System;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Bribevo.Core.Printing
{
    public sealed class SmartPrintPdfCropService
    {
        /// <summary>
        /// Points per millimetre is 72 points per inch over 25.4 mm per inch, so 210 mm becomes
        /// about 595.3 points.
        /// </summary>
        private const double PointsPerMillimeter = 72.0 / 25.4;
        /// <summary>
        /// A page up to half a point smaller than the target still passes; the later Math.Min calls
        /// then clamp the kept size to the page itself.
        /// </summary>
        private const double PageSizeTolerancePoints = 0.5;

        public void CropCenteredToFramePaper(string pdfPath, double frameWidthMm, double frameHeightMm)
        {
            if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
            {
                throw new FileNotFoundException("PDF output file was not found.", pdfPath);
            }

            // Zero or negative millimetre sizes give zero or negative point sizes, which are
            // rejected just below.
            var cropWidth = ToPoints(frameWidthMm);
            var cropHeight = ToPoints(frameHeightMm);
            if (cropWidth <= 0 || cropHeight <= 0)
            {
                throw new InvalidOperationException("The target PDF paper size is invalid.");
            }

            var directory = Path.GetDirectoryName(pdfPath);
            // The temporary output goes beside the input, or into the temp folder when the path
            // has no directory part, and a GUID in its name keeps it from clashing with existing
            // files.
            var outputPath = Path.Combine(
                string.IsNullOrWhiteSpace(directory) ? Path.GetTempPath() : directory,
                Path.GetFileNameWithoutExtension(pdfPath) + ".crop-" + Guid.NewGuid().ToString("N") + ".pdf");

            try
            {
                using (var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify))
                {
                    if (document.PageCount == 0)
                    {
                        throw new InvalidOperationException("The generated PDF has no pages.");
                    }

                    foreach (PdfPage page in document.Pages)
                    {
                        var mediaBox = page.MediaBox;
                        // Absolute values keep the size check and centering meaningful even if the
                        // box reports a negative width or height.
                        var originalWidth = Math.Abs(mediaBox.Width);
                        var originalHeight = Math.Abs(mediaBox.Height);

                        if (originalWidth + PageSizeTolerancePoints < cropWidth ||
                            originalHeight + PageSizeTolerancePoints < cropHeight)
                        {
                            throw new InvalidOperationException(
                                "The fallback PDF page is smaller than the requested extended paper size.");
                        }

                        var keepWidth = Math.Min(cropWidth, originalWidth);
                        var keepHeight = Math.Min(cropHeight, originalHeight);
                        // The leftover margin is split evenly, so a 600 x 850 point page cropped
                        // to 595.3 x 841.9 keeps left at X1 + 2.35 and bottom at Y1 + 4.05.
                        var left = mediaBox.X1 + (originalWidth - keepWidth) / 2.0;
                        var bottom = mediaBox.Y1 + (originalHeight - keepHeight) / 2.0;
                        var cropBox = new PdfRectangle(
                            new XPoint(left, bottom),
                            new XSize(keepWidth, keepHeight));

                        // Both boxes are set, so readers and printers treat the centered region as
                        // the whole page.
                        page.MediaBox = cropBox;
                        page.CropBox = cropBox;
                    }

                    document.Save(outputPath);
                }

                // The swap happens only after the using block has closed the document, and the
                // original is deleted first because File.Move fails when the destination already
                // exists.
                File.Delete(pdfPath);
                File.Move(outputPath, pdfPath);
            }
            finally
            {
                // Removes the temporary file if saving or the replace step failed part way, but keeps
                // it when the original is already gone so the cropped output is not lost.
                if (File.Exists(outputPath) && File.Exists(pdfPath))
                {
                    File.Delete(outputPath);
                }
            }
        }

        private static double ToPoints(double millimeters)
        {
            return millimeters * PointsPerMillimeter;
        }
    }
}
