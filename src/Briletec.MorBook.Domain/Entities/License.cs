using System;
using System.Collections.Generic;

namespace Briletec.MorBook.Domain.Entities
{
    public class License
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public DateTime UploadDate { get; set; }

        public DateTime Expiration { get; set; }

        public bool IsDateInfinite => Expiration > DateTime.Now.AddYears(150);
        
        public string PublicKey { get; set; }

        public virtual ICollection<LicenseTemplate> LicenseTemplates { get; set; } = new List<LicenseTemplate>();
    }
}
