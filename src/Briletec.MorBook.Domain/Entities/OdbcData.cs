namespace Briletec.MorBook.Domain.Entities
{
    public class OdbcData
    {
        public string ConnectionString { get; set; }

        public string TableName { get; set; }

        public string KeyExpression { get; set; }

        public string ValueExpression { get; set; }
    }
}
