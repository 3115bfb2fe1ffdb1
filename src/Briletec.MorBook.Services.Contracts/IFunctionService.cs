/*
 * Adds a query of Guid ids to the generic function service contract.
 */
using System;
using System.Linq;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Services.Contracts
{
    public interface IFunctionService : IBaseService<Function>
    {
        IQueryable<Guid> GetAllRolesFunctionsIds();
    }
}
