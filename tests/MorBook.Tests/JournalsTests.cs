using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Briletec.MorBook.Api.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;
using static MorBook.Tests.TemplateDocument;

namespace MorBook.Tests
{
    [Collection("api")]
    public class JournalsTests
    {
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
        private readonly ApiFixture _api;

        public JournalsTests(ApiFixture api) => _api = api;

        private static JToken Field(JToken journal, string name) => journal["sections"][0]["fields"].Single(f => (string)f["name"] == name);

        /// <summary>Imports a new template; answers a logged-in client and its first journal as Get/{id} answers it.</summary>
        private async Task<(HttpClient Client, JToken Journal)> NewJournalAsync(int rowsPerPage = 3, bool numberQuantity = false)
        {
            var client = await _api.CentralAsync();
            var templateId = await _api.ImportTemplateAsync(client, rowsPerPage: rowsPerPage, numberQuantity: numberQuantity);
            var id = (await ApiFixture.GetAsync(client, "api/Journals/All")).Single(j => (Guid)j["template"]["id"] == templateId)["id"];
            return (client, await ApiFixture.GetAsync(client, $"api/Journals/{id}"));
        }

        /// <summary>Posts a record as the client does: the section's fields with their new values.</summary>
        private static Task<HttpResponseMessage> AddAsync(HttpClient client, JToken journal, params (string Name, string Value)[] values) =>
            client.PostAsync($"api/Journals/{journal["id"]}/{journal["sections"][0]["id"]}", ApiFixture.Json(values.Select(v =>
            {
                var field = (JObject)Field(journal, v.Name).DeepClone();
                field["value"] = v.Value;
                field["fullName"] = v.Name == Signature ? "Иванов Иван Иванович" : null;
                return field;
            })));

        [Fact]
        public async Task All_ByArchiveFilter_JournalSectionsAndTableFieldsAsReferenceSource()
        {
            var (client, journal) = await NewJournalAsync();
            async Task<bool> ListedAsync(string query) => (await ApiFixture.GetAsync(client, "api/Journals/All" + query)).Any(j => (string)j["id"] == (string)journal["id"]);
            Assert.True(await ListedAsync(""));
            Assert.True(await ListedAsync("?isAll=true"));
            Assert.False(await ListedAsync("?isArchive=true"));

            var table = Assert.Single(await ApiFixture.GetAsync(client, $"api/Journals/tables?connectionString={journal["id"]}"));
            Assert.Equal((Section, (string)journal["sections"][0]["id"]), ((string)table["name"], (string)table["id"]));
            Assert.Equal(new[] { Content, Quantity, Signature }.OrderBy(n => n),
                (await ApiFixture.GetAsync(client, $"api/Journals/columns?tableName={table["id"]}")).Select(c => (string)c["name"]).OrderBy(n => n));
            var refused = await client.GetAsync("api/Journals/tables?connectionString=nojournal");
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("При получении листов документа произошла ошибка.", await refused.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Get_OrdersFields_KeepsUserPageSize_SelectListFromJournalReference_BrokenReferenceNotSelectable()
        {
            var (client, source) = await NewJournalAsync();
            await ApiFixture.ReadAsync(await AddAsync(client, source, (Content, "Бумага"), (Quantity, "5"), (Signature, Png)));
            var (_, journal) = await NewJournalAsync();
            var templateId = (string)journal["templateId"];
            foreach (var (name, sourceId) in new[] { ("Журнал", (string)source["id"]), ("Нет журнала", Guid.NewGuid().ToString()) })
            {
                await ApiFixture.ReadAsync(await client.PostAsync("api/References", ApiFixture.Json(new
                {
                    name, templateId, sourceId, tableName = source["sections"][0]["id"], type = 3, expression = "[Содержание]"
                })));
            }

            var references = (await ApiFixture.GetAsync(client, $"api/References/All/{templateId}")).ToDictionary(r => (string)r["name"], r => (string)r["id"]);
            await ApiFixture.ReadAsync(await client.PostAsync("api/Templates", ApiFixture.Json(new
            {
                templateId,
                fields = new[]
                {
                    new { fieldId = Field(journal, Organization)["fieldId"], referenceId = references["Журнал"], expression = "[Содержание] + ' ' + [Количество]" },
                    new { fieldId = Field(journal, StartDate)["fieldId"], referenceId = references["Нет журнала"], expression = "[Содержание]" }
                }
            })));

            var section = journal["sections"][0];
            Assert.Equal(3, (int)section["viewedPageSize"]);
            Assert.Equal("Кол-во строк в таблице обновлено.",
                (string)(await ApiFixture.GetAsync(client, $"api/Journals/UpdateSectionPageSize/{journal["id"]}/{section["id"]}/7"))["message"]);

            journal = await ApiFixture.GetAsync(client, $"api/Journals/{journal["id"]}");
            section = journal["sections"][0];
            Assert.Equal((3, 7), ((int)section["pageSize"], (int)section["viewedPageSize"]));
            Assert.Equal(new[] { Organization, StartDate }, section["fields"].Where(f => (int)f["partType"] == 0).Select(f => (string)f["name"]));
            Assert.Equal(new[] { Content, Quantity, Signature }, section["fields"].Where(f => (int)f["partType"] == 1).Select(f => (string)f["name"]));
            var item = Assert.Single(Field(journal, Organization)["selectList"]);
            Assert.Equal(("Бумага", "Бумага 5"), ((string)item["key"], (string)item["value"]));
            Assert.True((bool)Field(journal, Organization)["isSelectable"]);
            Assert.False((bool)Field(journal, StartDate)["isSelectable"]);
        }

        [Fact]
        public async Task Add_HeaderInPlace_LongValueSplitUnderOneRow_RowsKeptBySync_ViewsAndSignatureCheck_MarkAsErrorMarksWholeRecord()
        {
            var (client, journal) = await NewJournalAsync(rowsPerPage: 5);
            await ApiFixture.ReadAsync(await AddAsync(client, journal, (Organization, "ООО Лютик")));
            await ApiFixture.ReadAsync(await AddAsync(client, journal, (Organization, "ООО Ромашка"), (StartDate, "2024-03-05"),
                (Content, "Очень длинное содержание"), (Quantity, "42"), (Signature, Png)));
            Assert.Equal("Запись сохранена.", (string)(await ApiFixture.ReadAsync(await AddAsync(client, journal, (Content, "Второй"), (Quantity, "7"), (Signature, Png))))["message"]);
            Assert.Equal(1, (int)(await ApiFixture.GetAsync(client, $"api/Journals/Synchronize/{journal["id"]}"))["synchronizationStatus"]);

            var database = Path.Combine(_api.Home, "MORBOOK", "Templates", (string)journal["templateId"], (string)journal["dbFileNameHash"]);
            Assert.Equal(1L, ApiFixture.Sql(database, $"SELECT COUNT(*) FROM FieldValues WHERE FieldId = '{((string)Field(journal, Organization)["fieldId"]).ToUpper()}' AND Row = 0"));
            Assert.Equal("ООО Ромашка", (string)Field(await ApiFixture.GetAsync(client, $"api/Journals/{journal["id"]}"), Organization)["value"]);

            var query = $"journalId={journal["id"]}&sectionId={journal["sections"][0]["id"]}";
            var rows = await ApiFixture.GetAsync(client, "api/Journals/GetSectionTableFields?" + query);
            Assert.Equal(new[] { "Очень длин", "ное содерж", "ание", "Второй" }, rows.Select(r => (string)r[Content]));
            Assert.Equal(new[] { 0, 1, 2, 3 }, rows.Select(r => (int)r["row"]));
            var signature = JObject.Parse((string)rows[0][Signature]);
            Assert.Equal((Png, "Иванов И.И."), ((string)signature["Value"], (string)signature["fio"]));

            var row = await ApiFixture.GetAsync(client, $"api/Journals/GetTableRowFields?{query}&row=0");
            Assert.Equal(new[] { "Очень длин", "42", "" }, row.Select(f => (string)f["value"]));
            var view = await ApiFixture.GetAsync(client, $"api/Journals/GetTableRowFieldsForView?{query}&row=2");
            Assert.Equal(new[] { "Очень длинное содержание", "42", Png }, view.Select(f => (string)f["value"]));
            Assert.True((bool)view.Single(f => (string)f["name"] == Signature)["isSignAccess"]);
            ApiFixture.Sql(database, "UPDATE FieldValues SET Value = '8' WHERE Row = 3 AND Value = '7'");
            view = await ApiFixture.GetAsync(client, $"api/Journals/GetTableRowFieldsForView?{query}&row=3");
            Assert.False((bool)view.Single(f => (string)f["name"] == Signature)["isSignAccess"]);

            await ApiFixture.ReadAsync(await client.PostAsync("api/Journals/MarkAsError", ApiFixture.Json(new
            {
                journalId = journal["id"], sectionId = journal["sections"][0]["id"], row = 1, errorReasonRow = "Опечатка"
            })));
            rows = await ApiFixture.GetAsync(client, "api/Journals/GetSectionTableFields?" + query);
            Assert.Equal(new[] { true, true, true, false }, rows.Select(r => (bool)r["IsMarkAsError"]));
            Assert.Equal("Опечатка", (string)rows[2]["ErrorReasonRow"]);
            Assert.Null((string)JObject.Parse((string)rows[0][Signature])["Value"]);
        }

        [Fact]
        public async Task Add_PastTablePartMaxRows_SavedOnline_OverflowRefusedOffline()
        {
            var (client, journal) = await NewJournalAsync(rowsPerPage: 1);
            Assert.Equal(1, (int)journal["sections"][0]["tablePartMaxRows"]);
            Assert.False((bool)(await ApiFixture.ReadAsync(await AddAsync(client, journal, (Content, "Два ряда текста"), (Quantity, "1"), (Signature, Png))))["overflow"]);
            await ApiFixture.GetAsync(client, "api/Synchronization/synchronize");

            object Setting(string value) => new { id = ApiFixture.UncPathId, code = "UNC_PATH", description = "Путь", value, settingType = 1 };
            var gone = Directory.CreateDirectory(Path.Combine(_api.Home, "gone-" + Guid.NewGuid())).FullName;
            try
            {
                await ApiFixture.ReadAsync(await client.PostAsync("api/Settings", ApiFixture.Json(Setting(gone))));
                Directory.Delete(gone, true);
                var refused = await AddAsync(client, journal, (Content, "Ещё"), (Quantity, "2"), (Signature, Png));
                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                var answer = JObject.Parse(await refused.Content.ReadAsStringAsync());
                Assert.Equal(("Журнал переполнен. Данные не сохранились.", true), ((string)answer["message"], (bool)answer["overflow"]));
            }
            finally
            {
                await ApiFixture.ReadAsync(await client.PostAsync("api/Settings", ApiFixture.Json(Setting(_api.Central))));
            }

            Assert.Equal(2, (await ApiFixture.GetAsync(client, $"api/Journals/GetSectionTableFields?journalId={journal["id"]}&sectionId={journal["sections"][0]["id"]}")).Count());
        }

        [Fact]
        public async Task Docx_JournalAndSectionParts_CarryStoredHeaderTableAndSignatureValues()
        {
            var (client, journal) = await NewJournalAsync(numberQuantity: true);
            Field(journal, Signature)["digitalSignature"] = "ЭП"; // signed with a certificate too
            await ApiFixture.ReadAsync(await AddAsync(client, journal, (Organization, "ООО Ромашка"), (Content, "Очень длинное содержание"), (Quantity, "42"), (Signature, Png)));

            async Task<(string FileName, string Organization, string[] Contents)> DocxAsync(string url, string quantity = null)
            {
                var response = await client.GetAsync(url);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                using var document = WordprocessingDocument.Open(new MemoryStream(await response.Content.ReadAsByteArrayAsync()), false);
                var properties = document.CustomFilePropertiesPart.Properties.Elements<CustomDocumentProperty>().ToDictionary(p => p.Name.Value, p => p.InnerText.Trim());
                var body = document.MainDocumentPart.Document.Body;
                var contents = body.Descendants<FieldCode>().Select(c => Regex.Match(c.Text, $"DOCPROPERTY \"({Content}[^\"]*)\""))
                    .Where(m => m.Success).Select(m => properties[m.Groups[1].Value]).ToArray();
                Assert.DoesNotContain(body.Descendants(), e => e.LocalName == "r" && e.Ancestors().Any(a => a.LocalName == "r")); // no run inside a run
                if (quantity != null)
                {
                    Assert.Contains("Иванов И.И.", body.InnerText);
                    var number = document.CustomFilePropertiesPart.Properties.Elements<CustomDocumentProperty>()
                        .Single(p => p.Name.Value.StartsWith(Quantity) && p.Name.Value != Quantity && p.InnerText != "");
                    Assert.Equal(("r8", quantity), (number.FirstChild.LocalName, number.InnerText)); // a Word number stays a number
                }
                return (response.Content.Headers.ContentDisposition.FileNameStar, properties[Organization], contents);
            }

            var whole = await DocxAsync($"api/Journals/GetDocxFile?journalId={journal["id"]}", "42");
            Assert.Equal(($"Журнал шаблона Шаблон {journal["templateId"]} №1.docm", "ООО Ромашка"), (whole.FileName, whole.Organization));
            Assert.Equal(new[] { "Очень длин", "ное содерж", "ание" }, whole.Contents);

            var part = $"api/Journals/GetSectionPartDocxFile?journalId={journal["id"]}&sectionId={journal["sections"][0]["id"]}&isTablePart=";
            var table = await DocxAsync(part + "true", "42");
            Assert.Equal($"{Section} табличная часть журнала №1.docm", table.FileName);
            Assert.Equal(whole.Contents, table.Contents);
            var header = await DocxAsync(part + "false");
            Assert.Equal(("ООО Ромашка", 0), (header.Organization, header.Contents.Length));

            // the cloning helpers answer documents that are still open
            var path = Path.Combine(_api.Home, Guid.NewGuid() + ".docm");
            File.WriteAllBytes(path, Create(Guid.NewGuid()));
            using (var clone = path.CloneDocumentToStream(new MemoryStream(), true))
                Assert.IsType<SectionProperties>(clone.MainDocumentPart.Document.Body.Single());
            using (var sectionPart = path.GetSectionPart(new MemoryStream(), Section, true))
                Assert.Single(sectionPart.MainDocumentPart.Document.Body.Elements<Table>());
            using (var onPath = new MemoryStream(File.ReadAllBytes(path)).CloneDocumentWithoutBodyToPath(path + ".clone.docm"))
                Assert.IsType<SectionProperties>(onPath.MainDocumentPart.Document.Body.Single());
        }
    }
}
