using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Briletec.MorBook.Tests
{
    public class ServicesTests
    {
        private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE";

        private static string NewHome()
        {
            var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "morbook-services-" + Guid.NewGuid())).FullName;
            Environment.SetEnvironmentVariable("HOME", home);
            return home;
        }

        private static Stream LicenseFile(DateTime expiration, string signature)
        {
            var xml = $"<License><Id>{Guid.NewGuid()}</Id><Expiration>{expiration.ToUniversalTime():r}</Expiration>" +
                      $"<ProductFeatures><Feature name=\"Created date\">{DateTime.UtcNow.AddDays(-1):r}</Feature>" +
                      $"<Feature name=\"Template_1_Id\">{Guid.NewGuid()}</Feature></ProductFeatures>" +
                      $"<Signature>{signature}</Signature></License>";
            return new MemoryStream(Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(xml))));
        }

        [Fact]
        public void LicenseService_RefusesWrongSignatureAndExpiredLicense()
        {
            NewHome();
            using var uow = new LocalUnitOfWork();
            var service = new LicenseService(uow);

            var wrong = service.Validate(LicenseFile(DateTime.Now.AddDays(30), "MEUCIQDu"), "a.lic", PublicKey).ToList();
            Assert.Equal(new[] { "Неверный ключ!" }, wrong);

            var expired = service.Validate(LicenseFile(DateTime.Now.AddDays(-1), "garbage"), "b.lic", PublicKey).ToList();
            Assert.Contains("Неверный ключ!", expired);
            Assert.Contains("Срок использования лицензии истек!", expired);
        }

        [Fact]
        public void RoleService_KeepsLastRoleWithRoleManagementFunctions()
        {
            var central = Directory.CreateDirectory(Path.Combine(NewHome(), "central")).FullName;
            using (var local = new LocalUnitOfWork())
            {
                var settings = new SettingService(local);
                var uncPath = settings.All().Single(s => s.Code == "UNC_PATH");
                uncPath.Value = central;
                settings.Update(uncPath);
            }
            using var uow = new CommonUnitOfWork();
            Assert.True(uow.IsCentralDatabaseAccessible());
            var service = new RoleService(uow, new FunctionService(uow));

            var delete = Assert.Throws<Exception>(() => service.Delete(ModelBuilderExtension.AdminRoleId));
            Assert.Equal("В системе должна быть хотя бы одна роль с функциями управления ролями.", delete.Message);

            var journals = Guid.Parse("DF8C590A-F913-4476-974D-464A555BBB24");
            var stripped = new Role { Id = ModelBuilderExtension.AdminRoleId, Name = "Администратор" };
            stripped.RoleFunctions.Add(new RoleFunction { RoleId = ModelBuilderExtension.AdminRoleId, FunctionId = journals });
            var update = Assert.Throws<Exception>(() => service.Update(stripped));
            Assert.Equal("Невозможно изменить единственную роль с функциями управления ролями.", update.Message);
            Assert.NotNull(service.Find(ModelBuilderExtension.AdminRoleId));
        }
    }
}
