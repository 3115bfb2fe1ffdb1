/*
 * Adds two field-list operations to the generic field value contract: building ReferenceData from
 * key and value expressions, and checking an expression.
 */
using System.Collections.Generic;
using Briletec.MorBook.Domain.Entities.JournalEntities;

namespace Briletec.MorBook.Services.Contracts.Journal
{
    public interface IFieldValueService : IBaseService<FieldValue>
    {
        List<ReferenceData> GetData(List<Field> fields, string keyExpression, string valueExpression);
        bool CheckExpression(List<Field> fields, string expression);
    }
}
