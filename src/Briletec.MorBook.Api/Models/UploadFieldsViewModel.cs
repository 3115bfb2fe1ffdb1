/*
 * Groups the reference settings of several fields under one template id in a single request.
 */
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Domain.Enums;
using System;
using System.Collections.Generic;

namespace Briletec.MorBook.Api.Models
{
    public class UploadFieldsViewModel
    {
        public Guid TemplateId { get; set; }
        public List<FieldsViewModel> Fields { get; set; }
    }
}
