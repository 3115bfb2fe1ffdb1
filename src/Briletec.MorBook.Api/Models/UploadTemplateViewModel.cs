/*
 * Upload input giving a template name and its IsSpread flag.
 */
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Api.Models
{
    public class UploadTemplateViewModel
    {
        public string Name { get; set; }
        public bool IsSpread { get; set; }
    }
}
