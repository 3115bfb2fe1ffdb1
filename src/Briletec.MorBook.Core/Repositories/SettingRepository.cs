/*
 * Looks up a setting by code, ignoring case, after loading every setting into memory.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using System;
using System.Linq;

namespace Briletec.MorBook.Core.Repositories
{
    public class SettingRepository : BaseRepository<Setting>, ISettingRepository
    {
        public SettingRepository(CommonContext context) : base(context)
        {
        }
        public Setting Find(string code)
        {
            // Returns null when no code matches; when several codes match, the first one in list
            // order wins.
            return All().ToList().FirstOrDefault(s => s.Code.ToUpper().Equals(code.ToUpper(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
