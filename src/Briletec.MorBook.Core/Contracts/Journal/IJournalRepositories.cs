namespace Briletec.MorBook.Core.Contracts.Journal
{
    /// <summary>
    /// Репозиторий полей журнала
    /// </summary>
    public interface IFieldRepository
    {
        /// <summary>
        /// Синхронизировать поля между локальной и центральной БД журнала
        /// </summary>
        void Synchronization();
    }

    /// <summary>
    /// Репозиторий секций журнала
    /// </summary>
    public interface ISectionRepository
    {
        /// <summary>
        /// Синхронизировать секции между локальной и центральной БД журнала
        /// </summary>
        void Synchronization();
    }
}
