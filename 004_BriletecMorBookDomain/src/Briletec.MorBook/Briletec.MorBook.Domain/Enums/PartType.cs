namespace Briletec.MorBook.Domain.Enums
{
    public enum PartType
    {
        Header,
        Table,
    }
}
