using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json.Linq;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace MorBook.Tests
{
    /// <summary>Journal fields, close, create, synchronise and PDF over HTTP.</summary>
    [Collection("api")]
    public class JournalLifecycleTests
    {
        private readonly ApiFixture _api;

        public JournalLifecycleTests(ApiFixture api) => _api = api;

        private static Task<JToken> JournalAsync(HttpClient client, object id) => ApiFixture.GetAsync(client, $"api/Journals/{id}");

        /// <summary>The open journals of the template (part number order).</summary>
        private static async Task<JToken[]> OpenJournalsAsync(HttpClient client, Guid templateId) =>
            (await ApiFixture.ReadAsync(await client.GetAsync("api/Journals/All"))).Where(j => (Guid)j["template"]["id"] == templateId).OrderBy(j => (int)j["partNumber"]).ToArray();

        private static async Task AddRecordAsync(HttpClient client, JToken journal, string content, JToken section = null)
        {
            section ??= journal["sections"][0];
            var field = (JObject)section["fields"].First(f => (string)f["name"] == TemplateDocument.Content).DeepClone();
            field["value"] = content;
            await ApiFixture.ReadAsync(await client.PostAsync($"api/Journals/{journal["id"]}/{section["id"]}", ApiFixture.Json(new[] { field })));
        }

        [Fact]
        public async Task SaveJournalFields_ArchivedJournalIsRefused()
        {
            var client = await _api.CentralAsync();
            var templateId = await _api.ImportTemplateAsync(client);
            var journal = (JObject)await JournalAsync(client, (await OpenJournalsAsync(client, templateId))[0]["id"]);
            journal["endDate"] = new DateTime(2030, 5, 1);
            Assert.Equal("Сохранение прошло успешно", (string)await ApiFixture.ReadAsync(await client.PostAsync("api/Journals", ApiFixture.Json(journal))));
            Assert.Equal(new DateTime(2030, 5, 1), (DateTime)(await JournalAsync(client, journal["id"]))["endDate"]);

            await ApiFixture.ReadAsync(await client.GetAsync($"api/Journals/Close/{journal["id"]}/x"));
            var refused = await client.PostAsync("api/Journals", ApiFixture.Json(journal));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.StartsWith("Журнал уже закрыт другим пользователем.", await refused.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Close_ArchivesAndOpensNextPart_RefusesArchivedOfflineAndOpensNoPartWithoutLicence_LaterRecordKept()
        {
            var client = await _api.CentralAsync();
            var templateId = await _api.ImportTemplateAsync(client);
            var first = (await OpenJournalsAsync(client, templateId))[0]["id"];
            var closed = await ApiFixture.ReadAsync(await client.GetAsync($"api/Journals/Close/{first}/Готово."));
            Assert.Equal("Готово. Журнал успешно закрыт!", (string)closed["message"]);
            Assert.True((bool)(await JournalAsync(client, first))["isArchive"]);
            Assert.False(File.Exists(Path.Combine(_api.Central, "MorbookJournalCloseLock.lock")));
            var second = (await OpenJournalsAsync(client, templateId)).Single();
            Assert.Equal(2, (int)second["partNumber"]);
            Assert.Equal(TemplateDocument.Section, (string)(await JournalAsync(client, second["id"]))["sections"].Single()["name"]);

            var again = await client.GetAsync($"api/Journals/Close/{first}/x");
            Assert.Equal("Журнал уже закрыт другим пользователем.", await again.Content.ReadAsStringAsync());

            var local = Path.Combine(_api.Home, "MORBOOK", "common.db");
            ApiFixture.Sql(local, "UPDATE Settings SET Value = @v WHERE Code = 'UNC_PATH'", Path.Combine(_api.Home, "offline"));
            try
            {
                var offline = await client.GetAsync($"api/Journals/Close/{second["id"]}/x");
                Assert.Equal(HttpStatusCode.BadRequest, offline.StatusCode);
                Assert.Equal("Запрещено закрывать журнал в режиме оффлайн.", await offline.Content.ReadAsStringAsync());
            }
            finally
            {
                ApiFixture.Sql(local, "UPDATE Settings SET Value = @v WHERE Code = 'UNC_PATH'", _api.Central);
            }

            ApiFixture.Sql(Path.Combine(_api.Central, "common.db"),
                "UPDATE Licenses SET Expiration = '2000-01-01 00:00:00' WHERE Id IN (SELECT LicenseId FROM LicenseTemplate WHERE TemplateId = @v)",
                templateId.ToString().ToUpper());
            await ApiFixture.ReadAsync(await client.GetAsync($"api/Journals/Close/{second["id"]}/x"));
            var archived = await JournalAsync(client, second["id"]);
            Assert.True((bool)archived["isArchive"]);
            Assert.Empty(await OpenJournalsAsync(client, templateId));

            // a record added to it afterwards has no next part to go to: it stays in the journal
            await AddRecordAsync(client, archived, "Позже");
            Assert.Contains("Позже", (await ApiFixture.GetAsync(client,
                $"api/Journals/GetSectionTableFields?journalId={second["id"]}&sectionId={archived["sections"][0]["id"]}")).ToString());
        }

        [Fact]
        public async Task CreateJournal_SubtypeCopiesLastJournal_ExistingIsAnswered_NoLicenceIsRefused()
        {
            var client = await _api.CentralAsync();
            var templateId = await _api.ImportTemplateAsync(client);
            var first = (await OpenJournalsAsync(client, templateId))[0]["id"];
            Task<HttpResponseMessage> Create(object templateId, string subtype, bool isSubtype) =>
                client.PostAsync("api/Journals/CreateJournal", ApiFixture.Json(new { templateId, subtype, isSubtype }));

            var existing = await ApiFixture.ReadAsync(await Create(templateId, "", false));
            Assert.True((bool)existing["existingJournal"]);
            Assert.Equal((Guid)first, (Guid)existing["journalId"]);

            Assert.Equal("Журнал создан", (string)(await ApiFixture.ReadAsync(await Create(templateId, " Цех 1 ", true)))["message"]);
            var subtype = (await OpenJournalsAsync(client, templateId)).Single(j => (string)j["subtype"] == "Цех 1");
            Assert.Equal(1, (int)subtype["partNumber"]);
            Assert.Equal(TemplateDocument.Section, (string)(await JournalAsync(client, subtype["id"]))["sections"].Single()["name"]);
            Assert.Equal((Guid)subtype["id"], (Guid)(await ApiFixture.ReadAsync(await Create(templateId, "Цех 1", true)))["journalId"]);

            var refused = await Create(Guid.NewGuid(), "", false);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("У шаблона отсутствуют лицензии. Создания журнала невозможно.", await refused.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Synchronize_SendsRowsToCentral_OverflowClosesJournalAndOpensNextPart()
        {
            var client = await _api.CentralAsync();
            var templateId = await _api.ImportTemplateAsync(client, rowsPerPage: 3);
            var journal = await JournalAsync(client, (await OpenJournalsAsync(client, templateId))[0]["id"]);
            await AddRecordAsync(client, journal, "Запись 1");
            var synced = await ApiFixture.ReadAsync(await client.GetAsync($"api/Journals/Synchronize/{journal["id"]}"));
            Assert.Equal(1, (int)synced["synchronizationStatus"]);
            Assert.InRange((DateTime)synced["lastSyncedDateTime"], DateTime.Now.AddMinutes(-1), DateTime.Now);
            var centralDb = Path.Combine(_api.Central, templateId.ToString(), (string)journal["dbFileNameHash"]);
            Assert.Equal(1L, ApiFixture.Sql(centralDb, "SELECT COUNT(*) FROM FieldValues WHERE Value = @v AND IsSynced = 1", "Запись 1"));

            foreach (var content in new[] { "Запись 2", "Запись 3", "Запись 4" })
            {
                await AddRecordAsync(client, journal, content);
            }

            var overflow = await ApiFixture.ReadAsync(await client.GetAsync($"api/Journals/Synchronize/{journal["id"]}"));
            Assert.Equal(3, (int)overflow["synchronizationStatus"]);
            Assert.Equal((Guid)journal["id"], (Guid)overflow["closedJournalGuid"]);
            Assert.True((bool)(await JournalAsync(client, journal["id"]))["isArchive"]);
            var next = (await OpenJournalsAsync(client, templateId)).Single();
            Assert.Equal(2, (int)next["partNumber"]);
            var rows = await ApiFixture.ReadAsync(await client.GetAsync(
                $"api/Journals/GetSectionTableFields?journalId={next["id"]}&sectionId={journal["sections"][0]["id"]}"));
            Assert.Contains("Запись 4", rows.ToString());
        }

        /// <summary>A .docx scan whose pages are split by explicit page breaks.</summary>
        private static ByteArrayContent Scan(int pages)
        {
            using var stream = new MemoryStream();
            using (var document = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                var body = new Body(new Paragraph(new Run(new Text("Страница 1"))));
                for (int page = 2; page <= pages; page++)
                    body.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page }, new Text($"Страница {page}"))));
                document.AddMainDocumentPart().Document = new Document(body);
            }
            return new ByteArrayContent(stream.ToArray());
        }

        private static Task<HttpResponseMessage> ImportScanAsync(HttpClient client, object journalId, int pages) =>
            client.PostAsync($"api/Journals/ImportScan/{journalId}", new MultipartFormDataContent { { Scan(pages), "file", "scan.docx" } });

        [Fact]
        public async Task ImportScan_OnePageIsAttachedAndSynced_TwoPagesAndUnconvertedRefused_NextPartHasNoScan()
        {
            var client = await _api.CentralAsync();
            var templateId = await _api.ImportTemplateAsync(client);
            var journal = (await OpenJournalsAsync(client, templateId))[0]["id"];
            var tempFiles = Directory.GetFiles(Path.GetTempPath(), "tmp*");
            Assert.Equal("Скан журнала служебной страницы прикреплен!", (string)(await ApiFixture.ReadAsync(await ImportScanAsync(client, journal, 1)))["message"]);
            Assert.Equal("scan.docx", (string)(await JournalAsync(client, journal))["scanFileName"]);
            Assert.True(File.Exists(Path.Combine(_api.Home, "MORBOOK", "Templates", templateId.ToString(), journal.ToString(), "scan.docx")));
            Assert.True(File.Exists(Path.Combine(_api.Central, templateId.ToString(), journal.ToString(), "scan.docx")));

            var refused = await ImportScanAsync(client, journal, 2);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("Скан журнала служебной страницы должен состоять из одной страницы! Количество страниц в скане: 2.", await refused.Content.ReadAsStringAsync());
            var unconverted = await client.PostAsync($"api/Journals/ImportScan/{journal}",
                new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1 }), "file", "scan.docx" } }); // no PDF comes of it
            Assert.Equal(HttpStatusCode.BadRequest, unconverted.StatusCode);
            Assert.Equal("Ошибка при конвертации из Docx в PDF.", await unconverted.Content.ReadAsStringAsync());
            Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath(), "tmp*").Except(tempFiles), file => File.ReadAllBytes(file).Take(2).SequenceEqual("PK"u8.ToArray())); // no copy of a scan is left

            await ApiFixture.ReadAsync(await client.GetAsync($"api/Journals/Close/{journal}/x"));
            var next = await JournalAsync(client, (await OpenJournalsAsync(client, templateId)).Single()["id"]);
            Assert.Equal(2, (int)next["partNumber"]);
            Assert.Null((string)next["scanFileName"]);
        }

        [Fact]
        public async Task SpreadJournal_ServiceSectionScanFirst_ExportsJoinedPdf()
        {
            var client = await _api.CentralAsync();
            var templateId = await _api.ImportTemplateAsync(client, spread: true, tablePages: 2, serviceSection: true);
            var id = (await OpenJournalsAsync(client, templateId))[0]["id"];
            await ApiFixture.ReadAsync(await ImportScanAsync(client, id, 1));
            var journal = await JournalAsync(client, id);
            var section = journal["sections"].Single(s => (string)s["name"] == TemplateDocument.Section);
            foreach (var content in new[] { "Запись 1", "Запись 2", "Запись 3", "Запись 4" })
            {
                await AddRecordAsync(client, journal, content, section);
            }

            async Task<int> PagesAsync(string url)
            {
                var response = await client.GetAsync(url);
                await ApiFixture.ReadAsync(response);
                Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
                return PdfReader.Open(await response.Content.ReadAsStreamAsync(), PdfDocumentOpenMode.Import).PageCount;
            }

            // service section (scan), header part, blank page before the spread, then L1 R1 L2 R2
            Assert.Equal(7, await PagesAsync($"api/Journals/GetDocxFile?journalId={id}"));
            Assert.Equal(4, await PagesAsync($"api/Journals/GetSectionPartDocxFile?journalId={id}&sectionId={section["id"]}&isTablePart=true"));
        }

        [Fact]
        public async Task Pdf_AnswersWordIsNotInstalled()
        {
            var client = await _api.CentralAsync();
            var templateId = await _api.ImportTemplateAsync(client);
            var listed = (await OpenJournalsAsync(client, templateId))[0];
            Assert.False((bool)listed["canPrintPdf"]);
            var journal = await JournalAsync(client, listed["id"]);
            foreach (var url in new[] { $"api/Journals/GetPdfFile?journalId={journal["id"]}",
                         $"api/Journals/GetSectionPartPdfFile?journalId={journal["id"]}&sectionId={journal["sections"][0]["id"]}&isTablePart=true" })
            {
                var answer = await client.GetAsync(url);
                Assert.Equal(HttpStatusCode.InternalServerError, answer.StatusCode);
                Assert.Equal("Не установлен Word!", await answer.Content.ReadAsStringAsync());
            }
        }
    }
}
