using System.Collections.Generic;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;

namespace Briletec.MorBook.Services
{
    /// <summary>
    /// Сервис связей полей шаблона со справочниками
    /// </summary>
    public class FieldReferenceService : BaseService<FieldReference>, IFieldReferenceService
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public FieldReferenceService(IUnitOfWork unitOfWork) : base(unitOfWork) { }

        /// <summary>
        /// Удаляет связь
        /// </summary>
        public void Delete(FieldReference fieldReference)
        {
            BaseRepository.Delete(fieldReference);
            UnitOfWork.Save();
        }

        /// <summary>
        /// Удаляет группу связей
        /// </summary>
        public void DeleteGroup(IEnumerable<FieldReference> fieldReferences)
        {
            foreach (var item in fieldReferences)
                BaseRepository.Delete(item);
            UnitOfWork.Save();
        }
    }
}
