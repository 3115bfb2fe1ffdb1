/*
 * Repository for ExcelSource entities; all its behaviour comes from BaseRepository, which receives
 * the injected CommonContext.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Core.Repositories
{
    public class ExcelSourceRepository : BaseRepository<ExcelSource>, IExcelSourceRepository
    {
        public ExcelSourceRepository(CommonContext context) : base(context)
        {

        }
    }
}
