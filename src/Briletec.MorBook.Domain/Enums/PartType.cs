namespace Briletec.MorBook.Domain.Enums
{
    public enum PartType
    {
        Header,
        Table,
        TablePart = Table,
        MainPart = Table,
        InTablePart = Header,
        PartName = Header,
    }
}
