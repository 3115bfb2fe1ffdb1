using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.VariantTypes;
using DocumentFormat.OpenXml.Wordprocessing;

namespace MorBook.Tests
{
    // Smallest .docm template WordHelper accepts: custom properties (Id, "В разворот", one per field) and one section table
    // (header cell with DOCPROPERTY fields, a row with the inner "Табличная часть" table; two of them when spread),
    // led when asked by the service section, whose header holds the three fields that appsettings' IsNumberedAndLaced names.
    public static class TemplateDocument
    {
        public const string Section = "Раздел 1";
        public const string Organization = "Организация"; // header, String, length 20
        public const string StartDate = "Дата начала";    // header, DateTime
        public const string Content = "Содержание";       // table part, String, length 10
        public const string Quantity = "Количество";      // table part, Int, length 5 (Word's Number when asked)
        public const string Signature = "Подпись";        // table part, String, signature field, length 5
        public const int OrganizationLength = 20, ContentLength = 10, QuantityLength = 5, SignatureLength = 5;

        private const int PageHeight = 16838, PageWidth = 11906, Margin = 1134, RowHeight = 500, HeaderHeight = 1000;

        /// <summary>Section pages = 1 header page + tablePages (x2 when spread); TablePartMaxRows = rowsPerPage * tablePages.</summary>
        public static byte[] Create(Guid templateId, bool spread = false, int rowsPerPage = 3, int tablePages = 1, bool serviceSection = false, bool numberQuantity = false)
        {
            using var stream = new MemoryStream();
            using (var doc = WordprocessingDocument.Create(stream, WordprocessingDocumentType.MacroEnabledDocument))
            {
                var properties = new Properties();
                void Add(string name, OpenXmlElement value) => properties.AppendChild(new CustomDocumentProperty(value)
                {
                    FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}", PropertyId = properties.Count() + 2, Name = name
                });
                Add("Id", new VTLPWSTR(templateId.ToString()));
                Add("В разворот", new VTLPWSTR(spread ? "да" : "нет"));
                Add(Organization, new VTLPWSTR(new string('_', OrganizationLength)));
                Add(StartDate, new VTFileTime("2024-01-01T00:00:00Z"));
                Add(Content, new VTLPWSTR(new string('_', ContentLength)));
                Add(Quantity, numberQuantity ? new VTDouble(QuantityLength.ToString()) : new VTInt32(QuantityLength.ToString()));
                Add(Signature, new VTLPWSTR(new string('_', SignatureLength)));
                var serviceFields = serviceSection ? new[] { "Дата создания", "ФИО создателя", "Должность создателя" } : new string[0];
                foreach (var name in serviceFields)
                    Add(name, new VTLPWSTR("_"));
                doc.AddCustomFilePropertiesPart().Properties = properties;

                int columns = spread ? 2 : 1, columnWidth = (PageWidth - 2 * Margin) / columns;
                int pageContent = PageHeight - 2 * Margin, pages = 1 + tablePages * columns;
                var headerCell = new TableCell(new TableCellProperties(new GridSpan { Val = columns }),
                    new Paragraph(FieldRun(Organization), FieldRun(StartDate)));
                var tableRow = new TableRow(Height(pageContent - rowsPerPage * RowHeight));
                var tableFields = spread ? new[] { new[] { Content, Quantity }, new[] { Signature } } : new[] { new[] { Content, Quantity, Signature } };
                foreach (var names in tableFields)
                {
                    tableRow.AppendChild(new TableCell(NewTable("Табличная часть", null, columnWidth / names.Length, names.Length,
                        new TableRow(new[] { Height(RowHeight) }.Concat<OpenXmlElement>(names.Select(n => new TableCell(new Paragraph(FieldRun(n))))))),
                        new Paragraph()));
                }

                var body = new Body(
                    NewTable(Section, pages.ToString(), columnWidth, columns, new TableRow(Height(HeaderHeight), headerCell), tableRow),
                    new SectionProperties(
                        new PageSize { Width = (UInt32Value)(uint)PageWidth, Height = (UInt32Value)(uint)PageHeight },
                        new PageMargin { Top = Margin, Bottom = Margin, Left = (uint)Margin, Right = (uint)Margin, Header = 709U, Footer = 709U, Gutter = 0U }));
                if (serviceSection)
                    body.PrependChild(NewTable("Служебная страница", null, columnWidth * columns, 1,
                        new TableRow(Height(HeaderHeight), new TableCell(new Paragraph(serviceFields.Select(FieldRun))))));
                doc.AddMainDocumentPart().Document = new Document(body);
            }

            return stream.ToArray();
        }

        private static Table NewTable(string caption, string description, int columnWidth, int columns, params TableRow[] rows)
        {
            var properties = new TableProperties(new TableCaption { Val = caption });
            if (description != null)
            {
                properties.AppendChild(new TableDescription { Val = description });
            }

            var grid = new TableGrid(Enumerable.Range(0, columns).Select(_ => new GridColumn { Width = columnWidth.ToString() }));
            return new Table(new OpenXmlElement[] { properties, grid }.Concat(rows));
        }

        private static TableRowProperties Height(int twips) =>
            new TableRowProperties(new TableRowHeight { Val = (uint)twips, HeightType = HeightRuleValues.Exact });

        private static Run FieldRun(string name) => new Run(new RunProperties(),
            new FieldChar { FieldCharType = FieldCharValues.Begin },
            new FieldCode($" DOCPROPERTY \"{name}\" \\* MERGEFORMAT ") { Space = SpaceProcessingModeValues.Preserve },
            new FieldChar { FieldCharType = FieldCharValues.Separate },
            new Text(name),
            new FieldChar { FieldCharType = FieldCharValues.End });
    }
}
