/*
 * Adds entity-based deletion to the generic field reference contract, for one item or a group.
 */
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Services.Contracts
{
    public interface IFieldReferenceService : IBaseService<FieldReference>
    {
        void Delete(FieldReference fieldReference);
        void DeleteGroup(System.Collections.Generic.IEnumerable<FieldReference> fieldReferences);
    }
}
