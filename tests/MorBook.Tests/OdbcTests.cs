using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MorBook.Tests
{
    [Collection("api")]
    public class OdbcTests
    {
        private readonly ApiFixture _api;

        public OdbcTests(ApiFixture api) => _api = api;

        /// <summary>Adds a user DSN (unixODBC SQLite3 driver) over a new SQLite file with table people(code, name); answers its name.</summary>
        private string AddDsn(bool withFile = true)
        {
            var name = "dsn" + Guid.NewGuid().ToString("N")[..16]; // a DSN name has at most 32 characters
            var database = Path.Combine(_api.Home, name + ".db");
            if (withFile)
            {
                using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
                connection.Open();
                new SqliteCommand("CREATE TABLE people (code INTEGER, name TEXT); INSERT INTO people VALUES (1, 'Иванов'), (2, 'Петров')", connection).ExecuteNonQuery();
            }
            File.AppendAllText(Path.Combine(_api.Home, ".odbc.ini"),
                $"[ODBC Data Sources]\n{name}=SQLite3\n[{name}]\nDriver=SQLite3\nDatabase={database}\nDBQ={database}\n");
            return name;
        }

        private static async Task<string> AddReferenceAsync(HttpClient client, Guid templateId, string dsn)
        {
            await ApiFixture.ReadAsync(await client.PostAsJsonAsync("api/References",
                new { name = dsn, templateId, sourceId = dsn, tableName = "people", type = 2, expression = "[code]" }));
            var all = await ApiFixture.ReadAsync(await client.GetAsync($"api/References/All/{templateId}"));
            return (string)all.Single(r => (string)r["name"] == dsn)["id"];
        }

        [Fact]
        public async Task Odbc_ListsDsnsWithFile_TablesAndColumns_UnknownDsnRefused()
        {
            var client = await _api.LoginAsync();
            string dsn = AddDsn(), noFile = AddDsn(withFile: false);

            var dsns = (await ApiFixture.ReadAsync(await client.GetAsync("api/Odbc"))).Select(d => (string)d).ToList();
            Assert.Contains(dsn, dsns);
            Assert.DoesNotContain(noFile, dsns);
            Assert.Contains("people", (await ApiFixture.ReadAsync(await client.GetAsync($"api/Odbc/tables?connectionString={dsn}"))).Select(t => (string)t));
            Assert.Equal(new[] { "code", "name" },
                (await ApiFixture.ReadAsync(await client.GetAsync($"api/Odbc/columns?connectionString={dsn}&tableName=people"))).Select(c => (string)c));

            var unknown = await client.GetAsync("api/Odbc/tables?connectionString=nosuchdsn");
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.StartsWith("Невозможно подключиться к ODBC источнику", await unknown.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task OdbcReference_Columns_CheckExpression_AndAllHidesReferenceOfGoneDsn()
        {
            var client = await _api.CentralAsync();
            var templateId = await _api.ImportTemplateAsync(client);
            var dsn = AddDsn();
            var referenceId = await AddReferenceAsync(client, templateId, dsn);

            Assert.Equal(new[] { "code", "name" }, (await ApiFixture.ReadAsync(await client.GetAsync($"api/References/Columns/{referenceId}"))).Select(c => (string)c));
            async Task<bool> Check(string expression) => (bool)await ApiFixture.ReadAsync(await client.PostAsJsonAsync("api/References/Check",
                new { templateId, sourceId = dsn, tableName = "people", type = 2, expression }));
            Assert.True(await Check("[code] + ' ' + [name]"));
            Assert.False(await Check("[nosuch]"));
            var ini = Path.Combine(_api.Home, ".odbc.ini");
            var listed = File.ReadAllText(ini);
            File.WriteAllText(ini, listed.Replace("[ODBC Data Sources]\n", "")); // DSNs with no list of user data sources
            try
            {
                Assert.True(await Check("[code] + ' ' + [name]"));
            }
            finally
            {
                File.WriteAllText(ini, listed);
            }

            File.Delete(Path.Combine(_api.Home, dsn + ".db"));
            Assert.Empty(await ApiFixture.ReadAsync(await client.GetAsync($"api/References/All/{templateId}")));
        }

        [Fact]
        public async Task OpenJournal_FieldBoundToOdbcReference_GetsSelectList()
        {
            var client = await _api.CentralAsync();
            var templateId = await _api.ImportTemplateAsync(client);
            var dsn = AddDsn();
            var referenceId = await AddReferenceAsync(client, templateId, dsn);
            var sectionId = (string)(await ApiFixture.ReadAsync(await client.GetAsync($"api/Templates/GetSections/{templateId}")))[0]["id"];
            var fieldId = (string)(await ApiFixture.ReadAsync(await client.GetAsync($"api/Templates/GetFields/{sectionId}")))
                .Single(f => (string)f["name"] == TemplateDocument.Content)["id"];
            await ApiFixture.ReadAsync(await client.PostAsJsonAsync("api/Templates",
                new { templateId, fields = new[] { new { referenceId, fieldId, sectionId, type = 2, expression = "[name]" } } }));

            var journalId = (string)(await ApiFixture.ReadAsync(await client.GetAsync("api/Journals/All?isAll=true")))
                .First(j => (Guid)j["template"]["id"] == templateId)["id"];
            var journal = await ApiFixture.ReadAsync(await client.GetAsync($"api/Journals/{journalId}"));
            var field = journal["sections"].SelectMany(s => s["fields"]).Single(f => (string)f["fieldId"] == fieldId);
            Assert.True((bool)field["isSelectable"]);
            Assert.Equal(new[] { "1:Иванов", "2:Петров" }, field["selectList"].Select(i => $"{i["key"]}:{i["value"]}"));
        }
    }
}
