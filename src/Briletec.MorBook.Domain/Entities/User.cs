using System.Collections.Generic;

namespace Briletec.MorBook.Domain.Entities
{
    public class User : BaseEntity
    {
        public string Login { get; set; }
        public bool IsActive { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Description { get; set; }
        public string Organization { get; set; }
        public string Position { get; set; }
        public string Signature { get; set; }
        public virtual ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();
        public virtual ICollection<UserJournal> UserJournals { get; set; } = new List<UserJournal>();
    }
}
