/*
 * Names a template section and links it to its template by id.
 */
using System;

namespace Briletec.MorBook.Api.Models
{
    public class TemplateSectionViewModel : BaseViewModel
    {
        public string Name { get; set; }
        public Guid TemplateId { get; set; }
    }
}
