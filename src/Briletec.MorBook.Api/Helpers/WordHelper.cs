/*
 * Reads Word templates built from captioned top-level tables (sections) and fills copies of them
 * through the Open XML SDK. GetSectionProperties walks every section table and splits it into a
 * header cell and zero, one or two cells that hold a nested table captioned "Табличная часть". It
 * collects the custom document properties that their field codes refer to, and works out how many
 * rows fit on a page from the page size, the margins and the exact row heights. The fill methods
 * write values into custom document properties: each filled table row gets its own renamed copy of
 * a property, page breaks come every pageSize rows, and fields whose names contain the signature
 * word become inline pictures. Other helpers clone documents with an emptied body, split documents
 * by page through DocumentProcessing and PdfHelper, and copy a scanned document into the
 * configured numbered-and-laced section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using ImageMagick;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Pictures;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using OpenXmlPowerTools;
using Briletec.MorBook.Api.Options;
using Briletec.MorBook.Domain.Enums;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.VariantTypes;
using Briletec.MorBook.Api.Models;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using AutoMapper;
using Briletec.MorBook.Services.Exceptions;
using A = DocumentFormat.OpenXml.Drawing;


namespace Briletec.MorBook.Api.Helpers
{
    public static partial class WordHelper
    {
        /// <summary>
        /// Matched by IsFieldNameSignature as a substring of the lowercased field name, so any
        /// field whose name contains this word, in any letter case, is handled as a signature
        /// rather than as a text value.
        /// </summary>
        private const string SIGNATURE_NAME = "подпись";

        /// <summary>
        /// Mutable process-wide defaults that FillTableCell passes to InsertSignature as the box
        /// ResizeImage fits a scanned signature into; changing them affects every later table fill.
        /// </summary>
        public static int SignatureWidth = 15;
        public static int SignatureHeight = 20;

        /// <summary>
        /// Asks whether the "Word.Application" COM ProgID resolves to a type; any exception from
        /// the lookup is reported as false, so callers only ever get true or false.
        /// </summary>
        public static bool IsWordInstalled()
        {
            try
            {
                return Type.GetTypeFromProgID("Word.Application") != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Opens the template read-only and clones it into the given stream as an editable package,
        /// emptying the body when withoutBody is set while keeping the page setup. The source is
        /// closed on return, but the returned clone stays open and the caller must dispose it.
        /// </summary>
        public static WordprocessingDocument CloneDocumentToStream(this string filePath, Stream stream, bool withoutBody = false)
        {
            using var sourceDoc = WordprocessingDocument.Open(filePath, false);
            var newDoc = sourceDoc.Clone(stream, true) as WordprocessingDocument;

            if (withoutBody)
            {
                ClearBody(newDoc);
            }

            newDoc.Save();

            return newDoc;
        }

        /// <summary>
        /// Same cloning in the other direction: the template comes from a stream and the editable
        /// copy is written to filePath, always with its body emptied. The caller owns and must
        /// dispose the returned document.
        /// </summary>
        public static WordprocessingDocument CloneDocumentWithoutBodyToPath(this Stream stream, string filePath)
        {
            using var sourceDoc = WordprocessingDocument.Open(stream, false);
            var newDoc = sourceDoc.Clone(filePath, true) as WordprocessingDocument;
            ClearBody(newDoc);

            newDoc.Save();

            return newDoc;
        }

        /// <summary>
        /// Swaps the body for a new one, so every paragraph and table disappears while the page
        /// settings survive. The old body is detached first, but its children can still be read,
        /// which is how its section properties are copied below.
        /// </summary>
        private static Body ClearBody(this WordprocessingDocument document)
        {
            // Удаляем полностью присутствующий Body
            var body = GetBody(document);
            body.Remove();

            // Создаем новый Body
            var newBody = new Body();

            // Only the first SectionProperties directly under the old body is cloned. It carries
            // the page size, margins and orientation that GetPageContentHeight and
            // IsLandscapeOrientation later read from the new body.
            newBody.AppendChild(body.Elements<SectionProperties>().FirstOrDefault()?.CloneNode(true));
            document.MainDocumentPart.Document.Body = newBody;

            return newBody;
        }

        /// <summary>
        /// Возвращает тело word документа
        /// </summary>
        private static Body GetBody(this WordprocessingDocument document)
        {
            return document.MainDocumentPart.Document.Body;
        }

        /// <summary>
        /// Builds a one-section document: an editable clone with an empty body receives a copy of
        /// the section table whose caption equals sectionName, trimmed to its table part
        /// (isTablePart true) or to its header part. The trimming edits the source document's
        /// in-memory tree, which is never saved, and only a copy goes into the clone.
        /// </summary>
        public static WordprocessingDocument GetSectionPart(this string templatePath, Stream stream, string sectionName, bool isTablePart)
        {
            using var sourceDoc = WordprocessingDocument.Open(templatePath, false);
            var newDoc = sourceDoc.Clone(stream, true) as WordprocessingDocument;

            Body body = ClearBody(newDoc);

            // Получаем секции из шаблона.
            Table table = sourceDoc
                .GetSectionTables()
                .FirstOrDefault(t => t.GetTableCaption() == sectionName);

            // An unknown section name is not an error here; the caller gets a saved clone whose
            // body holds nothing but the page settings.
            if (table == null)
            {
                newDoc.Save();

                return newDoc;
            }

            // Удаляем лишние ячейки
            table.MakePartFromSection(isTablePart);

            // The table still belongs to the source tree, and an Open XML element that already has
            // a parent cannot be appended elsewhere, so a deep copy is attached instead.
            body.AppendChild(table.CloneNode(true));
            newDoc.Save();

            return newDoc;
        }

        /// <summary>
        /// For a table part the header row is dropped; for a header part every row that holds a
        /// table part is dropped. All other rows stay as they are in the template.
        /// </summary>
        private static void MakePartFromSection(this Table section, bool isTablePart)
        {
            if (isTablePart)
            {
                section.RemoveHeaderCell();
            }
            else
            {
                section.RemoveTableRows();
            }
        }

        /// <summary>
        /// Describes each section of a template: its caption, its 1-based position, its pages from
        /// the table's alt-text description, its rows per page, the most rows its table part can
        /// hold, and the fields found in its header cell and table cells. Template errors, such as
        /// a missing page count, missing exact row heights or a wrong number of table parts, come
        /// out of the helpers as BusinessLogicException. isSpread switches the checks and the row
        /// count to two facing table parts.
        /// </summary>
        public static List<Section> GetSectionProperties(
            this WordprocessingDocument document,
            List<CustomDocumentPropertyViewModel> customProperties,
            IMapper mapper,
            GlobalOptions globalOptions,
            bool isSpread = false)
        {
            List<Section> sections = new List<Section>();

            List<Table> tables = document.GetSectionTables();

            int i = 1;
            foreach (var table in tables)
            {
                int numberOfPages = table.GetTableNumberOfPages(globalOptions);

                // Object initializer members run in textual order, so SectionRowsCount has set its
                // out variable pageSize before PageSize is assigned from it. SectionRowsCount also
                // saves the document.
                Section section = new Section
                {
                    Name = table.GetTableCaption(),
                    NumberOfPages = numberOfPages,
                    Number = i++,
                    TablePartMaxRows = table.SectionRowsCount(document, numberOfPages, out var pageSize, isSpread, table.GetTableCaption()),
                    PageSize = pageSize
                };

                // GetHeaderCell throws when a section has more than one header cell and returns
                // null when it has none; with null, no header fields are added.
                TableCell headerCell = table.GetHeaderCell(section.Name);

                headerCell?.GetFieldsFromSectionPart(section, customProperties, PartType.Header, mapper);

                List<TableCell> tableCells = table.GetTableCells(isSpread, section.Name);

                // The counter runs across all table cells, so in a spread section the fields of
                // the second table part continue the numbering of the first. Header fields are
                // numbered separately, starting from 0.
                int number = 0;
                foreach (var tableCell in tableCells)
                {
                    number = tableCell.GetFieldsFromSectionPart(section, customProperties, PartType.Table, mapper, number);
                }

                sections.Add(section);
            }

            return sections;
        }

        /// <summary>
        /// Maps the properties referenced in one cell to Field objects, stamps them with the part
        /// type and with consecutive numbers starting at number, appends them to the section and
        /// returns the next free number. For example, number 3 and two fields give the numbers 3
        /// and 4 and a return value of 5. Relies on section.Fields being a List&lt;Field&gt; at run
        /// time.
        /// </summary>
        private static int GetFieldsFromSectionPart(
            this TableCell sectionPart,
            Section section,
            List<CustomDocumentPropertyViewModel> customProperties,
            PartType partType,
            IMapper mapper,
            int number = 0)
        {
            List<Field> fields = mapper.Map<List<Field>>(sectionPart.GetPartProperties(customProperties));

            fields.ForEach(t => { t.PartType = partType; t.Number = number++; });

            (section.Fields as List<Field>).AddRange(fields);

            return number;
        }

        /// <summary>
        /// Collects the custom properties a cell refers to, first from complex fields (instrText,
        /// read as FieldCode) and then from simple fields. A property used several times in the
        /// cell is kept once, and field codes that match no property are ignored.
        /// </summary>
        private static List<CustomDocumentPropertyViewModel> GetPartProperties(this TableCell partCell, IEnumerable<CustomDocumentPropertyViewModel> customProperties)
        {
            var contentFields = new List<CustomDocumentPropertyViewModel>();

            // Получем поля основанные на instrText (w.FieldCode)
            var fieldCodes = partCell.Descendants<FieldCode>();
            foreach (var fieldCode in fieldCodes)
            {
                var property = fieldCode.GetPropertyByFieldCode(customProperties);
                contentFields.AddField(property);
            }

            // Получаем поля основанные на w.SimpleField
            var simpleFields = partCell.Descendants<SimpleField>();
            foreach (var simpleField in simpleFields)
            {
                var property = simpleField.GetPropertyByFieldCode(customProperties);
                contentFields.AddField(property);
            }

            return contentFields;
        }

        /// <summary>
        /// Keeps the list free of duplicate names. The first occurrence wins, and the null result
        /// of an unmatched field code is dropped.
        /// </summary>
        private static void AddField(this List<CustomDocumentPropertyViewModel> fields, CustomDocumentPropertyViewModel property)
        {
            if (property == null)
            {
                return;
            }

            if (!fields.Any(t => t.Name == property.Name))
            {
                fields.Add(property);
            }
        }

        /// <summary>
        /// В некоторых случаях в поле попадает часть текста, соответствующая названию поля и поиск
        /// "браться" совпадение меньшей длины.
        /// </summary>
        public static CustomDocumentPropertyViewModel GetPropertyByFieldCode(this FieldCode fieldCode,
            IEnumerable<CustomDocumentPropertyViewModel> fields)
        {
            // With the properties "Number" and "NumberTotal", a field code that contains
            // NumberTotal matches both, and NumberTotal is returned. When nothing matches, the
            // result is null.
            return fields.Where(t => fieldCode.Text.Contains(t.Name)).OrderByDescending(x => x.Name.Length)
                .FirstOrDefault();
        }

        /// <summary>
        /// Applies the same longest-name rule as the FieldCode overload to the instruction text of
        /// a w:fldSimple element.
        /// </summary>
        public static CustomDocumentPropertyViewModel GetPropertyByFieldCode(this SimpleField simpleField,
            IEnumerable<CustomDocumentPropertyViewModel> fields)
        {
            return fields.Where(t => simpleField.Instruction.Value.Contains(t.Name)).OrderByDescending(x => x.Name.Length)
        .FirstOrDefault();
        }

        /// <summary>
        /// Returns the tables that sit directly in the body, in document order; nested tables are
        /// not included. The template is rejected unless at least one such table exists and every
        /// one of them has a non-blank caption, so callers can treat each returned table as a named
        /// section.
        /// </summary>
        private static List<Table> GetSectionTables(this WordprocessingDocument document)
        {
            var tables = document.MainDocumentPart.Document.Body.Elements<Table>().ToList();

            if (tables.Count == 0 || tables.All(t => !string.IsNullOrWhiteSpace(t.GetTableCaption())) == false)
            {
                throw new BusinessLogicException("В шаблоне должны присутствовать таблицы-секции (Таблицы с \"Замещающим текстом/Заголовком\")");
            }

            return tables.ToList();
        }

        /// <summary>
        /// Сохранить секции, присутствующие в выбранном шаблоне, в одельные файлы
        /// </summary>
        public static void SaveSectionsDocuments(this WordprocessingDocument document, string folder)
        {
           // Writes one file per section into folder, named after the section caption with a .docm
           // extension. Each file is a full clone of the document whose body holds only that
           // section table, and the clone is closed by the using declaration at the end of each
           // pass.
           List<Table> tables = document.GetSectionTables();

            foreach (var table in tables)
            {
                using var newDoc = (WordprocessingDocument)document.Clone(GetPathInFolder(folder, table.GetTableCaption() + ".docm"), true);

                Body body = ClearBody(newDoc);

                body.AppendChild(table.CloneNode(true));
            }
        }

        /// <summary>
        /// Turns a caption-based file name into an absolute path and accepts it only if the path
        /// stays inside folder; an empty folder means the current directory.
        /// </summary>
        private static string GetPathInFolder(string folder, string fileName)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // The separator is appended so that a sibling folder sharing the prefix does not pass:
            // with the base "/out", "/outer/a.docm" starts with "/out" but not with "/out/".
            string prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;

            // A caption such as "../report" resolves to "/report.docm" for the base "/out". That
            // path lacks the prefix, so it is refused, and the message names the section.
            if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
            {
                throw new BusinessLogicException($"Недопустимое название секции '{Path.GetFileNameWithoutExtension(fileName)}'");
            }

            return fullPath;
        }

        /// <summary>
        /// Removes the first row that holds a header-style cell, meaning a cell with no nested
        /// table or with only uncaptioned nested tables. Rows that hold table parts stay.
        /// </summary>
        private static void RemoveHeaderCell(this Table table)
        {
            TableRow headerRow = table.Elements<TableRow>().FirstOrDefault(t => t.Elements<TableCell>().FirstOrDefault(d => !d.Elements<Table>().Any() ||
                                   d.Elements<Table>().All(c => string.IsNullOrEmpty(c.GetTableCaption()))) != null);
            table.RemoveChild(headerRow);
        }

        /// <summary>
        /// Removes every row that has a cell whose single nested table is captioned "Табличная
        /// часть". The rows are gathered into a list first, because removing children while
        /// Elements is being enumerated would change the sequence being read.
        /// </summary>
        private static void RemoveTableRows(this Table table)
        {
            List<TableRow> rows = table
                .Elements<TableRow>()
                .Where(t => t.Elements<TableCell>().FirstOrDefault(c => c.Elements<Table>().Count() == 1 &&
                                                             c.Elements<Table>().FirstOrDefault().GetTableCaption() == "Табличная часть") != null)
                .ToList();

            foreach (var row in rows)
            {
                table.RemoveChild(row);
            }
        }

        /// <summary>
        /// A header cell is any cell in the section's own rows that has no nested table or whose
        /// nested tables all lack a caption. No such cell gives null; more than one throws, and the
        /// message gives sectionName and the count.
        /// </summary>
        private static TableCell GetHeaderCell(this Table table, string sectionName = "")
        {
            List<TableCell> headerCells = table.Elements<TableRow>()
                .SelectMany(t => t.Elements<TableCell>())
                .Where(t => !t.Elements<Table>().Any() ||
                            t.Elements<Table>().All(c => string.IsNullOrEmpty(c.GetTableCaption())))
                .ToList();
            if (headerCells.Count > 1)
            {
                throw new BusinessLogicException($"У секции '{sectionName}' количество заголовочных частей - {headerCells.Count}");
            }

            return headerCells.FirstOrDefault();
        }

        /// <summary>
        /// Returns the cells of the section's own rows that hold exactly one nested table captioned
        /// "Табличная часть", in row and then column order. A regular section allows zero or one
        /// such cell and a spread section zero or two; any other count throws.
        /// </summary>
        private static List<TableCell> GetTableCells(this Table table, bool isSpread = false, string sectionName = "")
        {
            var tableCells = new List<TableCell>();

            foreach (var cell in table.Elements<TableRow>().SelectMany(t => t.Elements<TableCell>()))
            {
                if (cell.Elements<Table>().Count() == 1 && cell.Elements<Table>().FirstOrDefault().GetTableCaption() == "Табличная часть")
                {
                    tableCells.Add(cell);
                }
            }

            if (isSpread && tableCells.Count != 2 && tableCells.Count != 0)
            {
                throw new BusinessLogicException(
                    $@"В секции '{sectionName}' шаблона 'в разворот' табличных частей - {tableCells.Count}.
                                             Количество табличных частей должно быть равно 2 или они могут отсутствовать.");
            }

            if (!isSpread && tableCells.Count != 1 && tableCells.Count != 0)
            {
                throw new BusinessLogicException($@"В секции '{sectionName}' шаблона табличных частей - {tableCells.Count}.
                                             Табличная часть должна быть одна или она может отсутствовать.");
            }

            return tableCells;
        }

        /// <summary>
        /// Works out how many rows the table part of a section can hold. pageSize gets the
        /// inner-table rows per page: the page content height minus the height of the row that
        /// holds the table part, divided by the height of the last row of the first inner table,
        /// rounded up. The return value multiplies pageSize by the pages left for the table part
        /// after the header page, divided by the page coefficient.
        /// </summary>
        private static int SectionRowsCount(this Table table, WordprocessingDocument document, int numberOfPages, out int pageSize, bool isSpread = false, string sectionName = "")
        {
            pageSize = 0;

            List<TableCell> tableCells = table.GetTableCells(isSpread, sectionName);
            // A section without a table part has no row limit. Both the result and pageSize stay
            // 0.
            if (tableCells.Count == 0)
            {
                return 0;
            }

            // Получаем высоту области содержимого страницы
            int pageHeight = document.GetPageContentHeight();

            // Получаем таблицу на основании которой будет расчитываться кол-во страниц
            var innerTable = tableCells.First().Elements<Table>().FirstOrDefault();
            if (innerTable == null)
            {
                throw new BusinessLogicException($"В табличной части секции '{sectionName}' отсутствует хотя бы одна таблица.");
            }

            // 1 page for page with named section and 2 pages for page with tablepart in 'isSpread' pattern
            int pageCoefficient = tableCells.GetPageCoefficientAndAlignTableRowHeight(innerTable);

            // need for synchronisation followed tables.
            TableRowHeight tablePartRowHeight = ((TableRow)tableCells.FirstOrDefault()?.Parent).GetTableRowHeight();
            if (tablePartRowHeight == null)
            {
                throw new BusinessLogicException(@"У строки табличной части таблицы-секции должна стоять высота строки в ""см"", режим ""точно"". В шаблоне выделите строку ""табличной части"", нажмите ""Свойства таблицы"" во вкладке строка в подразделе ""Размер"" установите флажок ""высота"", задайте высоту в ""см"" и установите режим ""точно"".");
            }

            // Row heights, page sizes and margins are all raw w:val numbers in twentieths of a
            // point, so all the arithmetic below stays in one unit.
            decimal tablePartRowHeightValue = (uint)tablePartRowHeight.Val;

            TableCell headerCell = table.GetHeaderCell(sectionName);
            if (headerCell?.Parent is TableRow headerRow)
            {
                TableRowHeight rowHeight = headerRow.GetTableRowHeight();
                if (rowHeight == null)
                {
                    throw new BusinessLogicException(@"У строки заголовочной части таблицы-секции должна стоять высота строки в ""см"", режим ""точно"". В шаблоне выделите строку ""заголовочной части"", нажмите ""Свойства таблицы"" во вкладке строка в подразделе ""Размер"" установите флажок ""высота"", задайте высоту в ""см"" и установите режим ""точно"".");
                }

                // A header row with a non-zero exact height counts as taking one whole page of the
                // section. For example, a description of 11 pages with such a header leaves 10
                // pages for the table part, which passes the even check in a spread; 10 pages with
                // such a header would leave 9 and be refused.
                int extraPage = (uint)rowHeight.Val > 0 ? 1 : 0;
                // Для страниц с заголовком
                numberOfPages -= extraPage;

                // Если страницы в разворот, то табличная часть занимает четное кол-во страниц
                if (pageCoefficient == 2 && numberOfPages % 2 != 0)
                {
                    throw new BusinessLogicException($@"Ошибка. Не верное количество страниц выделено под секцию '{sectionName}'. Количество страниц - {numberOfPages + extraPage} 
                                                              Количество страниц заголовочной части - {extraPage}. Количество страниц табличной части - {numberOfPages}.
                                                              При печати в разворот количество страниц табличной части должно быть четным.");
                }
            }

            // Example: a content height of 14570 minus a table-part row of 570 leaves 14000.
            decimal pageContentHeight = pageHeight - tablePartRowHeightValue;
            decimal lastRowHeight = (uint)innerTable.Elements<TableRow>().LastOrDefault().GetTableRowHeight().Val;
            // With a last row of 400 this gives Math.Ceiling(14000 / 400) = 35 rows per page; a
            // last row of 390 gives 35.9, which rounds up to 36. If that row has no height
            // element, reading Val throws, and a zero height makes the decimal division throw.
            pageSize = (int)Math.Ceiling(pageContentHeight / lastRowHeight);

            // Persists any changes made to the tree above, such as those from AlignTableRowHeight
            // in a spread section.
            document.Save();

            // Integer division applies: with 35 rows per page and 10 table-part pages this returns
            // 350 for a regular section and 35 * (10 / 2) = 175 for a spread.
            return pageSize * (numberOfPages / pageCoefficient);
        }

        /// <summary>
        /// Returns the divisor that SectionRowsCount applies to the page count. It is 2 when there
        /// are two table parts, after the first inner table and the second cell's first inner table
        /// are passed to AlignTableRowHeight, and 1 otherwise.
        /// </summary>
        private static int GetPageCoefficientAndAlignTableRowHeight(this List<TableCell> tableCells, Table firstTable)
        {
            if (tableCells.Count == 2)
            {
                // Secondtable
                var secondTable = tableCells.Last().Elements<Table>().FirstOrDefault();
                firstTable.AlignTableRowHeight(secondTable);

                return 2;
            }

            return 1;
        }

        /// <summary>
        /// Gives the height available for content: the w:pgSz height minus the top and bottom
        /// margins, read from the first SectionProperties directly under the body. A missing
        /// section properties, page size or margin element throws BusinessLogicException.
        /// </summary>
        private static int GetPageContentHeight(this WordprocessingDocument document)
        {
            //Получаем размер страницы
            var sectionProperties = document.GetBody().Elements<SectionProperties>().FirstOrDefault();
            if (sectionProperties == null)
            {
                throw new BusinessLogicException("Ошибка. У документа отсутствуют свойства страницы.");
            }

            var page = sectionProperties.Elements<PageSize>().FirstOrDefault();
            if (page == null)
            {
                throw new BusinessLogicException("Ошибка. У документа отсутствуeт размер страницы.");
            }

            UInt32Value pageHeight = page.Height;

            var pageMargin = sectionProperties.Elements<PageMargin>().FirstOrDefault();
            if (pageMargin == null)
            {
                throw new BusinessLogicException("Ошибка. У документа отсутствуют поля.");
            }

            // Example: a height of 16838 with top and bottom margins of 1134 gives 16838 - 2268 =
            // 14570. Convert.ToUInt32 throws OverflowException for a negative margin.
            return (int)((uint)pageHeight - (Convert.ToUInt32(pageMargin.Top.Value) + Convert.ToUInt32(pageMargin.Bottom.Value)));
        }

        private static decimal GetTableHeaderHeight(this Table table, string sectionName = "")
        {
            List<TableRow> headerRows = table.Elements<TableRow>().Where(t => t.Elements<TableRowProperties>().Any(c => c.Elements<TableHeader>().Count() != 0)).ToList();

            if (!headerRows.Any())
            {
                throw new BusinessLogicException($"У таблицы в табличной части секции '{sectionName}' отсутствует заголовок");
            }

            return headerRows.Sum(t => (long)(uint)t.GetTableRowHeight().Val);
        }

        /// <summary>
        /// Получить значение атрибута "заголовок" таблицы-секции.
        /// </summary>
        private static string GetTableCaption(this Table table)
        {
            // Returns null when the table has no caption, but the TableProperties element itself
            // must be present.
            return table
                .GetFirstChild<TableProperties>()
                .GetFirstChild<TableCaption>()?.Val?.Value;
        }

        /// <summary>
        /// Reads how many pages a section takes from the table's alt-text description, which must
        /// be a plain integer such as "12". The section named by
        /// globalOptions.IsNumberedAndLaced.SectionName is exempt and always reports 0 pages.
        /// </summary>
        private static int GetTableNumberOfPages(this Table table, GlobalOptions globalOptions)
        {
            try
            {
                var sectionName = table.GetTableCaption();
                if (sectionName == globalOptions.IsNumberedAndLaced.SectionName)
                {
                    return 0;
                }
                string pages = table
                    .GetFirstChild<TableProperties>()
                    .GetFirstChild<TableDescription>()?.Val?.Value;

                if (pages == null)
                {
                    throw new InvalidOperationException();
                }

                return int.Parse(pages);
            }
            catch (Exception e)
            {
                // Any failure, including a missing or non-numeric description, is rewrapped with
                // the original exception as the inner exception, so the message can name the
                // section.
                throw new BusinessLogicException(@"У секции '" + table.GetTableCaption() + @"' не указано количество страниц, отведенных под секцию.
                                                          В свойствах таблицы-секции укажите количество страниц(число) в поле ""Замещающий текст/Описание""", e);
            }
        }

        /// <summary>
        /// Works like GetPropertyByFieldCode: among the values whose Name occurs in fieldCode, the
        /// longest name wins, so "NumberTotal" beats "Number" in a code that mentions NumberTotal.
        /// When nothing matches, the result is null.
        /// </summary>
        public static FieldValueViewModel GetTableField(this IEnumerable<FieldValueViewModel> tableCellFields, string fieldCode)
        {
            return tableCellFields.Where(t => fieldCode.Contains(t.Name)).OrderByDescending(x => x.Name.Length)
                .FirstOrDefault();
        }

        /// <summary>
        /// Opens the stream for editing and hands each section table its own values, looked up by
        /// caption. A section with no entry still goes through FillTablePart, with an empty list
        /// and a page size of 0. Edits reach the stream when currentDocument is disposed.
        /// </summary>
        public static void FillTables(this Stream stream, Dictionary<string, List<FieldValueViewModel>> tablesCellFields, Dictionary<string, int> sectionsPageSizes, bool isSpread = false, string sectionName = "")
        {
            using var currentDocument = WordprocessingDocument.Open(stream, true);

            var tables = currentDocument.GetSectionTables();

            foreach (var table in tables)
            {
                string tableCaption = table.GetTableCaption();
                if (tablesCellFields.TryGetValue(tableCaption, out var currentTablePartFields))
                {
                    // pageSize stays 0 when sectionsPageSizes has no entry for the caption.
                    sectionsPageSizes.TryGetValue(tableCaption, out int pageSize);
                    table.FillTablePart(currentTablePartFields, stream, currentDocument, pageSize, isSpread, sectionName);
                }
                else
                {
                    table.FillTablePart(new List<FieldValueViewModel>(), stream, currentDocument, 0, isSpread, sectionName);
                }
            }
        }

        /// <summary>
        /// Fills only the first section table of the stream document and returns FillTablePart's
        /// result. A document without a captioned table throws from GetSectionTables.
        /// </summary>
        public static string FillTable(this Stream stream, IEnumerable<FieldValueViewModel> tableCellFields, int pageSize, bool isSpread = false, string sectionName = "")
        {
            using var currentDocument = WordprocessingDocument.Open(stream, true);

            var table = currentDocument.GetSectionTables().FirstOrDefault();

            return table.FillTablePart(tableCellFields.ToList(), stream, currentDocument, pageSize, isSpread, sectionName);
        }

        /// <summary>
        /// Produces page files for one table: the current document is written to a temp file and
        /// reopened, its body is replaced by a copy of table (keeping the page settings), and the
        /// saved file goes to SplitDocumentByPages.
        /// </summary>
        public static List<string> GetPagesPaths(this WordprocessingDocument currentDocument, Table table)
        {
            string tempDocx = Path.GetTempFileName();
            // SaveAs returns a new package bound to the temp file. Closing it at once frees the
            // file so it can be reopened for editing below, while currentDocument itself stays
            // open.
            currentDocument.SaveAs(tempDocx).Close();

            using (var finalDocument = WordprocessingDocument.Open(tempDocx, true))
            {
                ClearBody(finalDocument);
                finalDocument.MainDocumentPart.Document.Body.Append(table.CloneNode(true));
                finalDocument.Save();
            }

            return tempDocx.SplitDocumentByPages();
        }

        /// <summary>
        /// Passes the file to DocumentProcessing.ConvertDocxToPdf together with isMove and
        /// extension, then splits the resulting PDF with PdfHelper and returns its list of paths.
        /// </summary>
        public static List<string> SplitDocumentByPages(this string filePath, bool isMove = true, string extension = ".docm")
        {
            var pdfDocumentPath = DocumentProcessing.ConvertDocxToPdf(filePath, isMove, extension);
            return PdfHelper.SplitPdfByPages(pdfDocumentPath);
        }

        /// <summary>
        /// Rejects an uploaded scan unless it has exactly one page. The upload is copied to a temp
        /// file and split with SplitDocumentByPages (isMove false, ".docx"), and the page count is
        /// the length of the returned list.
        /// </summary>
        public static void CheckScanPagesSize(this IFormFile formFile)
        {
            string path = Path.GetTempFileName();
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Create))
                {
                    formFile.CopyTo(stream);
                    // The flush puts the whole upload on disk before the file is read again by its
                    // path.
                    stream.Flush();

                    int numberPages = path.SplitDocumentByPages(false, ".docx").Count;

                    if (numberPages != 1)
                    {
                        throw new BusinessLogicException(
                            $@"Скан журнала служебной страницы должен состоять из одной страницы! Количество страниц в скане: {numberPages}.");
                    }
                }
            }
            finally
            {
                // The temp copy is deleted whether the page count passes, fails or throws.
                File.Delete(path);
            }
        }

        /// <summary>
        /// Returns the first w:trHeight of the row's first w:trPr, or null when either is missing;
        /// SectionRowsCount turns null into a template error.
        /// </summary>
        public static TableRowHeight GetTableRowHeight(this TableRow tableRow)
        {
            var tableRowProperty = tableRow.Elements<TableRowProperties>().FirstOrDefault();
            return tableRowProperty?.Elements<TableRowHeight>().FirstOrDefault();
        }

        /// <summary>
        /// Sets a row's height: it replaces an existing w:trHeight or adds one, creating w:trPr
        /// when the row has none. A clone is inserted each time, because an Open XML element can
        /// have only one parent; that way one height object can serve many rows.
        /// </summary>
        public static void SetTableRowHeight(this TableRow tableRow, TableRowHeight height)
        {
            // When no height is given, the row gets a value of 500.
            if (height == null)
            {
                height = new TableRowHeight();
                height.Val = new UInt32Value((uint)500);
            }


            if (tableRow.Elements<TableRowProperties>().FirstOrDefault() != null &&
                tableRow.Elements<TableRowProperties>().FirstOrDefault().Elements<TableRowHeight>().FirstOrDefault() != null)
            {
                TableRowHeight oldRowHeight = tableRow.Elements<TableRowProperties>().FirstOrDefault().Elements<TableRowHeight>().FirstOrDefault();
                tableRow.Elements<TableRowProperties>().FirstOrDefault().RemoveChild(oldRowHeight);
                tableRow.Elements<TableRowProperties>().FirstOrDefault().Append(height.CloneNode(true));
            }
            else
            {
                if (tableRow.Elements<TableRowProperties>().FirstOrDefault() == null)
                {
                    var newProperties = new TableRowProperties();
                    newProperties.Append(height.CloneNode(true));

                    tableRow.Append(newProperties);
                }
                else
                {
                    tableRow.Elements<TableRowProperties>().FirstOrDefault().Append(height.CloneNode(true));
                }
            }
        }

        /// <summary>
        /// Fills the nested table of one table-part cell row by row. Values are grouped by their
        /// Row number, and for each group the current last row of the table is filled. A clean copy
        /// taken before filling is appended as the next row to fill, except after the group with
        /// the largest Row. Page breaks come every pageSize rows, and signature fields become
        /// pictures; the filled nested table is returned.
        /// </summary>
        private static Table FillTableCell(this TableCell tableCell, IEnumerable<FieldValueViewModel> tableCellFields, WordprocessingDocument document, int pageSize)
        {
            var innerTable = tableCell.Elements<Table>().FirstOrDefault();
            var fieldValues = tableCellFields.ToList();
            var grouped = fieldValues.GroupBy(t => t.Row).ToDictionary(x => x.Key, x => x.ToList());
            // With no values, the template row (the last row) is removed.
            if (grouped.Count == 0)
            {
                var lastRow = innerTable.Elements<TableRow>().Last();
                innerTable.RemoveChild(lastRow);
                return innerTable;
            }

            var maxRow = grouped.Max(t => t.Key);

            foreach (var fields in grouped)
            {
                var tableRow = innerTable.Elements<TableRow>().Last();
                // The copy is made before any replacement, so it still holds the original field
                // codes and acts as the template for the next group.
                var clonedTableRow = tableRow.CloneNode(true);

                foreach (var fieldCode in tableRow.Descendants<FieldCode>())
                {
                    var field = fields.Value.GetTableField(fieldCode.Text);
                    if (field != null)
                    {
                        // Adds a per-row copy of the custom property and returns its suffix. The
                        // suffix is null when the document has no matching property, and appending
                        // null then leaves the field code text unchanged.
                        var uniqueCode = field.SetTableCustomProperty(document);

                        if (field.Name.IsFieldNameSignature())
                        {
                            // For a signature, the field code's run is emptied and pictures are
                            // added, so no renaming or strike-through applies to it.
                            document.InsertSignature(fieldCode, field.Value, field.DigitalSignature, field.FullNameShorten, SignatureWidth, SignatureHeight);
                            continue;
                        }

                        //in this case we change value of each Custom Field by adding generated UniqueCode (because we need to replace existed file in final pages. We can not do it if they have same names).
                        fieldCode.Text = fieldCode.Text.Replace(field.Name, field.Name + uniqueCode);
                        // Runs once for each matched field. Once a field marked as an error has
                        // struck the row, later fields with false leave the strike in place.
                        tableRow.SetStrikeToTableRow(field.IsMarkAsError);
                    }
                }

                foreach (var simpleField in tableRow.Descendants<SimpleField>())
                {
                    var field = fields.Value.GetTableField(simpleField.Instruction.Value);
                    if (field != null)
                    {
                        var uniqueCode = field.SetTableCustomProperty(document);

                        // Signatures in simple fields still get a property copy, but they are
                        // neither replaced by a picture nor renamed.
                        if (field.Name.IsFieldNameSignature())
                        {
                            continue;
                        }

                        simpleField.Instruction = new StringValue(simpleField.Instruction.Value.Replace(field.Name, field.Name + uniqueCode));
                        tableRow.SetStrikeToTableRow(field.IsMarkAsError);
                    }
                }

                // Example: with pageSize 35, the rows with Row 35, 70 and 105 start a new page,
                // while Row 0 never does, so the first page can hold Row 0 to 34.
                if (pageSize != 0 && fields.Key != 0 && fields.Key % pageSize == 0)
                {
                    tableRow.AddPageBreak();
                }

                // No spare template row is appended after the group whose Row equals the largest
                // Row.
                if (fields.Key != maxRow)
                {
                    innerTable.Append(clonedTableRow);
                }
            }
            // Persists the property copies added by SetTableCustomProperty; the document must have
            // a custom properties part at this point.
            document.CustomFilePropertiesPart.Properties.Save();
            return innerTable;
        }

        /// <summary>
        /// Only adds strike-through: false keeps whatever Strike a run already had, and runs
        /// without RunProperties are skipped.
        /// </summary>
        private static void SetStrikeToTableRow(this TableRow tableRow, bool isStriked)
        {
            foreach (var run in tableRow.Descendants<Run>().Where(t => t.RunProperties != null))
            {
                run.RunProperties.Strike = isStriked ? new Strike() : run.RunProperties.Strike;
            }
        }

        /// <summary>
        /// Every paragraph in the row, including paragraphs in nested tables, gets
        /// page-break-before, which pushes the row onto a new page.
        /// </summary>
        private static void AddPageBreak(this TableRow tableRow)
        {
            foreach (var paragraph in tableRow.Descendants<Paragraph>())
            {
                if (paragraph.ParagraphProperties == null)
                {
                    paragraph.ParagraphProperties = new ParagraphProperties();
                }

                paragraph.ParagraphProperties.PageBreakBefore = new PageBreakBefore();
            }
        }

        /// <summary>
        /// Writes values into the stream document. For signature fields, pictures are placed at the
        /// matching field code; every other field updates the custom property with the same name.
        /// Edits reach the stream when the document is disposed.
        /// </summary>
        public static void FillFields(this Stream stream, IEnumerable<CustomDocumentPropertyViewModel> fields, int signatureWidth, int signatureHeight)
        {
            using var currentDocument = WordprocessingDocument.Open(stream, true);
            
            foreach (var field in fields)
            {
                if (field.Name.IsFieldNameSignature())
                {
                    // Among the field codes whose text contains the field name, the one with the
                    // longest text is chosen. A signature field with no matching code is skipped.
                    // The signature Value must be a string (base64 image data) or null for the
                    // cast below.
                    var fieldCode = currentDocument.MainDocumentPart.Document.Body.Descendants<FieldCode>()
                        .Where(t => t.InnerText.Contains(field.Name)).OrderByDescending(x => x.InnerText.Length)
                        .FirstOrDefault();
                    if (fieldCode != null)
                    {
                        currentDocument.InsertSignature(fieldCode, (string)field.Value, field.DigitalSignature, field.FullNameShorten, signatureWidth, signatureHeight);
                    }
                }
                else
                {
                    field.SetCustomProperty(currentDocument);
                }
            }
           
        }

        /// <summary>
        /// Replaces a complex field code with signature content in the same paragraph. The field
        /// code's run is emptied, and a new run at the end of the paragraph receives, in this
        /// order, a fixed digital-signature picture when digitalSignature is non-empty, the scanned
        /// signature decoded from signatureImage when that is non-empty, and, for digital
        /// signatures, a line break plus a small run holding fullName.
        /// </summary>
        private static void InsertSignature(this WordprocessingDocument document, FieldCode fieldCode, string signatureImage, string digitalSignature, string fullName, int signatureWidth, int signatureHeight)
        {
            // The field code must sit in a Run directly inside a Paragraph; the casts throw
            // otherwise.
            var paragraph = (Paragraph) fieldCode.Parent.Parent;
            ((Run) fieldCode.Parent).RemoveAllChildren();

            //Add imageParts to FieldCode
            var newRun = paragraph.AppendChild(new Run());
            newRun.AppendChild(new RunProperties());

            MainDocumentPart mainPart = document.MainDocumentPart;

            //for digital signature
            if (!string.IsNullOrEmpty(digitalSignature))
            {
                // The digital-signature mark is one fixed embedded PNG; the text of
                // digitalSignature only matters in being non-empty.
                ImagePart digitalSignatureImagePart = mainPart.AddImagePart(ImagePartType.Png);
                byte[] digitalSignatureImageBytes = Convert.FromBase64String(
                    "iVBORw0KGgoAAAANSUhEUgAAACAAAAAwCAYAAABwrHhvAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAAZdEVYdFNvZnR3YXJlAHBhaW50Lm5ldCA0LjAuMjHxIGmVAAAGTElEQVRYR92YfUhWVxzHn0m+5wsRsowSi7LszdTMatZ6o9Fa1IpcRZCmYW2WEzKXmtjQrOVoqOlWxrTZ2tqaQTiJNDeHY9JehAgDYzmntCaYMCbsn9++33Nfeh69j9cHFhv7woff75x77u9+vffcc66P49+UiOjZv6T/j4GrV68O6KlH8thARkZG/+HDh/tra2v72S4sLGTsDw0NZaX+06dPq/7xyiMD06dP75k4caIEBQXJpEmTeGZPcHAwo4luZNzyyMCECRPMC+3evVva2trk/v370tzcLNevX5fY2FjjeDfuUDeircZtYOfOnfcQZOXKlXL37l0pLS2VVatWyZw5c2TmzJmSnJwst2/fltbWVmViypQpjPfKysp4nluNy8Dly5c7Q0JCZP369dLV1SULFixQF/D29lYXI4GBgTJ79mxJT0+Xzs5Os1834la2BpYtW3YnMjJS/Pz85MGDB7J48WKzuBWcEwUFBXLhwgWzD4/jDqKlxjRw9uzZdk46pHL06FE5duyYWdSKixcvysmTJ2Xy5MkyNDSkIvthIBHRUmMa2Lt3r1m8r6/PLGhFeXm5DAwMyLVr11S7qKjI2bBbjWlg69ataxDEy8tLnjx5YhRT7ZycHLNdUlIig4ODcvPmTTU/2JeUlCQNDQ3GGLeynQNLlixRRR49emQUk+zsbOnt7ZW0tDTJysqSx48fS2NjoyxatMgcEx8fL01NTSqfN29eI6KlbA3w2SPI8PCwWTwmJkZu3bol3d3d0tPTIzdu3JCFCxeax8nGjRulvr5e5Vy4EC1la2DHjh2qCBcbp4VG4uLipKOjQy1Gzn+5QXt7uzLh1GcpWwNhYWGqwNq1a81FxoDPefny5S59hEYfPnyo1ga2N2zYwGgpWwNz585VRXx8fKSmpkYqKipU2x0zZsyQlpYW2bRpk9G359ChQ3sQLWVrYPXq1an6BiNRUVFSWVkp1dXV6gK+vr7GRSQ8PFxyc3MF27KkpqYa/algTNkaoKZOnZqBkMFbThMHDhyQvLw8OXfunIL7QlVVlRw/fly9GRhrYKtxGTCEC2dyKeY6wNeMRjIzM2Xfvn2SkpIiXLIxTLF58+Z/3gCFXS8bwbwQ0SdZ9po1a2TatGlqqz516hTH2cpjA7pysUqqt4A5lt1c1QklJCTkYvdUbWrXrl0lemqpcRnYvn17EUIRNhtGpfPnzxccOXKkQG+OUnFxsTpn/vz5Y15hXAaio6M5SrZs2cKYj+/C/DNnzuSrg07CspyP7Zv9+evWrVPnEMyVUWMN2RrYv39/DoJZjCxdulStcvgA4TEl3J2cFStWCL4bXcaSxMRERkvZGtBPtgQGyhCVYKDM+QtpJPhOeBNxlMY0gC+bNxBUAW6zERERZkF/f/9RZ/IbEcFEfzsU27ZtYxylMQ3wNnNpRVp98ODBar7zyBXYI6o5xln4LmCfOo7FS65cucJ2NVZT9UnHMSNl9whqsBvW6Lnj0qVLzA0Tlpo1a5Y6zrVA63E46urqeF4NDKVoPU9lOwdGKiAgQPS3wlLYB+oQ5MSJE4wugoFRfR4b4P8F+By7ojctpb8J7uSv8xwbIw3wwItgK3hZjxvAZKCEVe9zhJdAtOp4Khbk+Ajcfo6hlgL2OZOmEwdGGYgEDaAJ1IOvwA/gLUBzhnpBsZaa8gGs5rwFfwaGAOs58xeoBKMMRIBkEKJamFMgD/wJXmCHLhoo1VJThoF01dJEA50gaASDwNKAlbwAi3ygWppo4B0tNWUY4LeDIRr4XktdxN8S3BrgY4gBsSAeJIAvwY/AEA28q6WmDAOvq5YmGujQUhf9Btwa4C3/AvBbvhl8A/rA78AQDbynpaYMA1w9DdHAt1rqItarYGJlgH91khN8K74Gzr98/ApUASe5M9CmpS76Bbg1MFKcA3wbnP8STwy0aqmLfgaWBgLB88BPtRwOX8A3YRgUskMXDVQBjjMIBqyWBWiGugpatNRF/PXE0sBaUAteBZyMrwDOBT7zcGCIbU7M7U68BljtfWD8O+7OQBewNBAKPgS8AOHPK5+CKOCs7wCfoxV/AC5iFHfDT7TURTT1NhN3cyAAhGmpx+LO95GWOrx1Rop9nFvjmoSeqhx8rKX2ehYGOFl/0lJ7PQsDHuk/YEAcfwNWEHYXN3YgNAAAAABJRU5ErkJggg==");
                using (var mStream = new MemoryStream(digitalSignatureImageBytes))
                {
                    digitalSignatureImagePart.FeedData(mStream);
                }
                // The mark is shown at a fixed 15 by 20, which GetImageElement turns into 142875
                // by 190500 EMU.
                var element =
                    GetImageElement(document.MainDocumentPart.GetIdOfPart(digitalSignatureImagePart), "Электронная подпись.png", "Электронная подпись",
                        15, 20);
                newRun.AppendChild(element);
            }

            //for scan
            if (!string.IsNullOrEmpty(signatureImage))
            {
                // The part receives the original bytes unchanged. The resized MagickImage below
                // only decides the displayed size, and it is disposed afterwards.
                ImagePart signatureImagePart = mainPart.AddImagePart(ImagePartType.Png);
                byte[] signatureImageBytes = Convert.FromBase64String(signatureImage);
                using (var mStream = new MemoryStream(signatureImageBytes))
                {
                    signatureImagePart.FeedData(mStream);
                }
                using var image = ResizeImage(new MagickImage(signatureImageBytes), signatureWidth, signatureHeight);

                const double indexPixelInCm = 3.779527559;
                // Example: a scan scaled to 15 by 5 gives 15 * 3.779527559 ≈ 56.69 and 5 *
                // 3.779527559 ≈ 18.90, which GetImageElement turns into 540000 by 180000 EMU.
                var element = GetImageElement(document.MainDocumentPart.GetIdOfPart(signatureImagePart), "Подпись.png", "Подпись",
                    (image.Width * indexPixelInCm), (image.Height * indexPixelInCm));
                newRun.AppendChild(element);
            }

            //for name string
            if (!string.IsNullOrEmpty(digitalSignature))
            {
                // FontSize is in half-points, so "9" prints at 4.5 pt. The name run is appended to
                // the paragraph after newRun, so it follows the pictures and the break.
                Run fullNameRun = new Run(
                    new RunProperties(new FontSize { Val = "9" }),
                    new Text(fullName)
                );

                newRun.Append(new Break());
                paragraph.Append(fullNameRun);
            }
        }

        /// <summary>
        /// Resize MagickImage to needed sizes
        /// </summary>
        /// <param name="image">Required image</param>
        /// <param name="maxWidth">Max width (in cantimeters)</param>
        /// <param name="maxHeight">Max height (in cantimeters)</param>
        public static MagickImage ResizeImage(MagickImage image, int maxWidth, int maxHeight)
        {
            // Fits the image into maxWidth by maxHeight while keeping its aspect ratio: the longer
            // side is set to its limit and the other side scaled to match, and both shrink again
            // if the other side still exceeds its limit. With 15 by 20, a 300 by 100 image becomes
            // 15 by 5, a 100 by 400 image becomes 5 by 20, and a square image takes the portrait
            // branch and becomes 15 by 15. The image is scaled in place, and the same instance is
            // returned.
            float newWidth = image.Width;
            float newHeight = image.Height;
            float heightKoef = newHeight / newWidth;
            float widthKoef = newWidth / newHeight;

            if (image.Width > image.Height)
            {
                newWidth = maxWidth;
                newHeight = newWidth * heightKoef;

                if (newHeight > maxHeight)
                {
                    newHeight = maxHeight;
                    newWidth = newHeight * widthKoef;
                }
            }
            else
            {
                newHeight = maxHeight;
                newWidth = newHeight * widthKoef;

                if (newWidth > maxWidth)
                {
                    newWidth = maxWidth;
                    newHeight = newWidth * heightKoef;
                }
            }

            image.Scale((uint)newWidth, (uint)newHeight);

            return image;
        }

        private static Drawing GetImageElement(string imagePartId, string fileName, string pictureName, double width, double height)
        {
            // from pixels to EMU
            double emuPerInch = 914400;
            double pixelsPerInch = 96.0;

            // width and height are treated as pixels at 96 per inch and converted to EMU at 914400
            // per inch, which means multiplying by 9525, so 15 becomes 142875. The inline Extent
            // and the shape's Extents get the same size.
            double widthInEmu = width * emuPerInch / pixelsPerInch;
            double heightInEmu = height * emuPerInch / pixelsPerInch;
            
            // Define the reference of the image.
            var element =
                 new Drawing(
                     new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
                         new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent(){Cx = (long)widthInEmu, Cy = (long)heightInEmu},
                         new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent
                         {
                             LeftEdge = 0L,
                             TopEdge = 0L,
                             RightEdge = 0L,
                             BottomEdge = 0L
                         },
                         new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties()
                         {
                             Id = (UInt32Value) 1U,
                             Name = pictureName
                         },
                         new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
                             new A.GraphicFrameLocks() { NoChangeAspect = true }),
                     new A.Graphic(
                                 new A.GraphicData(
                                     new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                                         new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                                             new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties() { Id = (UInt32Value) 0U, Name = fileName },
                                             new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
                                         new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                                             new A.Blip(
                                                 new A.BlipExtensionList(
                                                     new A.BlipExtension()
                                                     {
                                                         Uri = "{28A0092B-C50C-407E-A947-70E740481C1C}"
                                                     })
                                             )
                                             {
                                                 // Embed ties the picture to the image part through
                                                 // the relationship id from GetIdOfPart.
                                                 Embed = imagePartId,
                                                 CompressionState =
                                                     A.BlipCompressionValues.Print
                                             },
                                             new A.Stretch(
                                                 new A.FillRectangle())),
                                         new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                                             new DocumentFormat.OpenXml.Drawing.Transform2D(
                                                 new A.Offset() { X = 0L, Y = 0L },
                                                 new A.Extents() { Cx = (long)widthInEmu, Cy = (long)heightInEmu }),
                                             new A.PresetGeometry(
                                                 new A.AdjustValueList()
                                             )
                                             { Preset = A.ShapeTypeValues.Rectangle }))
                                 )
                                 { Uri = @"http://schemas.openxmlformats.org/drawingml/2006/picture" }) )
                     {
                         DistanceFromTop = (UInt32Value) 0U,
                         DistanceFromBottom = (UInt32Value) 0U,
                         DistanceFromLeft = (UInt32Value) 0U,
                         DistanceFromRight = (UInt32Value) 0U,
                         EditId = "50D07946"
                     });
            return element;
        }


        /// <summary>
        /// Updates the custom properties of a file on disk and saves the properties part
        /// explicitly; signature names get no picture handling here.
        /// </summary>
        public static void FillFields(this string filePath, IEnumerable<CustomDocumentPropertyViewModel> fields)
        {
            using (var document = WordprocessingDocument.Open(filePath, true))
            {
                foreach (var field in fields)
                {
                    field.SetCustomProperty(document);
                }

                document.CustomFilePropertiesPart.Properties.Save();
            }
        }

        /// <summary>
        /// Добавляет пользовательское поле или заменяет значение ранее добавленного поля.
        /// </summary>
        /// <param name="customDocumentPropertyViewModel">"Новые" значения пользовательского поля.</param>
        public static void SetCustomProperty(this CustomDocumentPropertyViewModel customDocumentPropertyViewModel,
            WordprocessingDocument document)
        {
            // Only a property that already exists under the same name is changed. Nothing happens
            // when there is no custom properties part, no Properties element or no matching name.
            var customFilePropertiesPart = document.CustomFilePropertiesPart;
            if (customFilePropertiesPart == null)
            {
                return;
            }

            // Если имеется CustomFilePropertiesPart,
            // проверяем есть ли пользовательское поле название как в переданном properties. Если да, заменяем его.
            var properties = customFilePropertiesPart.Properties;
            if (properties != null)
            {
                var customProp =
                    (CustomDocumentProperty)properties.FirstOrDefault(p => ((CustomDocumentProperty)p).Name
                                                                           == customDocumentPropertyViewModel.Name);
                if (customProp != null)
                {
                    string valueString = customDocumentPropertyViewModel.Value?.ToString();

                    // For non-string types, an empty or null value is stored as an empty string
                    // value rather than being left as it was.
                    if (customDocumentPropertyViewModel.Type != PropertyType.String &&
                        string.IsNullOrEmpty(valueString))
                    {
                        customProp.VTLPWSTR = new VTLPWSTR("");
                    }
                    else
                    {
                        switch (customDocumentPropertyViewModel.Type)
                        {
                            case PropertyType.DateTime:
                                bool isDateTimeCorrect = DateTime.TryParse(valueString, out var dateTimeValue);
                                if (isDateTimeCorrect)
                                {
                                    // A value that does not parse as a date leaves the property
                                    // unchanged. A parsed value is written in the sortable "s"
                                    // form with a literal Z appended, without any time zone
                                    // conversion.
                                    customProp.VTFileTime = new VTFileTime($"{dateTimeValue:s}Z");
                                }

                                break;
                            case PropertyType.Int:
                                customProp.VTInt32 = string.IsNullOrEmpty(valueString) ? customProp.VTInt32 : new VTInt32(valueString);
                                break;
                            case PropertyType.Float:
                                customProp.VTDouble = string.IsNullOrEmpty(valueString) ? customProp.VTDouble : new VTDouble(valueString);
                                break;
                            case PropertyType.Double:
                                customProp.VTFloat = string.IsNullOrEmpty(valueString) ? customProp.VTFloat : new VTFloat(valueString);
                                break;
                            case PropertyType.String:
                                // Strings pass through StringHelper.GetSpaceFilledValue with the
                                // field's Length and Type, and null becomes "".
                                customProp.VTLPWSTR =
                                    new VTLPWSTR(StringHelper.GetSpaceFilledValue(valueString ?? "",
                                        customDocumentPropertyViewModel.Length,
                                        customDocumentPropertyViewModel.Type));
                                break;
                            case PropertyType.Bool:

                                // Convert.ToBoolean accepts true or text such as "True", and
                                // ToLower turns the result into "true" or "false"; an
                                // unconvertible string throws FormatException.
                                customProp.VTBool =
                                    new VTBool(Convert.ToBoolean(customDocumentPropertyViewModel.Value).ToString()
                                        .ToLower());
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a per-row copy of the custom property that has fieldValueView's name and returns
        /// the Guid appended to the copy's name. Each call appends a property, so every filled row
        /// adds one property per matched field. Null is returned, and nothing is added, when there
        /// is no custom properties part, no Properties element or no property with that name.
        /// </summary>
        public static Guid? SetTableCustomProperty(this FieldValueViewModel fieldValueView,
            WordprocessingDocument document)
        {
            var customFilePropertiesPart = document.CustomFilePropertiesPart;
            if (customFilePropertiesPart == null)
            {
                return null;
            }

            // Если имеется CustomFilePropertiesPart,
            // проверяем есть ли пользовательское поле название как в переданном properties. Если да, заменяем его.
            var properties = customFilePropertiesPart.Properties;
            if (properties != null)
            {
                var customProp =
                    (CustomDocumentProperty)properties.FirstOrDefault(p => ((CustomDocumentProperty)p).Name
                                                                           == fieldValueView.Name);
                if (customProp != null)
                {
                    var uniqueCode = Guid.NewGuid();                    
                    // Example: a property named "Price" gets a copy named "Price" followed by the
                    // Guid text, and FillTableCell rewrites the row's field code to that name.
                    CustomDocumentProperty prop = new CustomDocumentProperty
                    {
                        FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}",
                        Name = customProp.Name + uniqueCode.ToString(),
                    };

                    // Uses the same empty-value rule as SetCustomProperty; here there is no
                    // earlier value to keep, so Int, Float and Double values go straight to the VT
                    // constructors.
                    if (fieldValueView.Type != PropertyType.String && string.IsNullOrEmpty(fieldValueView.Value))
                    {
                        prop.VTLPWSTR = new VTLPWSTR("");
                    }
                    else
                    {
                        switch (fieldValueView.Type)
                        {
                            case PropertyType.DateTime:

                                bool isDateTimeCorrect = DateTime.TryParse(fieldValueView.Value, out var dateTimeValue);
                                if (isDateTimeCorrect)
                                {
                                    prop.VTFileTime = new VTFileTime($"{dateTimeValue:s}Z");
                                }

                                break;
                            case PropertyType.Int:
                                prop.VTInt32 = new VTInt32(fieldValueView.Value);
                                break;
                            case PropertyType.Float:
                                prop.VTDouble = new VTDouble(fieldValueView.Value);
                                break;
                            case PropertyType.Double:
                                prop.VTFloat = new VTFloat(fieldValueView.Value);
                                break;
                            case PropertyType.String:
                                prop.VTLPWSTR =
                                    new VTLPWSTR(StringHelper.GetSpaceFilledValue(fieldValueView.Value ?? "",
                                        fieldValueView.Length,
                                        fieldValueView.Type));
                                break;
                            case PropertyType.Bool:

                                prop.VTBool =
                                    new VTBool(Convert.ToBoolean(fieldValueView.Value).ToString()
                                        .ToLower());
                                break;
                        }
                    }

                    properties.AppendChild(prop);


                    // Renumbering every property keeps the ids unique after the append: three
                    // existing properties plus the new one become 2, 3, 4 and 5. The loop casts
                    // every child, so the Properties element may hold only CustomDocumentProperty
                    // items.
                    int propId = 2;

                    foreach (CustomDocumentProperty newProp in properties)
                    {
                        newProp.PropertyId = propId++;
                    }

                    return uniqueCode;
                }
            }

            return null;
        }

        /// <summary>
        /// Lists the template's custom properties with their name, detected type and text value. A
        /// template without any custom property, or without the part, is rejected with a plain
        /// Exception rather than a BusinessLogicException.
        /// </summary>
        public static List<CustomDocumentPropertyViewModel> GetCustomProperties(this WordprocessingDocument document)
        {
            List<CustomDocumentProperty> customProperties =
                document.CustomFilePropertiesPart?.Properties.Elements<CustomDocumentProperty>().ToList() ?? new List<CustomDocumentProperty>();

            if (!customProperties.Any())
            {
                throw new Exception("В шаблоне отсутствуют пользовательские свойства");
            }

            return customProperties
                .Select(x => new CustomDocumentPropertyViewModel
                {
                    Name = x.Name,
                    Type = x.GetPropertyType(),
                    Value = x.GetPropertyValue()
                })
                .ToList();
        }

        /// <summary>
        /// Reads every w:pgSz under any section properties of the document. If all are landscape
        /// the result is true, if all are portrait or have no orientation it is false, and a mix
        /// throws. With no page size element at all, All over an empty list is true, so the result
        /// is true.
        /// </summary>
        public static bool IsLandscapeOrientation(this WordprocessingDocument document)
        {
            var mainPart = document.MainDocumentPart;
            var sectionProps = mainPart.Document.Descendants<SectionProperties>();
            var pageSizes = sectionProps.SelectMany(t => t.Descendants<PageSize>())
                .ToList();

            if (pageSizes.All(t => t.Orient?.Value == PageOrientationValues.Landscape))
            {
                return true;
            }

            if (pageSizes.All(t => (t.Orient?.Value ?? PageOrientationValues.Portrait) == PageOrientationValues.Portrait))
            {
                return false;
            }

            throw new BusinessLogicException("В документе присутствуют страницы как 'альбомной', так и 'книжной' ориентации.");
        }

        /// <summary>
        /// Only integer and string values are read back as text; any other value type gives null.
        /// </summary>
        private static string GetPropertyValue(this CustomDocumentProperty property)
        {
            if (property.VTInt32 != null)
            {
                return property.VTInt32.Text;
            }

            return property.VTLPWSTR?.Text;
        }

        /// <summary>
        /// Определяет тип значения пользовательского поля Word-документа.
        /// </summary>
        /// <param name="property">Пользовательского поле Word-документа</param>
        /// <returns>Тип значения пользовательского поля.</returns>
        public static PropertyType GetPropertyType(this CustomDocumentProperty property)
        {
            // VTFloat maps to Double and VTDouble to Float, the same pairing that
            // SetCustomProperty and SetTableCustomProperty use when writing, so a property read
            // here and written back keeps its VT element. The checks run in this order and the
            // first value present decides; a property with none of them counts as String.
            if (property.VTBool != null)
            {
                return PropertyType.Bool;
            }

            if (property.VTLPWSTR != null)
            {
                return PropertyType.String;
            }

            if (property.VTFileTime != null)
            {
                return PropertyType.DateTime;
            }

            if (property.VTInt32 != null)
            {
                return PropertyType.Int;
            }

            if (property.VTFloat != null)
            {
                return PropertyType.Double;
            }

            if (property.VTDouble != null)
            {
                return PropertyType.Float;
            }

            return PropertyType.String;
        }

        /// <summary>
        /// Checks only the first w:cols element anywhere in the body. A spread template must not
        /// use more than one column there, while a regular template passes whatever it uses.
        /// </summary>
        public static void ValidateTemplate(this WordprocessingDocument document, bool isSpread)
        {
            var columns = document.GetBody().Descendants<Columns>().FirstOrDefault();

            if (columns?.ColumnCount == null)
            {
                return;
            }

            if (isSpread && columns.ColumnCount.HasValue && columns.ColumnCount.Value > 1)
            {
                throw new BusinessLogicException(@"При установленном признаке 'в разворот' 
                                                         запрещается использование многоколоночной 
                                                         организации секции и/или ее табличной части");
            }
        }

        /// <summary>
        /// Returns true when a field with that name exists and throws otherwise, with the section
        /// and field names in the message.
        /// </summary>
        public static bool CheckSectionFieldExistence(this ICollection<Field> fields, string sectionName, string name)
        {
            if (fields.All(t => t.Name != name))
            {
                throw new Exception("В секции '" + sectionName + "' отсутствует поле '" + name + "'");
            }

            return true;
        }

        /// <summary>
        /// Puts a scanned document into the configured numbered-and-laced section of the stream
        /// document: the section's header cell is emptied and receives copies of every top-level
        /// element of the scan's body. Nothing changes when that section is absent.
        /// </summary>
        public static void ReplaceIsNumberedAndLacedWithScan(this Stream stream, string scanFilePath,  GlobalOptions globalOptions)
        {
            using var document = WordprocessingDocument.Open(stream, true);
            using var scanDocument = WordprocessingDocument.Open(scanFilePath, false);
            Table section = document.GetSectionTables()
                .FirstOrDefault(t => t.GetTableCaption() == globalOptions.IsNumberedAndLaced.SectionName);

            if (section != null)
            {
                var headerCell = section.GetHeaderCell(globalOptions.IsNumberedAndLaced.SectionName);
                // The header cell is cleared completely, including its own paragraphs, before the
                // scan content goes in.
                headerCell.RemoveAllChildren();

                foreach (var element in scanDocument.GetBody().ChildElements)
                {
                    OpenXmlElement newElement = element.CloneNode(true);

                    // Relationship ids are local to each package, so every picture reference in
                    // the copied markup, DrawingML blips and VML image data alike, is pointed at
                    // an image part newly copied into this document.
                    newElement.Descendants<A.Blip>().ToList().ForEach(blip =>
                    {
                        blip.Embed = document.CopyImage(blip.Embed, scanDocument);
                    });

                    newElement.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().ToList().ForEach(imageData =>
                    {
                        imageData.RelationshipId = document.CopyImage(imageData.RelationshipId, scanDocument);
                    });

                    headerCell.AppendChild(newElement);
                }
            }
        }

        /// <summary>
        /// Copies the image part behind relId from sourceDoc into newDoc's main part, feeds it the
        /// source bytes and returns the relationship id under which newDoc knows the part.
        /// </summary>
        public static string CopyImage(this WordprocessingDocument newDoc, string relId, WordprocessingDocument sourceDoc)
        {
            // Fetch the original part
            ImagePart sourceImagePart = sourceDoc.MainDocumentPart.GetPartById(relId) as ImagePart;

            // Add a new part and copy the data
            ImagePart newImagePart = newDoc.MainDocumentPart.AddPart(sourceImagePart) as ImagePart;
            newImagePart.FeedData(sourceImagePart.GetStream());

            return newDoc.MainDocumentPart.GetIdOfPart(newImagePart);
        }

        /// <summary>
        /// Lowercases the name with the current culture's rules and tests for SIGNATURE_NAME as a
        /// substring, so any name that merely contains the word counts as a signature.
        /// </summary>
        public static bool IsFieldNameSignature(this string fieldName)
        {
            return fieldName.ToLower().Contains(SIGNATURE_NAME);
        }

        /// <summary>
        /// Runs the Open XML SDK validator over the file and writes each error's description, type,
        /// node, XPath and part URI to the console, followed by the total count. Exceptions raised
        /// during validation are printed rather than thrown, and the file is opened for editing and
        /// closed at the end.
        /// </summary>
        public static void ValidateWordDocument(this string filePath) 
        {
            using (var wordDoc = WordprocessingDocument.Open(filePath, true))
            {
                try
                {
                    var validator = new OpenXmlValidator();
                    int count = 0;
                    foreach (var error in validator.Validate(wordDoc))
                    {
                        count++;
                        Console.WriteLine("Error " + count.ToString());
                        Console.WriteLine("Description: " + error.Description);
                        Console.WriteLine("ErrorType: " + error.ErrorType.ToString());
                        Console.WriteLine("Node: " + error.Node?.ToString());
                        Console.WriteLine("Path: " + error.Path.XPath);
                        Console.WriteLine("Part: " + error.Part.Uri?.ToString());
                        Console.WriteLine("-------------------------------------------");
                    }

                    Console.WriteLine("count={0}", count);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

                wordDoc.Close();
            }
        }
    }
}
