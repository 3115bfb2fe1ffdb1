/*
 * Manages license records. It imports signed license files, checks them before import and sorts
 * stored licenses into valid and expired by their date range. An uploaded file is decoded by
 * GetLicense, checked by Validate, and then stored by AddLicense together with the template ids
 * the license grants. Add, Update and Delete save through the shared unit of work right away. The
 * query methods build on AllValidLicenses and AllExpiredLicenses, which compare UploadDate and
 * Expiration with the current local time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;
using Standard.Licensing.Validation;

namespace Briletec.MorBook.Services
{
    public class LicenseService : ILicenseService
    {
        private readonly ILicenseRepository _licenseRepository;

        private IUnitOfWork _unitOfWork;

        public LicenseService(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
            _licenseRepository = _unitOfWork.GetRepository<License>() as ILicenseRepository;
        }

        public License Add(License entity)
        {
            License license = _licenseRepository.Add(entity);
            _unitOfWork.Save();
            return license;
        }

        public License AddLicense(Stream stream, string fileName, string publicKey)
        {
            var serviceLicense = GetLicense(stream);
            // Each product feature whose key starts with "Template_" and ends with "Id" holds one
            // template Guid. Guid.Parse throws on a value that is not a Guid.
            var templateIds = serviceLicense.ProductFeatures.GetAll().Where(d => d.Key.StartsWith("Template_") && d.Key.EndsWith("Id")).Select(d => Guid.Parse(d.Value));

            // The "Created date" feature is parsed with the RFC1123 "r" pattern as UTC. It becomes
            // UploadDate, so the license counts as valid only once that moment has passed.
            var createdDate = DateTime.ParseExact(serviceLicense.ProductFeatures.Get("Created date"), "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            var newLicense = new License
            {
                PublicKey = publicKey,
                UploadDate = createdDate,
                Expiration = serviceLicense.Expiration,
                Name = Path.GetFileNameWithoutExtension(fileName),
            };

            foreach (var id in templateIds)
            {
                newLicense.LicenseTemplates.Add(new LicenseTemplate { TemplateId = id});
            }

            License license = Add(newLicense);

            return license;
        }

        public void UpdateLicensesForSecure()
        {
            // Only licenses valid right now are touched. Their UploadDate moves to the current
            // time, and the repository's Update is called without a unit-of-work Save here.
            var licenses = AllValidLicenses().ToList();

            foreach (var license in licenses)
            {
                license.UploadDate = DateTime.Now;
                _licenseRepository.Update(license);
            }
        }

        public bool IsLicenseExists(string publicKey)
        {
            // Looks for an exact, case-sensitive match on PublicKey among all stored licenses,
            // expired ones included.
            return _licenseRepository.All().Any(t => t.PublicKey == publicKey);
        }

        public IEnumerable<License> AllForTemplate(Guid templateId)
        {
            // A license matches when any of its LicenseTemplates refers to the template.
            IEnumerable<License> licenses = AllValidLicenses().Where(l => l.LicenseTemplates.Any(lt => lt.TemplateId == templateId));

            return licenses;
        }

        public IEnumerable<License> AllExpiredForTemplate(Guid templateId)
        {
            IEnumerable<License> licenses = AllExpiredLicenses().Where(l => l.LicenseTemplates.Any(lt => lt.TemplateId == templateId));

            return licenses;
        }

        public License Find(Guid? id)
        {
            // A null id returns a new, empty License without querying the repository.
            return id != null ? _licenseRepository.Find(id.Value) : new License();
        }

        public virtual License Update(License dto)
        {
            License license = _licenseRepository.Update(dto);
            _unitOfWork.Save();
            return license;
        }

        public void Delete(Guid id)
        {
            var entity = _licenseRepository.Find(id);
            // A missing id raises an exception before any delete is tried.
            if (entity == null)
            {
                throw new Exception(string.Format("Нет лицензии с идентификатором = {0}", id));
            }

            try
            {
                _licenseRepository.Delete(entity);
                _unitOfWork.Save();
            }
            catch (Exception e)
            {
                // Any failure during delete or save is wrapped, and the original error is kept as
                // the inner exception.
                throw new Exception("Невозможно удалить запись", e);
            }
        }

        /// <summary>
        /// Returns user-facing error messages and does not store anything. An empty list means the
        /// file can be imported. A "Created date" that cannot be parsed throws instead of adding an
        /// error.
        /// </summary>
        public IEnumerable<string> Validate(Stream stream, string fileName, string publicKey)
        {
            var license = GetLicense(stream);

            // Checks the signature against publicKey and checks the expiration date. Only failures
            // are collected, so an empty list means both checks passed.
            var validationResult = license.Validate().Signature(publicKey).And().ExpirationDate().AssertValidLicense().ToList();

            List<string> errors = new List<string>();

            try
            {
                var createdDate = DateTime.ParseExact(license.ProductFeatures.Get("Created date"), "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

                // A creation time in the future is reported, because that license would not yet
                // count as valid by AllValidLicenses.
                if (createdDate > DateTime.Now)
                {
                    errors.Add("Несоответствие времени создания лицензии!");
                }
            }
            catch (Exception)
            {
                throw new Exception("Невозможно преобразовать строку '" + license.ProductFeatures.Get("Created date") + "' в дату.");
            }

            // Only expiry and bad-signature failures become messages. Other failure types are left
            // out.
            foreach (var failure in validationResult)
            {
                if (failure is LicenseExpiredValidationFailure)
                    errors.Add("Срок использования лицензии истек!");
                if (failure is InvalidSignatureValidationFailure)
                    errors.Add("Неверный ключ!");
            }

            var templatesIds = license.ProductFeatures.GetAll().Where(d => d.Key.StartsWith("Template_") && d.Key.EndsWith("Id")).Select(d => Guid.Parse(d.Value));
            fileName = Path.GetFileNameWithoutExtension(fileName);
            // A possible duplicate is a currently valid license with the same Expiration and the
            // same file name, compared without regard to case.
            var lic = AllValidLicenses().FirstOrDefault(l =>  l.Expiration == license.Expiration && l.Name.Equals(fileName,StringComparison.OrdinalIgnoreCase));
            if (lic != null)
            {
                // The two Contains checks together compare the template ids as sets, ignoring
                // order and repeats. For example, a stored {A,B} and a file with {B,A} count as a
                // duplicate, while a stored {A} and a file with {A,B} do not.
                if (lic.LicenseTemplates.Select(lt => lt.TemplateId).All(lt => templatesIds.Contains(lt)) && templatesIds.All(t => lic.LicenseTemplates.Select(lt => lt.TemplateId).Contains(t)))
                {
                    errors.Add("Лицензия уже существует в системе!");
                }
            }

            return errors;
        }

        /// <summary>
        /// Reads the whole stream. Its UTF-8 text is treated as Base64, and the decoded bytes are
        /// read again as UTF-8 text, which Standard.Licensing loads as a license.
        /// </summary>
        private Standard.Licensing.License GetLicense(Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                byte[] fileBytes = ms.ToArray();
                string s = System.Text.Encoding.UTF8.GetString(fileBytes);
                var controlBytes = Convert.FromBase64String(s);
                string controlS = System.Text.Encoding.UTF8.GetString(controlBytes);
                var result = Standard.Licensing.License.Load(controlS);
                return result;
            }
        }

        public IEnumerable<License> AllNotTrialLicenses()
        {
            // Excludes the licenses whose PublicKey is the marker value "TRIAL_LICENSE".
            IEnumerable<License> licenses = AllValidLicenses().Where(l => l.PublicKey != "TRIAL_LICENSE");
            return licenses;
        }

        public IEnumerable<License> AllValidLicenses()
        {
            // A license is valid when UploadDate is strictly before now and Expiration is now or
            // later. ToList takes the result at the moment of the call.
            var all = _licenseRepository.All().Where(l => l.UploadDate < DateTime.Now && l.Expiration >= DateTime.Now).ToList();

            return all;
        }

        public IEnumerable<License> AllExpiredLicenses()
        {
            // These share the UploadDate rule with AllValidLicenses, but Expiration is already
            // past. A license with a future UploadDate therefore appears in neither list.
            var all = _licenseRepository.All().Where(l => l.UploadDate < DateTime.Now && l.Expiration < DateTime.Now).ToList();

            return all;

        }

        public bool IsCentralDatabaseAccessable()
        {
            // A unit of work that is not a CommonUnitOfWork is always reported as accessible. Only
            // a CommonUnitOfWork is asked.
            var ccc = _unitOfWork as CommonUnitOfWork;
            if (ccc == null)
            {
                return true;
            }
            else
            {   
                return _unitOfWork.IsCentralDatabaseAccessible();
            }
        }
    }
}
