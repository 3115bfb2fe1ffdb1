// Stand-in for the NuGet package Standard.Licensing (not served here): the validation chain that
// LicenseService uses. Signature: base64 DER ECDSA/SHA-256 signature (the Signature element) over the
// UTF-8 <License> XML without its Signature element, unformatted; public key: base64 SubjectPublicKeyInfo.
// Any parse or verification failure is an invalid signature.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Standard.Licensing.Validation
{
    /// <summary>
    /// Ошибка проверки лицензии
    /// </summary>
    public interface IValidationFailure
    {
    }

    /// <summary>
    /// Срок действия лицензии истек
    /// </summary>
    public class LicenseExpiredValidationFailure : IValidationFailure
    {
    }

    /// <summary>
    /// Подпись лицензии не соответствует ключу
    /// </summary>
    public class InvalidSignatureValidationFailure : IValidationFailure
    {
    }

    /// <summary>
    /// Цепочка проверок лицензии
    /// </summary>
    public class LicenseValidationChain
    {
        private readonly License _license;
        private readonly List<Func<IValidationFailure>> _validators = new List<Func<IValidationFailure>>();

        internal LicenseValidationChain(License license)
        {
            _license = license;
        }

        /// <summary>
        /// Проверка подписи открытым ключом
        /// </summary>
        public LicenseValidationChain Signature(string publicKey)
        {
            _validators.Add(() => VerifySignature(publicKey) ? null : new InvalidSignatureValidationFailure());
            return this;
        }

        /// <summary>
        /// Проверка срока действия
        /// </summary>
        public LicenseValidationChain ExpirationDate()
        {
            _validators.Add(() => _license.Expiration < DateTime.Now ? new LicenseExpiredValidationFailure() : null);
            return this;
        }

        /// <summary>
        /// Следующая проверка
        /// </summary>
        public LicenseValidationChain And() => this;

        /// <summary>
        /// Выполняет проверки, возвращает ошибки
        /// </summary>
        public IEnumerable<IValidationFailure> AssertValidLicense()
        {
            foreach (var validator in _validators)
            {
                var failure = validator();
                if (failure != null)
                    yield return failure;
            }
        }

        private bool VerifySignature(string publicKey)
        {
            try
            {
                var signature = _license.Xml.Element("Signature");
                if (signature == null)
                    return false;

                var unsigned = new XElement(_license.Xml);
                unsigned.Element("Signature").Remove();
                var data = Encoding.UTF8.GetBytes(unsigned.ToString(SaveOptions.DisableFormatting));

                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
                return ecdsa.VerifyData(data, Convert.FromBase64String(signature.Value), HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
