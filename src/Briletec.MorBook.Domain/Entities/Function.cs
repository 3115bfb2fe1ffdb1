using System;
using System.Collections.Generic;

namespace Briletec.MorBook.Domain.Entities
{
    public class Function : BaseEntity
    {
        public string Code { get; set; }

        public string Description { get; set; }

        public Guid? FunctionId { get; set; }

        public string Group { get; set; }

        public virtual Function RootFunction { get; set; }

        public virtual ICollection<RoleFunction> RoleFunctions { get; set; }
    }
}
