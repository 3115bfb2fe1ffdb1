namespace Briletec.MorBook.Api.Models
{
    /// <summary>
    /// Параметры подключения к источнику справочника
    /// </summary>
    public class ConnectionViewModel
    {
        /// <summary>
        /// Имя DSN (или Id журнала)
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Таблица (или Id секции журнала)
        /// </summary>
        public string TableName { get; set; }
    }
}
