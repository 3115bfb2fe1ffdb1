using System.Collections.Generic;
using System.Linq;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.Contracts.Dapper;
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.DTOS;
using Microsoft.Data.SqlClient;
using Dapper;
using Briletec.MorBook.Core.Extentions;

namespace Briletec.MorBook.Core.Repositories.Dapper
{
    /// <summary>
    /// Dapper-Репозиторий пользователей
    /// </summary>
    public class UserDapperRepository : IUserDapperRepository
    {
        /// <summary>
        /// Строка подключения
        /// </summary>
        private string ConnectionString { get; }
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="unitOfWork">UoW, из которого нужно брать строку подключения</param>
        public UserDapperRepository(IUnitOfWork unitOfWork)
        {
            ConnectionString = ((CommonUnitOfWork)unitOfWork).GetConnectionString();
        }
        
        /// <summary>
        /// Возвращает всех пользователей
        /// </summary>
        /// <returns>Коллекция пользователей</returns>
        public List<UserDto> All()
        {
            using var dbConnection = DbConfigurationManager.GetDbConnectionByConnectionString(ConnectionString);
            dbConnection.Open();
            return dbConnection.Query<UserDto>("SELECT * FROM Users").ToList();
        }
    }
}
