/*
 * Splits and concatenates PDF files on disk with PdfSharpCore. Source documents are opened in
 * Import mode so their pages can be added to new documents. Those documents are then saved to temp
 * files or written back over the target path.
 */
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using System.Collections.Generic;
using System.IO;

namespace Briletec.MorBook.Api.Helpers
{
    public static class PdfHelper
    {
        /// <summary>
        /// Each page becomes its own single-page temp file, and the paths are returned in page
        /// order; nothing here deletes those files.
        /// </summary>
        public static List<string> SplitPdfByPages(this string inputPdf)
        {
            var pages = new List<string>();
            PdfDocument inputDocument = PdfReader.Open(inputPdf, PdfDocumentOpenMode.Import);
            for (int idx = 0; idx < inputDocument.PageCount; idx++)
            {
                PdfDocument outputDocument = new PdfDocument();
                outputDocument.PageLayout = PdfPageLayout.TwoColumnLeft;
                PdfPage page = inputDocument.Pages[idx];

                outputDocument.AddPage(page);
                string tempFilePath = Path.GetTempFileName();
                outputDocument.Save(tempFilePath);
                pages.Add(tempFilePath);
            }

            return pages;
        }

        public static void AppendPdf(this string inputPdf, string filePath, bool isInputCreate, bool isSpreadSection)
        {
            // With isInputCreate the existing contents of inputPdf are ignored, and the result
            // holds only the appended pages, plus a blank page when isSpreadSection is set.
            PdfDocument mainDocument = isInputCreate ? new PdfDocument() : PdfReader.Open(inputPdf, PdfDocumentOpenMode.Import);
            PdfDocument appendedDocument = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);
            // The blank page takes the orientation of the main document's first page, else the
            // appended document's first page, else portrait.
            var orientation = mainDocument.Pages.GetPageOrientation() ?? appendedDocument.Pages.GetPageOrientation() ?? PdfSharpCore.PageOrientation.Portrait;
            if (isSpreadSection)
            {
                // An even count gets one blank page, so the appended part always starts on an even
                // page number: 4 pages become 5 and the appended part starts at 6, 3 pages stay as
                // they are and it starts at 4, and an empty start gets a blank page 1.
                if (mainDocument.PageCount % 2 == 0)
                {
                    using (PdfDocument newDocument = new PdfDocument())
                    {
                        mainDocument.CopyPagesTo(newDocument);
                        PdfPage page = new PdfPage() { Orientation = orientation };
                        newDocument.AddPage(page);
                        newDocument.Save(inputPdf);
                        // The padded file is reopened in Import mode so its pages can be copied
                        // into the final document below.
                        mainDocument = PdfReader.Open(inputPdf, PdfDocumentOpenMode.Import);
                    }
                }
            }
            using (PdfDocument newDocument = new PdfDocument())
            {
                mainDocument.CopyPagesTo(newDocument);
                appendedDocument.CopyPagesTo(newDocument);
                newDocument.Save(inputPdf);
            }
        }

        public static void CopyPagesTo(this PdfDocument from, PdfDocument to)
        {
            for (int i = 0; i < from.PageCount; i++)
            {
                to.AddPage(from.Pages[i]);
            }
        }

        public static PdfSharpCore.PageOrientation? GetPageOrientation(this PdfPages pdfPages)
        {
            // Returns the first page's orientation, or null for a document with no pages.
            foreach (PdfPage pdfPage in pdfPages)
                return pdfPage.Orientation;
            return null;
        }
    }
}
