// Stand-in for DocxToPdf.exe, the converter beside the Api's assembly that prints a Word document on the Bullzip PDF printer
// (DocumentProcessing.PrintReportAsAProcess). There is no printer or Word here: it writes a PDF of blank pages, one for each
// page that the document's explicit breaks give (1 + page breaks + section breaks inside the body + paragraphs with
// w:pageBreakBefore, the paragraphs of one table row counting as one break).
// Arguments: "<printer>" "<document>" "<pdf>".
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using PdfSharpCore.Pdf;

namespace DocxToPdf
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
                return 1;

            int pages;
            using (var document = WordprocessingDocument.Open(args[1], false))
            {
                var body = document.MainDocumentPart.Document.Body;
                pages = 1 + body.Descendants<Break>().Count(b => b.Type?.Value == BreakValues.Page)
                          + body.Descendants<SectionProperties>().Count(s => s.Parent != body)
                          + body.Descendants<Paragraph>().Where(p => p.ParagraphProperties?.PageBreakBefore is { } b && (b.Val?.Value ?? true))
                              .Select(p => (OpenXmlElement)p.Ancestors<TableRow>().FirstOrDefault() ?? p).Distinct().Count();
            }

            using (var pdf = new PdfDocument())
            {
                for (int i = 0; i < pages; i++)
                    pdf.AddPage();
                pdf.Save(args[2]);
            }
            return 0;
        }
    }
}
