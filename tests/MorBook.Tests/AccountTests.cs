using System.Net;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Xunit;

namespace MorBook.Tests
{
    [Collection("api")]
    public class AccountTests
    {
        private readonly ApiFixture _api;

        public AccountTests(ApiFixture api) => _api = api;

        [Fact]
        public async Task Login_GivesFunctions_WrongPasswordAndAnonymousCallsAreRefused()
        {
            _api.UseHome();
            var client = _api.Factory.CreateClient();
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/Settings/All")).StatusCode);

            var refused = await client.PostAsJsonAsync("api/Account/Login", new { login = "admin", password = "wrong" });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("Неверный логин или пароль", await refused.Content.ReadAsStringAsync());

            var auth = await ApiFixture.ReadAsync(await client.PostAsJsonAsync("api/Account/Login", new { login = "admin", password = "admin" }));
            Assert.Contains("ROLES", auth["functions"].ToObject<string[]>());
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/Settings/All")).StatusCode);

            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/Account/Logout", null)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/Settings/All")).StatusCode);
        }
    }
}
