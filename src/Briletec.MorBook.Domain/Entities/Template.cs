using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briletec.MorBook.Domain.Entities
{
    public class Template : BaseEntity
    {
        public string Name { get; set; }

        public bool IsSpread { get; set; }

        public bool IsNumberedAndLaced { get; set; }

        public bool IsLandscapeOrientation { get; set; }

        [NotMapped]
        public string FileNameHash => $"Шаблон_{Id}.docm";

        public byte[] FileContent { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime? LastModificationDate { get; set; }

        public virtual ICollection<TemplateSection> TemplateSections { get; set; } = new List<TemplateSection>();

        public virtual ICollection<Reference> References { get; set; } = new List<Reference>();
    }
}
