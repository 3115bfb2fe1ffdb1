/*
 * Service for TemplateSection entities that adds nothing to the operations inherited from
 * BaseService.
 */
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;

namespace Briletec.MorBook.Services
{
    public class TemplateSectionService : BaseService<TemplateSection>, ITemplateSectionService
    {
        public TemplateSectionService(IUnitOfWork unitOfWork) : base(unitOfWork)
        {

        }
    }
}
