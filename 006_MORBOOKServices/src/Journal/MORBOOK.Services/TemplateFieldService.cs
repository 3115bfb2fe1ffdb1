using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;
using Briletec.MorBook.Services.Validators;

namespace Briletec.MorBook.Services
{
    public class TemplateFieldService : BaseService<TemplateField>, ITemplateFieldService
    {
        public TemplateFieldService(IUnitOfWork unitOfWork) : base(unitOfWork)
        {

        }
    }
}
