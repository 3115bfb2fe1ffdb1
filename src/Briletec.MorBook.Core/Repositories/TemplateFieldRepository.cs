/*
 * Repository for TemplateField entities on the common context, relying entirely on inherited
 * BaseRepository members.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Core.Repositories
{
    public class TemplateFieldRepository : BaseRepository<TemplateField>, ITemplateFieldRepository
    {
        public TemplateFieldRepository(CommonContext context) : base(context)
        {
        }
    }
}
