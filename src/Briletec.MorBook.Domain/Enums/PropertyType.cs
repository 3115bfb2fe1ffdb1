namespace Briletec.MorBook.Domain.Enums
{
    public enum PropertyType
    {
        Bool,

        String,

        DateTime,

        Int,

        Double,

        Float,

        Date = DateTime,
    }
}
