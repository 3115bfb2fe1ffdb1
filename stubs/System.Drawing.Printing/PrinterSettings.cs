// Stand-in for System.Drawing.Printing.PrinterSettings (System.Drawing.Common, Windows only), as DocumentProcessing calls it:
// the installed printers are the one PDF printer that the DocxToPdf stand-in plays.
namespace System.Drawing.Printing
{
    public class PrinterSettings
    {
        /// <summary>
        /// Установленные принтеры
        /// </summary>
        public static string[] InstalledPrinters { get; } = { "Bullzip PDF Printer" };
    }
}
