using System;
using System.IO;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Xunit;

namespace MorBook.Tests
{
    [Collection("api")]
    public class SynchronizationTests
    {
        private readonly ApiFixture _api;

        public SynchronizationTests(ApiFixture api) => _api = api;

        [Fact]
        public async Task Synchronize_CopiesCentralDataIntoLocal_WorksOfflineWhenCentralIsGone_FailureKeepsLocalRows()
        {
            var client = await _api.CentralAsync();
            var roleId = Guid.NewGuid().ToString().ToUpper();
            ApiFixture.Sql(Path.Combine(_api.Central, "common.db"), $"INSERT INTO Roles (Id, Name, Description) VALUES ('{roleId}', 'Центральная роль', '')");
            var local = Path.Combine(_api.Home, "MORBOOK", "common.db");

            var answer = await ApiFixture.ReadAsync(await client.GetAsync("api/Synchronization/synchronize"));
            Assert.True((bool)answer["dbState"]["isReachable"]);
            var synced = (DateTime?)answer["lastSyncedDateTime"];
            Assert.NotNull(synced);
            Assert.Equal("Центральная роль", ApiFixture.Sql(local, $"SELECT Name FROM Roles WHERE Id = '{roleId}'"));
            var information = await ApiFixture.ReadAsync(await client.GetAsync("api/Synchronization/ShowCentralDbInformation"));
            Assert.True((bool)information["isCentralDb"]);
            Assert.Equal(_api.Central, (string)information["filePath"]);

            var gone = Directory.CreateDirectory(Path.Combine(_api.Home, "gone-" + Guid.NewGuid())).FullName;
            object Setting(string value) => new { id = ApiFixture.UncPathId, code = "UNC_PATH", description = "Путь", value, settingType = 1 };
            try
            {
                await ApiFixture.ReadAsync(await client.PostAsJsonAsync("api/Settings", Setting(gone)));
                Directory.Delete(gone, true);
                answer = await ApiFixture.ReadAsync(await client.GetAsync("api/Synchronization/synchronize"));
                Assert.False((bool)answer["dbState"]["isReachable"]);
                Assert.Equal(synced, (DateTime?)answer["lastSyncedDateTime"]);
                Assert.False(string.IsNullOrEmpty((string)answer["dbState"]["errorMessage"]));
                Assert.False((bool)(await ApiFixture.ReadAsync(await client.GetAsync("api/Synchronization/ShowCentralDbInformation")))["isCentralDb"]);
                Assert.Contains(await ApiFixture.ReadAsync(await client.GetAsync("api/Roles/All")), r => (string)r["name"] == "Центральная роль");
            }
            finally
            {
                await ApiFixture.ReadAsync(await client.PostAsJsonAsync("api/Settings", Setting(_api.Central)));
            }

            // a sync that fails midway (central table gone) leaves the local rows as they were
            var central = Path.Combine(_api.Central, "common.db");
            ApiFixture.Sql(central, "ALTER TABLE Roles RENAME TO Roles_gone");
            try
            {
                Assert.Equal("Ошибка синхронизации", await (await client.GetAsync("api/Synchronization/synchronize")).Content.ReadAsStringAsync());
                Assert.NotEqual(0L, ApiFixture.Sql(local, "SELECT COUNT(*) FROM Users"));
            }
            finally
            {
                ApiFixture.Sql(central, "ALTER TABLE Roles_gone RENAME TO Roles");
            }
        }
    }
}
