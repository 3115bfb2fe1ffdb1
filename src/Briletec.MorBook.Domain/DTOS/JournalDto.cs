using System;
using System.Collections.Generic;
using System.Linq;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Domain.DTOS
{
    public class JournalDto : BaseDto
    {
        private readonly List<License> _licenses;
        private readonly List<License> _expiredLicenses;

        public int PartNumber { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public DateTime? LastModifiedDate { get; set; }

        public string Name => $"{Template?.Name} {(string.IsNullOrEmpty(Subtype) ? "" : "подтип " + Subtype)} №{PartNumber}";

        public string Subtype { get; set; }

        public Template Template { get; set; }

        public IReadOnlyCollection<License> Licenses => _licenses;

        public IReadOnlyCollection<License> ExpiredLicenses => _expiredLicenses;

        public bool CanPrintPdf { get; set; }

        public JournalDto()
        {
            _licenses = new List<License>();
            _expiredLicenses = new List<License>();
        }

        public void AddLicense(License license)
        {
            if (license.UploadDate < DateTime.Now)
                Add(license.Expiration >= DateTime.Now
                    ? _licenses
                    : _expiredLicenses,
                    license);
        }

        private static void Add(ICollection<License> licenses, License license)
        {
            if (licenses.FirstOrDefault(t => t.Id == license.Id) == null)
                licenses.Add(license);
        }
    }
}
