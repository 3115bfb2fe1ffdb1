/*
 * Uploaded file plus an optional sheet number and a column name.
 */
using Microsoft.AspNetCore.Http;

namespace Briletec.MorBook.Api.Models
{
    public class UploadViewModel
    {
        public int? SheetNumber { get; set; }
        public string ColumnName { get; set; }
        public IFormFile File { get; set; }
    }
}
