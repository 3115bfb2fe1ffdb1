namespace Briletec.MorBook.Domain.Entities
{
    public class ExcelData
    {
        public int? SheetNumber { get; set; }

        public string ColumnName { get; set; }
    }
}
