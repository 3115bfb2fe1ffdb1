namespace Briletec.MorBook.Domain.Enums
{
    public enum SettingType
    {
        Int,
        String,
        Range,
        Bit,
        Decimal,
        Long,
        Period,
        Int32 = Int,
        Int64 = Long,
        Logic = Bit
    }
}
