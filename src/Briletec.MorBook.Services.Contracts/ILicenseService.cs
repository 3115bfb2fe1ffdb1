using System;
using System.IO;
using System.Collections.Generic;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Services.Contracts
{
    /// <summary>
    /// Works with License entities through filtered queries, Guid-based CRUD and a central database
    /// check. It can also import or validate a license from a stream using a public key.
    /// </summary>
    public interface ILicenseService
    {
        IEnumerable<License> AllValidLicenses();
        IEnumerable<License> AllNotTrialLicenses();
        IEnumerable<License> AllForTemplate(Guid templateId);
        IEnumerable<License> AllExpiredForTemplate(Guid templateId);
        License Find(Guid? id);
        License Add(License domain);
        License Update(License domain);
        void Delete(Guid id);
        License AddLicense(Stream stream, string fileName, string publicKey);
        /// <summary>
        /// Takes the same inputs as AddLicense but returns a collection of strings instead of an
        /// entity.
        /// </summary>
        IEnumerable<string> Validate(Stream stream, string fileName, string publicKey);
        void UpdateLicensesForSecure();
        bool IsLicenseExists(string publicKey);
        bool IsCentralDatabaseAccessable();
    }
}
