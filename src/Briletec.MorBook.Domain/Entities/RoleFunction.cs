using System;

namespace Briletec.MorBook.Domain.Entities
{
    public class RoleFunction
    {
        public Guid RoleId { get; set; }

        public Guid FunctionId { get; set; }

        public virtual Role Role { get; set; }

        public virtual Function Function { get; set; }
    }
}
