/*
 * Adds a per-template listing and connection string building to the generic reference contract.
 */
using System.Collections.Generic;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Services.Contracts
{
    public interface IReferenceService : IBaseService<Reference>
    {
        IEnumerable<Reference> All(System.Guid templateId);

        string GetConnectionString(Reference reference);
    }
}
