/*
 * Turns a Word document into a PDF by printing it through the Bullzip PDF Printer with the
 * external DocxToPdf.exe placed beside this assembly. ConvertDocxToPdf stages the source as a temp
 * copy and checks that the printer is installed. It then runs PrintReportAsAProcess, which waits
 * for the process and polls until the PDF exists and is not empty. The caller receives the path of
 * a temp .pdf file.
 */
using Briletec.MorBook.Services.Exceptions;
using NLog;
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Briletec.MorBook.Api.Helpers
{
    public static class DocumentProcessing
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public static string ConvertDocxToPdf(string docxPath, bool isMove = true, string extension = ".docm")
        {
            // A temp file is created and renamed to .pdf so the output path is reserved before
            // printing; the staged copy reuses the same temp name with the given extension.
            string newTempFilePath = Path.GetTempFileName();
            string outPdfFilePath = newTempFilePath.Replace(".tmp", ".pdf");
            File.Move(newTempFilePath, outPdfFilePath);

            if (string.IsNullOrWhiteSpace(docxPath)) throw new BusinessLogicException("При преобразовании из Docx в PDF отсутствует путь к Docx файлу.");
            if (!File.Exists(docxPath)) throw new BusinessLogicException("При преобразовании из Docx в PDF отсутствует Docx файл.");

            string copyFilePath = newTempFilePath.Replace(".tmp", extension);
            // With isMove the source leaves its original location; otherwise it stays in place and
            // only a copy is printed.
            if (isMove) 
            {
                File.Move(docxPath, copyFilePath);
            }
            else
            {
                File.Copy(docxPath, copyFilePath);
            }

            if (!IsBullZipPrinterFound())
            {
                throw new BusinessLogicException("В системе отсутствует виртуальный принтер для PDF - 'Bullzip PDF Printer'. После установки принтера попробуйте снова.");
            }

            // Any printing failure is logged and replaced by a generic BusinessLogicException, and
            // the staged copy is deleted in finally whether or not conversion succeeds.
            try
            {
                PrintReportAsAProcess(copyFilePath, outPdfFilePath);
                if (isMove) File.Delete(docxPath);
                return outPdfFilePath;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Fatal, ex);
                throw new BusinessLogicException("Ошибка при конвертации из Docx в PDF.");
            }
            finally
            {
                File.Delete(copyFilePath);
            }
        }
        
        private static void PrintReportAsAProcess(string documentPath, string pdfPath)
        {
            var processExePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DocxToPdf.exe");

            ProcessStartInfo info = new ProcessStartInfo()
            {
                CreateNoWindow = false,
                UseShellExecute = false,
                Arguments = $"\"Bullzip PDF Printer\" \"{documentPath}\" \"{pdfPath}\"",
                FileName = processExePath
            };
           
            using (var process = Process.Start(info)) process?.WaitForExit(); // Конвертация PDF
            // After the process exits, the loop checks once a second for a non-empty PDF. Each
            // pass sleeps even after success, and the eleventh failed check throws, so the wait
            // lasts about eleven seconds at most.
            bool isConverted = false; int waitCount = 0;
            while (!isConverted)
            {
                isConverted = File.Exists(pdfPath) && new FileInfo(pdfPath).Length > 0;
                Thread.Sleep(1000);
                waitCount++;
                if (waitCount > 10) throw new Exception($"PDF файл не создан: {pdfPath}");
            }
        }

        private static bool IsBullZipPrinterFound()
        {
            // The printer name must match exactly, using an ordinal, case-sensitive comparison.
            return PrinterSettings.InstalledPrinters
               .Cast<string>().Any(printer => string.Equals(printer, "Bullzip PDF Printer"));
        }
    }
}
