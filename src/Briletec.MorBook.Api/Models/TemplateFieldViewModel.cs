/*
 * Names a template field and links it to its section by id.
 */
using System;

namespace Briletec.MorBook.Api.Models
{
    public class TemplateFieldViewModel : BaseViewModel
    {
        public string Name { get; set; }
        public Guid TemplateSectionId { get; set; }
    }
}
