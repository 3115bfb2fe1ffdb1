using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Briletec.MorBook.Api.Models;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Briletec.MorBook.Api.Helpers
{
    public static partial class WordHelper
    {
        /// <summary>
        /// Заполняет строками "Табличную часть" таблицы-секции (с разрывом страницы через каждые pageSize строк).
        /// Для шаблона "в разворот" собирает pdf, чередуя страницы левой и правой табличных частей, и возвращает путь к нему.
        /// </summary>
        private static string FillTablePart(this Table table, List<FieldValueViewModel> tableCellFields, Stream stream,
            WordprocessingDocument document, int pageSize, bool isSpread = false, string sectionName = "")
        {
            List<TableCell> tableCells = table.GetTableCells(isSpread, sectionName);
            if (tableCells.Count == 0)
            {
                return null;
            }

            if (tableCells.Count == 2)
            {
                tableCells[0].Elements<Table>().First().AlignTableRowHeight(tableCells[1].Elements<Table>().First());
            }

            List<Table> innerTables = tableCells.Select(cell => cell.FillTableCell(tableCellFields, document, pageSize)).ToList();
            document.Save();

            if (!isSpread || tableCells.Count != 2 || !tableCellFields.Any())
            {
                return null;
            }

            List<string> leftPages = document.GetPagesPaths(innerTables[0]);
            List<string> rightPages = document.GetPagesPaths(innerTables[1]);
            string pdf = Path.GetTempFileName();
            for (int i = 0; i < leftPages.Count; i++)
            {
                pdf.AppendPdf(leftPages[i], i == 0, false);
                if (i < rightPages.Count)
                {
                    pdf.AppendPdf(rightPages[i], false, false);
                }
            }

            return pdf;
        }

        /// <summary>
        /// Выравнивает высоты строк двух таблиц (левой и правой страниц разворота) по большей из них.
        /// </summary>
        public static void AlignTableRowHeight(this Table firstTable, Table secondTable)
        {
            if (secondTable == null)
            {
                return;
            }

            List<TableRow> firstRows = firstTable.Elements<TableRow>().ToList();
            List<TableRow> secondRows = secondTable.Elements<TableRow>().ToList();
            for (int i = 0; i < Math.Min(firstRows.Count, secondRows.Count); i++)
            {
                TableRowHeight first = firstRows[i].GetTableRowHeight();
                TableRowHeight second = secondRows[i].GetTableRowHeight();
                TableRowHeight height = (first?.Val?.Value ?? 0) >= (second?.Val?.Value ?? 0) ? first : second;
                if (height == null)
                {
                    continue;
                }

                height = (TableRowHeight)height.CloneNode(true);
                firstRows[i].SetTableRowHeight(height);
                secondRows[i].SetTableRowHeight(height);
            }
        }
    }
}
