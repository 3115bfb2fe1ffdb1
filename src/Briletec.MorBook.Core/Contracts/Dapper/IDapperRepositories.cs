using Briletec.MorBook.Domain.DTOS;
using Briletec.MorBook.Domain.SearchCriteria;
using System;
using System.Collections.Generic;

namespace Briletec.MorBook.Core.Contracts.Dapper
{
    /// <summary>
    /// Dapper-репозиторий журналов
    /// </summary>
    public interface IJournalDapperRepository
    {
        List<JournalDto> All(JournalSearchCriteria criteria);
        Domain.Entities.Journal Find(Guid id);
    }

    /// <summary>
    /// Dapper-репозиторий пользователей
    /// </summary>
    public interface IUserDapperRepository
    {
        List<UserDto> All();
    }

    /// <summary>
    /// Синхронизация локальной общей БД с центральной
    /// </summary>
    public interface ISynchronizationDapperRepository
    {
        void Synchronize();
    }
}
