/*
 * Describes a data import for one field: the reference type, an uploaded file with sheet number
 * and column name, and a table name with connection string.
 */
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Domain.Enums;
using Microsoft.AspNetCore.Http;
using System;

namespace Briletec.MorBook.Api.Models
{
    public class UploadFieldViewModel
    {
        public Guid Id { get; set; }
        public ReferenceType Type { get; set; }
        public IFormFile File { get; set; }
        public int SheetNumber { get; set; }
        public string ColumnName { get; set; }
        public string TableName { get; set; }
        public string ConnectionString { get; set; }
    }
}
