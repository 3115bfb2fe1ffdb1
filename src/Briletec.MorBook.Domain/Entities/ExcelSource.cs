namespace Briletec.MorBook.Domain.Entities
{
    public class ExcelSource : BaseEntity
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public byte[] FileContent { get; set; }
    }
}
