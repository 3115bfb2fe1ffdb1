using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using Briletec.MorBook.Api;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MorBook.Tests
{
    /// <summary>One server through the real Startup, its HOME and central folder shared by the api tests.</summary>
    public class ApiFixture : IDisposable
    {
        public const string UncPathId = "64BFB1C7-60AE-46B2-9441-9A365345A531";
        public string Home { get; } = Directory.CreateTempSubdirectory("morbook-api-").FullName;
        public string Central => Path.Combine(Home, "central");
        public WebApplicationFactory<Startup> Factory { get; }

        public ApiFixture()
        {
            UseHome();
            Directory.CreateDirectory(Central);
            Factory = new WebApplicationFactory<Startup>();
        }

        /// <summary>Other tests move HOME; the server reads it on every request.</summary>
        public void UseHome()
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("ODBCINI", Path.Combine(Home, ".odbc.ini"));
            setenv("ODBCINI", Path.Combine(Home, ".odbc.ini"), 1); // unixODBC reads the native environment, which .NET does not change
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public async Task<HttpClient> LoginAsync()
        {
            UseHome();
            var client = Factory.CreateClient();
            var response = await client.PostAsJsonAsync("api/Account/Login", new { login = "admin", password = "admin" });
            response.EnsureSuccessStatusCode();
            return client;
        }

        public static async Task<JToken> ReadAsync(HttpResponseMessage response)
        {
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
            return response.Content.Headers.ContentType?.MediaType == "application/json" ? JToken.Parse(text) : new JValue(text);
        }

        public static async Task<JToken> GetAsync(HttpClient client, string url) => await ReadAsync(await client.GetAsync(url));

        /// <summary>Runs one statement on a SQLite file (@v bound to value); answers the first column of the first row.</summary>
        public static object Sql(string database, string sql, object value = null)
        {
            using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
            connection.Open();
            var command = new SqliteCommand(sql, connection);
            if (value != null)
                command.Parameters.AddWithValue("@v", value);
            return command.ExecuteScalar();
        }

        public static StringContent Json(object value) => new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

        /// <summary>Points UNC_PATH at the central folder (creates the central DB there) unless it already is.</summary>
        public async Task<HttpClient> CentralAsync()
        {
            var client = await LoginAsync();
            var setting = await ReadAsync(await client.GetAsync($"api/Settings/{UncPathId}"));
            if ((string)setting["value"] != Central)
            {
                setting["value"] = Central;
                await ReadAsync(await client.PostAsync("api/Settings", Json(setting)));
            }
            return client;
        }

        /// <summary>Imports and saves a new template made by TemplateDocument; answers its id.</summary>
        public async Task<Guid> ImportTemplateAsync(HttpClient client, bool spread = false, int rowsPerPage = 3, int tablePages = 1, bool serviceSection = false, bool numberQuantity = false)
        {
            var id = Guid.NewGuid();
            using var form = new MultipartFormDataContent { { new ByteArrayContent(TemplateDocument.Create(id, spread, rowsPerPage, tablePages, serviceSection, numberQuantity)), "file", "template.docm" } };
            await ReadAsync(await client.PostAsync("api/Templates/ImportTemplate", form));
            await ReadAsync(await client.PostAsJsonAsync("api/Templates/SaveTemplate", new { name = "Шаблон " + id }));
            return id;
        }

        public void Dispose() => Factory.Dispose();
    }

    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}
