using System;

namespace Briletec.MorBook.Domain.Entities
{
    public class LicenseTemplate
    {
        public Guid LicenseId { get; set; }

        public virtual License License { get; set; }

        public Guid TemplateId { get; set; }
    }
}
