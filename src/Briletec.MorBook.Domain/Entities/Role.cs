using System.Collections.Generic;

namespace Briletec.MorBook.Domain.Entities
{
    public class Role : BaseEntity
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public virtual ICollection<RoleFunction> RoleFunctions { get; set; } = new List<RoleFunction>();

        public virtual ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();
    }
}
