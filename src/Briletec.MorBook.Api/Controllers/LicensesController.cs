/*
 * Exposes an authorized HTTP API for listing uploaded non-trial licenses and for uploading a new
 * license file together with its public key. Both actions go through the injected ILicenseService.
 * Every failure reaches the caller as a BusinessLogicException with a user-facing message. An
 * upload passes a chain of checks before anything is stored: the central database must be
 * reachable, the file must be present and binary, the key must be given in exactly three lines,
 * and the key must not already be registered. The file is then validated and added only when
 * validation reports no problems.
 */
using System;
using System.Linq;
using Briletec.MorBook.Api.Models;
using Briletec.MorBook.Api.Options;
using Briletec.MorBook.Services.Contracts;
using Briletec.MorBook.Services.Exceptions;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Briletec.MorBook.Api.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class LicensesController : BaseController<LicensesController>
    {
        private readonly ILicenseService _licenseService;

        public LicensesController(ILicenseService licenseService, IMapper mapper, GlobalOptions globalOptions) : base(
            mapper, globalOptions)
        {
            _licenseService = licenseService;
        }

        /// <summary>
        /// Получение списка загруженных лицензий
        /// </summary>
        [HttpGet("load")]
        public IActionResult Get()
        {
            // Any failure while reading, mapping or updating is replaced by one generic message,
            // so the caller never sees the original exception.
            try
            {
                var result = Mapper.Map<System.Collections.Generic.IEnumerable<LicenseViewModel>>(_licenseService
                    .AllNotTrialLicenses());
                // Called after the list has been mapped, so the response is built from the
                // licenses as read before this update runs.
                _licenseService.UpdateLicensesForSecure();
                return new OkObjectResult(result);
            }
            catch (Exception)
            {
                throw new BusinessLogicException("При загрузке лицензии произошла ошибка.");
            }
        }

        /// <summary>
        /// Добавление новой лицензии
        /// </summary>
        [HttpPost("upload")]
        public IActionResult Post(IFormFile file, string publicKey)
        {
            // Upload is refused outright when the central database cannot be reached; none of the
            // file or key checks run in that case.
            if (!_licenseService.IsCentralDatabaseAccessable())
            {
                throw new BusinessLogicException("Нельзя загружать лицензию в режиме оффлайн.");
            }

            if (file == null || file.Length <= 0)
            {
                throw new BusinessLogicException("Файл не загружен");
            }

            // Only the generic binary content type passes, so the client must send the .lic file
            // as application/octet-stream.
            if (file.ContentType != "application/octet-stream")
            {
                throw new BusinessLogicException("Неверный формат файла! Загрузите файл в формате .lic");
            }

            if (string.IsNullOrEmpty(publicKey))
            {
                throw new BusinessLogicException("Укажите публичный ключ!");
            }

            // The key text must split on '\n' into exactly three parts, and only the third part is
            // kept for the duplicate check, validation and storage; for example "a\nb\nc" keeps
            // "c", while two or four lines are rejected.
            var splittedKey = publicKey.Split('\n');
            if (splittedKey.Length != 3)
            {
                throw new BusinessLogicException("Неверный формат публичного ключа!");
            }

            publicKey = splittedKey[2];

            // Duplicates are detected by the extracted key, before the file is read.
            if (_licenseService.IsLicenseExists(publicKey))
            {
                throw new BusinessLogicException("Лицензия уже существует в системе!");
            }

            if (file.FileName != null)
            {
                try
                {
                    // The form file is opened twice, once for validation and once for adding, so
                    // each service call reads from the start of the upload.
                    using (var stream = file.OpenReadStream())
                    {
                        var checkResults = _licenseService.Validate(stream, file.FileName, publicKey);
                        // Validate returns a list of problems; an empty list lets the license be
                        // added, otherwise all problems are joined, one per line, into the error.
                        if (checkResults.Any())
                        {
                            throw new BusinessLogicException(string.Join(Environment.NewLine, checkResults));
                        }
                    }

                    using (var stream = file.OpenReadStream())
                    {
                        _licenseService.AddLicense(stream, file.FileName, publicKey);
                    }

                    var result = Mapper.Map<System.Collections.Generic.IEnumerable<LicenseViewModel>>(_licenseService
                        .AllNotTrialLicenses());
                    return new OkObjectResult(result);
                }
                catch (FormatException)
                {
                    // A FormatException raised while validating or adding is reported as a
                    // malformed public key.
                    throw new BusinessLogicException("Публичный ключ имеет неверный формат.");
                }
                catch (Exception e)
                {
                    // This also catches the BusinessLogicException thrown above for failed
                    // validation and rethrows a new one carrying the same message.
                    throw new BusinessLogicException(e.Message);
                }
            }
            else
            {
                throw new BusinessLogicException("Файл не загружен");
            }
        }
    }
}
