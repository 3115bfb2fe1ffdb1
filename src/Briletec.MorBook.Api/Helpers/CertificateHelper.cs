/*
 * Picks a signing certificate for the current user and reads name parts out of its subject. Choose
 * filters the CurrentUser personal store and shows the Windows selection dialog. The Get methods
 * parse Subject with GetDictionaryFromCertificateField and return single attributes from the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Briletec.MorBook.Api.Helpers
{
    public static class CertificateHelper
    {
        public static X509Certificate2 Choose()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);

            var certificates = new X509Certificate2Collection();
            // Only certificates whose subject contains "SN=" are offered; this is a plain
            // substring test on the whole subject string.
            foreach (X509Certificate2 cert in store.Certificates)
            {
                if (cert.Subject.Contains("SN="))
                {
                    certificates.Add(cert);
                }
                    
            }
            // With validOnly set to true, Find keeps only certificates that are inside their
            // validity period at the current local time and that also pass chain validation.
            var validCertificates = certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
            var selectedCertificates = X509Certificate2UI.SelectFromCollection(validCertificates, 
                "Выбор секретного ключа по сертификату", 
                "Выберите сертификат соответствующий Вашему секретному ключу.", 
                X509SelectionFlag.SingleSelection);
            // Cancelling the dialog yields an empty collection, so callers get null.
            if (selectedCertificates.Count == 0) return null;
            return selectedCertificates[0];
        }

        public static string GetOrganizationFromCertificate(X509Certificate2 certificate)
        {
            var dict = GetDictionaryFromCertificateField(certificate.Subject);
            return dict.TryGetValue("CN", out string commonName) ? commonName : string.Empty;
        }

        public static string GetFullNameFromCertificate(X509Certificate2 certificate)
        {
            var dict = GetDictionaryFromCertificateField(certificate.Subject);
            // The result is the given name, a space, the surname and three trailing spaces, e.g.
            // G=Ivan, SN=Petrov gives "Ivan Petrov   "; without a non-blank G the result is empty
            // even when SN exists.
            string surname = dict.TryGetValue("SN", out string snValue) ? " " + snValue : string.Empty;
            string name = dict.TryGetValue("G", out string gValue) ? gValue : string.Empty;
            return !string.IsNullOrWhiteSpace(name) ? name + surname + "   " : string.Empty;
        }

        public static Dictionary<string, string> GetDictionaryFromCertificateField(string field)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            var splits = Regex.Split(field, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)"); // запятые внутри значения в кавычках не делят
            foreach (var item in splits)
            {
                // Splitting at the first '=' only keeps any later '=' inside the value. An item
                // without '=' maps to an empty string, and TryAdd keeps the first value of a
                // repeated key. Quotes are not stripped, so CN="A, B" is stored with its quotes.
                string[] values = item.Split('=', 2);
                dict.TryAdd(values[0].Trim(), values.Length < 2 ? "" : values[1].Trim());
            }

            return dict;
        }
    }
}
