using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MorBook.Tests
{
    [Collection("api")]
    public class RolesLicensesReferencesTests
    {
        private readonly ApiFixture _api;

        public RolesLicensesReferencesTests(ApiFixture api) => _api = api;

        private static async Task<string> RefusedAsync(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task Roles_AddUpdateDelete_FunctionRulesRefused_LastAdminRoleKept()
        {
            var client = await _api.CentralAsync();
            var admin = (await ApiFixture.ReadAsync(await client.GetAsync("api/Roles/All"))).Single(r => (string)r["id"] == "7f259e1e-15c2-4f3d-a848-c6f6ff89f738");
            Assert.True((bool)admin["isAdmin"]);
            JToken F(string code) => admin["functions"].Single(f => (string)f["code"] == code);
            Assert.True((bool)(await ApiFixture.ReadAsync(await client.GetAsync("api/Roles")))["isNew"]);
            Assert.False((bool)await ApiFixture.ReadAsync(await client.GetAsync("api/Roles/IsNameUnique?name=АДМИНИСТРАТОР")));
            Assert.True((bool)await ApiFixture.ReadAsync(await client.GetAsync($"api/Roles/IsNameUnique?name=АДМИНИСТРАТОР&id={admin["id"]}")));

            var name = "Роль " + Guid.NewGuid();
            Task<HttpResponseMessage> Post(object id, params string[] codes) =>
                client.PostAsync("api/Roles", ApiFixture.Json(new { id, name, functions = codes.Select(F) }));
            Assert.Contains("без добавления '<b>Просмотр списка журналов</b>'", await RefusedAsync(await Post(null, "PRINT_JOURNAL")));
            var printJournal = (JObject)F("PRINT_JOURNAL").DeepClone();
            printJournal.Remove("rootFunction");
            Assert.Equal("Нельзя добавить функцию печати журнала без возможности просмотра списка журналов!",
                await RefusedAsync(await client.PostAsync("api/Roles", ApiFixture.Json(new { name, functions = new[] { printJournal } }))));
            printJournal["code"] = "PRINT_ARCHIVE";
            Assert.Equal("Нельзя добавить функцию печати архива без возможности просмотра списка архива!",
                await RefusedAsync(await client.PostAsync("api/Roles", ApiFixture.Json(new { name, functions = new[] { printJournal } }))));

            var id = (string)(await ApiFixture.ReadAsync(await Post(null, "JOURNALS", "PRINT_JOURNAL")))["id"];
            name += " б";
            await ApiFixture.ReadAsync(await Post(id, "ARCHIVE", "PRINT_ARCHIVE"));
            var role = await ApiFixture.ReadAsync(await client.GetAsync($"api/Roles/{id}"));
            Assert.Equal(name, (string)role["name"]);
            Assert.Equal(new[] { "ARCHIVE", "PRINT_ARCHIVE" }, role["functions"].Select(f => (string)f["code"]).OrderBy(c => c));
            Assert.False((bool)(await ApiFixture.ReadAsync(await client.GetAsync("api/Roles/All"))).Single(r => (string)r["id"] == id)["isAdmin"]);

            await ApiFixture.ReadAsync(await client.DeleteAsync($"api/Roles/{id}"));
            var refused = await client.DeleteAsync($"api/Roles/{admin["id"]}");
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            Assert.Equal("В системе должна быть хотя бы одна роль с функциями управления ролями.", await refused.Content.ReadAsStringAsync());
            var ids = (await ApiFixture.ReadAsync(await client.GetAsync("api/Roles/All"))).Select(r => (string)r["id"]).ToList();
            Assert.Contains((string)admin["id"], ids);
            Assert.DoesNotContain(id, ids);
        }

        private static ByteArrayContent LicenseFile(DateTime expiration, string contentType = "application/octet-stream")
        {
            var xml = $"<License><Id>{Guid.NewGuid()}</Id><Expiration>{expiration.ToUniversalTime():r}</Expiration><ProductFeatures>" +
                      $"<Feature name=\"Created date\">{DateTime.UtcNow.AddDays(-1):r}</Feature><Feature name=\"Template_1_Id\">{Guid.NewGuid()}</Feature>" +
                      "</ProductFeatures><Signature>MEUCIQDu</Signature></License>";
            var content = new ByteArrayContent(Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(xml))));
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            return content;
        }

        [Fact]
        public async Task Licenses_LoadLeavesTrialOut_UploadRefusals()
        {
            var client = await _api.CentralAsync();
            var templateId = await _api.ImportTemplateAsync(client);
            Assert.DoesNotContain(await ApiFixture.ReadAsync(await client.GetAsync("api/Licenses/load")), l => l["templateIds"].Any(t => (Guid)t == templateId));

            async Task<string> Upload(HttpContent file, string publicKey)
            {
                using var form = new MultipartFormDataContent();
                if (file != null) form.Add(file, "file", "licence.lic");
                if (publicKey != null) form.Add(new StringContent(publicKey), "publicKey");
                return await RefusedAsync(await client.PostAsync("api/Licenses/upload", form));
            }
            const string key = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE\n-----END PUBLIC KEY-----";
            var future = DateTime.Now.AddDays(30);
            Assert.Equal("Файл не загружен", await Upload(null, key));
            Assert.Equal("Неверный формат файла! Загрузите файл в формате .lic", await Upload(LicenseFile(future, "text/plain"), key));
            Assert.Equal("Укажите публичный ключ!", await Upload(LicenseFile(future), null));
            Assert.Equal("Неверный формат публичного ключа!", await Upload(LicenseFile(future), "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE"));
            Assert.Equal("Неверный ключ!", await Upload(LicenseFile(future), key));
            Assert.Contains("Срок использования лицензии истек!", await Upload(LicenseFile(DateTime.Now.AddDays(-1)), key));

            var offline = _api.Central + "-offline";
            Directory.Move(_api.Central, offline);
            try
            {
                Assert.Equal("Нельзя загружать лицензию в режиме оффлайн.", await Upload(LicenseFile(future), key));
            }
            finally
            {
                Directory.Move(offline, _api.Central);
            }
        }

        [Fact]
        public async Task References_JournalReference_SaveColumnsCheckDelete()
        {
            var client = await _api.CentralAsync();
            var sourceTemplateId = await _api.ImportTemplateAsync(client);
            var templateId = await _api.ImportTemplateAsync(client);
            var journalId = (string)(await ApiFixture.ReadAsync(await client.GetAsync("api/Journals/All"))).First(j => (Guid)j["template"]["id"] == sourceTemplateId)["id"];
            var sectionId = (string)(await ApiFixture.ReadAsync(await client.GetAsync($"api/Templates/GetSections/{sourceTemplateId}"))).Single()["id"];

            var model = new JObject { ["name"] = "Справочник", ["templateId"] = templateId, ["sourceId"] = journalId, ["tableName"] = sectionId, ["type"] = 3, ["expression"] = "Содержание + Количество" };
            await ApiFixture.ReadAsync(await client.PostAsync("api/References", ApiFixture.Json(model)));
            var id = (string)(await ApiFixture.ReadAsync(await client.GetAsync($"api/References/All/{templateId}"))).Single()["id"];
            model["id"] = id;
            model["name"] = "Справочник 2";
            await ApiFixture.ReadAsync(await client.PostAsync("api/References", ApiFixture.Json(model)));
            Assert.Equal("Справочник 2", (string)(await ApiFixture.ReadAsync(await client.GetAsync($"api/References/{id}")))["name"]);

            var columns = await ApiFixture.ReadAsync(await client.GetAsync($"api/References/Columns/{id}"));
            Assert.Equal(new[] { TemplateDocument.Content, TemplateDocument.Quantity, TemplateDocument.Signature }.OrderBy(n => n), columns.Select(c => (string)c["name"]).OrderBy(n => n));
            Assert.True((bool)await ApiFixture.ReadAsync(await client.PostAsync("api/References/Check", ApiFixture.Json(new { id }))));
            Assert.True((bool)await ApiFixture.ReadAsync(await client.PostAsync("api/References/Check", ApiFixture.Json(model))));
            model["expression"] = "Нет_такого_поля";
            Assert.False((bool)await ApiFixture.ReadAsync(await client.PostAsync("api/References/Check", ApiFixture.Json(model))));

            await ApiFixture.ReadAsync(await client.DeleteAsync($"api/References/{id}"));
            Assert.Empty(await ApiFixture.ReadAsync(await client.GetAsync($"api/References/All/{templateId}")));
        }
    }
}
