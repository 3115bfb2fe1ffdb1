using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MorBook.Tests
{
    [Collection("api")]
    public class SettingsTests
    {
        private readonly ApiFixture _api;

        public SettingsTests(ApiFixture api) => _api = api;

        [Fact]
        public async Task Settings_AddGetUpdateDelete_LogicTravelsAsValueChecked()
        {
            var client = await _api.LoginAsync();
            Assert.Null((string)(await ApiFixture.ReadAsync(await client.GetAsync("api/Settings")))["code"]);

            var code = "TEST_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await ApiFixture.ReadAsync(await client.PostAsJsonAsync("api/Settings",
                new { code, description = "Проверка", value = "-", valueChecked = true, settingType = 3 }));
            var added = (await ApiFixture.ReadAsync(await client.GetAsync("api/Settings/All"))).Single(s => (string)s["code"] == code);
            Assert.Equal("true", (string)added["value"]);

            added["valueChecked"] = false;
            await ApiFixture.ReadAsync(await client.PostAsync("api/Settings", ApiFixture.Json(added)));
            var updated = await ApiFixture.ReadAsync(await client.GetAsync($"api/Settings/{added["id"]}"));
            Assert.Equal("false", (string)updated["value"]);
            Assert.Equal("Нет", (string)updated["showValue"]);

            await ApiFixture.ReadAsync(await client.DeleteAsync($"api/Settings/{added["id"]}"));
            Assert.DoesNotContain(await ApiFixture.ReadAsync(await client.GetAsync("api/Settings/All")), s => (string)s["code"] == code);
        }

        [Fact]
        public async Task ValidateUncPath_AnswersForNewFolderExistingDbMissingPathAndLongValue_SavingCreatesCentralDb()
        {
            var client = await _api.LoginAsync();
            var folder = Directory.CreateDirectory(Path.Combine(_api.Home, "unc-" + Guid.NewGuid())).FullName;
            object Setting(string value) => new { id = ApiFixture.UncPathId, code = "UNC_PATH", description = "Путь", value, settingType = 1 };

            var answer = await ApiFixture.ReadAsync(await client.PostAsJsonAsync("api/Settings/ValidateUncPath", Setting(folder)));
            Assert.True((bool)answer["isCreateNewCentralDb"]);

            var missing = await client.PostAsJsonAsync("api/Settings/ValidateUncPath", Setting(folder + "-missing"));
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
            Assert.Contains("не найдена", await missing.Content.ReadAsStringAsync());

            var tooLong = await client.PostAsJsonAsync("api/Settings/ValidateUncPath", Setting(new string('a', 101)));
            Assert.Contains("не более 100 символов", await tooLong.Content.ReadAsStringAsync());

            try
            {
                await ApiFixture.ReadAsync(await client.PostAsJsonAsync("api/Settings", Setting(folder)));
                Assert.True(File.Exists(Path.Combine(folder, "common.db")));
                using (var connection = new SqliteConnection($"Data Source={Path.Combine(folder, "common.db")}"))
                {
                    connection.Open();
                    Assert.Equal(1L, new SqliteCommand("SELECT COUNT(*) FROM Users WHERE Login = 'admin'", connection).ExecuteScalar());
                }

                var other = Directory.CreateDirectory(folder + "-other").FullName;
                File.Copy(Path.Combine(folder, "common.db"), Path.Combine(other, "common.db"));
                answer = await ApiFixture.ReadAsync(await client.PostAsJsonAsync("api/Settings/ValidateUncPath", Setting(other)));
                Assert.False((bool)answer["isCreateNewCentralDb"]);
                Assert.Contains("журналов", (string)answer["notice"]);
            }
            finally
            {
                SqliteConnection.ClearAllPools();
                await ApiFixture.ReadAsync(await client.PostAsJsonAsync("api/Settings", Setting(_api.Central)));
            }
        }
    }
}
