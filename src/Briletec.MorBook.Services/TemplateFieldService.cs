/*
 * Service for TemplateField entities with only the generic BaseService operations.
 */
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;

namespace Briletec.MorBook.Services
{
    public class TemplateFieldService : BaseService<TemplateField>, ITemplateFieldService
    {
        public TemplateFieldService(IUnitOfWork unitOfWork) : base(unitOfWork)
        {

        }
    }
}
