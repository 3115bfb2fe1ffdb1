/*
 * Repository for License entities; it adds no members and passes the CommonContext to
 * BaseRepository.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Core.Repositories
{
    public class LicenseRepository : BaseRepository<License>, ILicenseRepository
    {
        public LicenseRepository(CommonContext context) : base(context)
        {
        }
    }
}
