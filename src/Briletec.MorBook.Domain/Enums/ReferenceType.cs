namespace Briletec.MorBook.Domain.Enums
{
    public enum ReferenceType
    {
        Excel = 1,

        Odbc = 2,

        Journal = 3,

        ODBC = Odbc,
        Dsn = Odbc,
        ExternalSource = Odbc,
        Registry = Journal,
        CDToFM = 4,
    }
}
