using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Services.Contracts
{
    /// <summary>
    /// Adds a lookup by name to the shared CRUD contract for ExcelSource entities.
    /// </summary>
    public interface IExcelSourceService : IBaseService<ExcelSource>
    {
        /// <summary>
        /// Проверяет, существует ли Excel источник с данным именем.
        /// </summary>
        /// <param name="referenceName">Имя для проверки.</param>
        bool IsExistExcel(string referenceName);
    }
}
