using System.Linq;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;

namespace Briletec.MorBook.Services
{
    /// <summary>
    /// Сервис Excel источников
    /// </summary>
    public class ExcelSourceService : BaseService<ExcelSource>, IExcelSourceService
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public ExcelSourceService(IUnitOfWork unitOfWork) : base(unitOfWork) { }

        /// <inheritdoc/>
        public bool IsExistExcel(string referenceName) => BaseRepository.All().Any(e => e.Name == referenceName);
    }
}
