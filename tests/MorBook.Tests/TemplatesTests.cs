using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MorBook.Tests
{
    [Collection("api")]
    public class TemplatesTests
    {
        private readonly ApiFixture _api;

        public TemplatesTests(ApiFixture api) => _api = api;

        private static long Count(string database, string from) => (long)ApiFixture.Sql(database, "SELECT COUNT(*) FROM " + from);

        [Fact]
        public async Task Import_StoresFileTrialLicenceAndJournalDbs_RefusesDocumentWithoutIdAndSecondImport()
        {
            var client = await _api.CentralAsync();
            var id = await _api.ImportTemplateAsync(client);

            var folder = Path.Combine(_api.Home, "MORBOOK", "Templates", id.ToString());
            Assert.Single(Directory.GetFiles(folder, "*.docm"));
            var local = Assert.Single(Directory.GetFiles(folder, "*.db"));
            foreach (var database in new[] { local, Path.Combine(_api.Central, id.ToString(), Path.GetFileName(local)) })
            {
                Assert.Equal(1, Count(database, "Sections"));
                Assert.Equal(5, Count(database, "Fields"));
            }

            var journal = (await ApiFixture.GetAsync(client, "api/Journals/All")).Single(j => (Guid)j["template"]["id"] == id);
            var licence = Assert.Single(journal["licenses"]);
            Assert.Equal("TRIAL_LICENSE", (string)licence["publicKey"]);
            Assert.InRange(((DateTime)licence["expiration"] - DateTime.Now).TotalDays, 29.9, 30);

            async Task<string> RefusedAsync(byte[] document)
            {
                using var form = new MultipartFormDataContent { { new ByteArrayContent(document), "file", "template.docm" } };
                await ApiFixture.ReadAsync(await client.PostAsync("api/Templates/ImportTemplate", form));
                var response = await client.PostAsync("api/Templates/SaveTemplate", ApiFixture.Json(new { name = "Повтор " + id }));
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                return await response.Content.ReadAsStringAsync();
            }

            Assert.Equal("Импортируемый шаблон уже существует в системе.", await RefusedAsync(TemplateDocument.Create(id)));
            using var withoutId = new MemoryStream();
            withoutId.Write(TemplateDocument.Create(Guid.NewGuid()));
            using (var document = WordprocessingDocument.Open(withoutId, true))
            {
                document.CustomFilePropertiesPart.Properties.Elements<CustomDocumentProperty>().Single(p => p.Name == "Id").Remove();
            }

            Assert.Equal("Импортируемый шаблон не из приложения 'Лицензирование'", await RefusedAsync(withoutId.ToArray()));
            Assert.Equal("Шаблон " + id, (string)(await ApiFixture.GetAsync(client, $"api/Templates/{id}"))["name"]);
        }

        [Fact]
        public async Task Browse_AllForUser_GetSynchronises_SectionsFields_NameUniqueness()
        {
            var client = await _api.CentralAsync();
            var id = await _api.ImportTemplateAsync(client);
            var userId = (string)(await ApiFixture.ReadAsync(await client.PostAsync("api/Account/Login", ApiFixture.Json(new { login = "admin", password = "admin" }))))["id"];
            Assert.Contains(await ApiFixture.GetAsync(client, "api/Templates/All"), t => (Guid)t["id"] == id);
            Assert.Contains(await ApiFixture.GetAsync(client, $"api/Templates/All/{userId}"), t => (Guid)t["id"] == id);
            Assert.Empty(await ApiFixture.GetAsync(client, $"api/Templates/All/{Guid.NewGuid()}"));

            Assert.Equal("Шаблон " + id, (string)(await ApiFixture.GetAsync(client, $"api/Templates/{id}"))["name"]);
            var localCommon = Path.Combine(_api.Home, "MORBOOK", "common.db");
            Assert.Equal(1, Count(localCommon, $"Templates WHERE Id = '{id.ToString().ToUpper()}'"));

            var section = Assert.Single(await ApiFixture.GetAsync(client, $"api/Templates/GetSections/{id}"));
            Assert.Equal(TemplateDocument.Section, (string)section["name"]);
            Assert.Equal(new[] { TemplateDocument.Organization, TemplateDocument.StartDate, TemplateDocument.Content, TemplateDocument.Quantity, TemplateDocument.Signature }.OrderBy(n => n),
                (await ApiFixture.GetAsync(client, $"api/Templates/GetFields/{section["id"]}")).Select(f => (string)f["name"]).OrderBy(n => n));

            async Task<bool> UniqueAsync(string query) => (bool)await ApiFixture.GetAsync(client, "api/Templates/IsNameUnique?" + query);
            Assert.False(await UniqueAsync("name=" + Uri.EscapeDataString($" Шаблон {id} ")));
            Assert.True(await UniqueAsync($"name={Uri.EscapeDataString("Шаблон " + id)}&id={id}"));
            Assert.True(await UniqueAsync("name=" + Guid.NewGuid()));
        }

        [Fact]
        public async Task FieldReferences_PostReplacesBindings_MissingDsnSourceIsFlagged()
        {
            var client = await _api.CentralAsync();
            var id = await _api.ImportTemplateAsync(client);
            var section = (await ApiFixture.GetAsync(client, $"api/Templates/GetSections/{id}"))[0];
            var fields = (await ApiFixture.GetAsync(client, $"api/Templates/GetFields/{section["id"]}")).ToDictionary(f => (string)f["name"], f => (string)f["id"]);

            var dsn = "dsn" + Guid.NewGuid().ToString("N")[..16];
            var database = Path.Combine(_api.Home, dsn + ".db");
            File.WriteAllBytes(database, Array.Empty<byte>());
            File.AppendAllText(Path.Combine(_api.Home, ".odbc.ini"), $"[ODBC Data Sources]\n{dsn}=SQLite3\n[{dsn}]\nDriver=SQLite3\nDatabase={database}\nDBQ={database}\n");
            await ApiFixture.ReadAsync(await client.PostAsync("api/References", ApiFixture.Json(new { name = dsn, templateId = id, sourceId = dsn, tableName = "people", type = 2, expression = "[code]" })));
            await ApiFixture.ReadAsync(await client.PostAsync("api/References", ApiFixture.Json(new { name = "Журнал", templateId = id, sourceId = Guid.NewGuid(), tableName = section["id"], type = 3, expression = "[x]" })));
            var references = (await ApiFixture.GetAsync(client, $"api/References/All/{id}")).ToDictionary(r => (string)r["name"], r => (string)r["id"]);

            async Task<JToken> BindAsync(params object[] bindings)
            {
                await ApiFixture.ReadAsync(await client.PostAsync("api/Templates", ApiFixture.Json(new { templateId = id, fields = bindings })));
                return await ApiFixture.GetAsync(client, $"api/Templates/TemplateFields/{id}");
            }

            var bound = await BindAsync(new { fieldId = fields[TemplateDocument.Content], referenceId = references[dsn], expression = "[code]" },
                new { fieldId = fields[TemplateDocument.Organization], referenceId = references["Журнал"], expression = "[x]" });
            Assert.Equal(2, bound.Count());
            Assert.All(bound, b => Assert.True((bool)b["isExistReference"]));
            Assert.Equal(dsn, (string)bound.Single(b => (string)b["fieldId"] == fields[TemplateDocument.Content])["referenceSourceId"]);

            File.Delete(database);
            bound = await ApiFixture.GetAsync(client, $"api/Templates/TemplateFields/{id}");
            Assert.False((bool)bound.Single(b => (int)b["type"] == 2)["isExistReference"]);
            Assert.True((bool)bound.Single(b => (int)b["type"] == 3)["isExistReference"]);

            var only = Assert.Single(await BindAsync(new { fieldId = fields[TemplateDocument.Quantity], referenceId = references["Журнал"], expression = "[y]" }));
            Assert.Equal((fields[TemplateDocument.Quantity], "[y]", (string)section["id"]), ((string)only["fieldId"], (string)only["expression"], (string)only["sectionId"]));
        }
    }
}
