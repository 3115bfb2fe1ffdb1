/*
 * Describes a database file and whether it is the central one; its last write time is read from
 * disk.
 */
using System;
using System.IO;

namespace Briletec.MorBook.Services.Contracts.DTO
{
    public class DbInformationDto
    {
        public bool IsCentralDb { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Checked on every read: null when no file exists at FilePath, otherwise the local-time
        /// last write time.
        /// </summary>
        public DateTime? LastModifyDateTime =>
            File.Exists(FilePath) ?(DateTime?) File.GetLastWriteTime(FilePath)
                : null;
    }
}
