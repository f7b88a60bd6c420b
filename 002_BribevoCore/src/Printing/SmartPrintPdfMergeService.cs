/*
 * Combines several PDF files into one output document in list order and adds a bookmark at the
 * first page that each input contributes. Titles and rotation are matched to the inputs by
 * position. An input uses the bookmark title at the same index, or its own file name if there is
 * none. Its pages are turned 90 degrees counterclockwise when the job at the same index is taller
 * than it is wide. The output folder is created if needed, and the merged document is saved once
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Bribevo.Core.Printing
{
    public sealed class SmartPrintPdfMergeService
    {
        public void Merge(IReadOnlyList<string> inputFiles, IReadOnlyList<string> bookmarkTitles, IList<SmartPrintJob> jobs, string outputFile)
        {
            if (inputFiles == null || inputFiles.Count == 0)
            {
                throw new InvalidOperationException("没有可合并的 PDF 文件。");
            }

            var outputDirectory = Path.GetDirectoryName(outputFile);
            if (!string.IsNullOrWhiteSpace(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            using (var merged = new PdfDocument())
            {
                merged.PageLayout = PdfPageLayout.SinglePage;
                merged.Info.Title = Path.GetFileNameWithoutExtension(outputFile);

                for (var i = 0; i < inputFiles.Count; i++)
                {
                    var inputFile = inputFiles[i];
                    if (string.IsNullOrWhiteSpace(inputFile) || !File.Exists(inputFile))
                    {
                        throw new FileNotFoundException("找不到待合并的临时 PDF。", inputFile);
                    }

                    // Import mode is what lets pages from this source be copied into another
                    // document through AddPage.
                    using (var source = PdfReader.Open(inputFile, PdfDocumentOpenMode.Import))
                    {
                        // The page count is taken before copying so the bookmark can target this
                        // input's first page; an input with no pages gets no bookmark.
                        var firstPageIndex = merged.PageCount;
                        for (var pageIndex = 0; pageIndex < source.PageCount; pageIndex++)
                        {
                            var addedPage = merged.AddPage(source.Pages[pageIndex]);
                            if (ShouldRotateCounterClockwise(jobs, i))
                            {
                                // Subtracting 90 from the current rotation turns the page
                                // counterclockwise: a page at 0 becomes -90, which normalizes to
                                // 270.
                                addedPage.Rotate = NormalizeRotation(addedPage.Rotate - 90);
                            }
                        }

                        var title = ResolveBookmarkTitle(bookmarkTitles, i, inputFile);
                        if (firstPageIndex < merged.PageCount)
                        {
                            // The last argument marks the outline entry as opened.
                            merged.Outlines.Add(title, merged.Pages[firstPageIndex], true);
                        }
                    }
                }

                merged.Save(outputFile);
            }
        }

        private static string ResolveBookmarkTitle(IReadOnlyList<string> bookmarkTitles, int index, string inputFile)
        {
            if (bookmarkTitles != null &&
                index >= 0 &&
                index < bookmarkTitles.Count &&
                !string.IsNullOrWhiteSpace(bookmarkTitles[index]))
            {
                return bookmarkTitles[index];
            }

            return Path.GetFileNameWithoutExtension(inputFile);
        }

        /// <summary>
        /// A null list, an index past its end or a null job all mean no rotation, so jobs may be
        /// shorter than inputFiles.
        /// </summary>
        private static bool ShouldRotateCounterClockwise(IList<SmartPrintJob> jobs, int index)
        {
            return jobs != null &&
                   index >= 0 &&
                   index < jobs.Count &&
                   jobs[index] != null &&
                   jobs[index].Height > jobs[index].Width;
        }

        private static int NormalizeRotation(int value)
        {
            // C# remainder keeps the sign of the dividend, so -90 % 360 stays -90 and needs 360
            // added to land in the 0 to 359 range.
            value %= 360;
            if (value < 0)
            {
                value += 360;
            }

            return value;
        }
    }
}
