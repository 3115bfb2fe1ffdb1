/*
 * Applies an incoming user's data to a stored user: first role and journal links, then the scalar
 * fields, then marking the model as updated.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using System.Linq;

namespace Briletec.MorBook.Core.Repositories
{
    public class UserRepository : BaseRepository<User>, IUserRepository
    {
        public UserRepository(CommonContext context) : base(context)
        {
        }
        public User Update(User user, User model)
        {
            // Role links are rebuilt from role ids in user and matched against model's links by
            // RoleId.
            DbContext.TryUpdateManyToMany(model.UserRoles, user.UserRoles.Select(t => t.RoleId)
                .Select(x => new UserRole
                {
                    RoleId = x,
                    UserId = user.Id
                }), x => x.RoleId);

            // Journal links follow the same pattern, keyed by JournalId.
            DbContext.TryUpdateManyToMany(model.UserJournals, user.UserJournals.Select(t => t.JournalId)
               .Select(x => new UserJournal
               {
                   JournalId = x,
                   UserId = user.Id
               }), x => x.JournalId);

            model.Login = user.Login;
            // The password is copied as given, with no change made here.
            model.Password = user.Password;
            model.Name = user.Name;
            model.Email = user.Email;
            model.PhoneNumber = user.PhoneNumber;
            model.Description = user.Description;
            model.Signature = user.Signature;
            // The context is not saved here, so the caller must save changes.
            return DbSet.Update(model).Entity;
        }

    }
}
