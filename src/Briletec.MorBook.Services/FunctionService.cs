using System;
using System.Linq;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;

namespace Briletec.MorBook.Services
{
    /// <summary>
    /// Сервис функций ролей
    /// </summary>
    public class FunctionService : BaseService<Function>, IFunctionService
    {
        /// <summary>
        /// Группа функций управления ролями
        /// </summary>
        private const string RolesGroup = "ROLES";

        /// <summary>
        /// Конструктор
        /// </summary>
        public FunctionService(IUnitOfWork unitOfWork) : base(unitOfWork) { }

        /// <summary>
        /// Id функций управления ролями
        /// </summary>
        public IQueryable<Guid> GetAllRolesFunctionsIds() =>
            BaseRepository.All().Where(f => f.Group == RolesGroup).Select(f => f.Id);
    }
}
