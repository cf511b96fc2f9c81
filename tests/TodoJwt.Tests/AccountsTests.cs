using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Xunit;

namespace TodoJwt.Tests
{
    public class AccountsTests : IClassFixture<TodoApiFactory>
    {
        private readonly TodoApiFactory _factory;
        private readonly HttpClient _client;

        public AccountsTests(TodoApiFactory factory)
        {
            _factory = factory;
            _client = factory.CreateClient();
        }

        private async Task<int> SendAsync(HttpMethod method, string url, object body = null)
        {
            var request = new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) };
            return (int)(await _client.SendAsync(request)).StatusCode;
        }

        [Fact]
        public async Task RegisterAnswers409ForATakenEmailAnd400ForAnEmptyField()
        {
            Assert.Equal(200, await SendAsync(HttpMethod.Post, "/accounts", new { email = "register@test.io", password = TodoApiFactory.Password }));
            Assert.Equal(409, await SendAsync(HttpMethod.Post, "/accounts", new { email = "register@test.io", password = TodoApiFactory.Password }));
            Assert.Equal(400, await SendAsync(HttpMethod.Post, "/accounts", new { email = "", password = TodoApiFactory.Password }));
        }

        [Fact]
        public async Task EmailIsFreeUntilRegistered()
        {
            Assert.Equal(200, await SendAsync(HttpMethod.Head, "/accounts/email?email=free@test.io"));
            await _factory.RegisterAsync(_client, "free@test.io", confirm: false);
            Assert.Equal(409, await SendAsync(HttpMethod.Head, "/accounts/email?email=free@test.io"));
        }

        [Fact]
        public async Task TwoFactorAnswers404WhenOffAnd200WhenOn()
        {
            await _factory.RegisterAsync(_client, "twofactor@test.io");
            Assert.Equal(404, await SendAsync(HttpMethod.Head, "/accounts/2fa?email=twofactor@test.io"));
            await _factory.WithUserAsync("twofactor@test.io", (users, user) => users.SetTwoFactorEnabledAsync(user, true));
            Assert.Equal(200, await SendAsync(HttpMethod.Head, "/accounts/2fa?email=twofactor@test.io"));
        }

        [Fact]
        public async Task ConfirmEmailRejectsABadTokenAndAnswers208OnceConfirmed()
        {
            const string email = "confirm@test.io";
            await _factory.RegisterAsync(_client, email, confirm: false);
            Assert.Equal(401, await SendAsync(HttpMethod.Post, "/accounts/email", new { email, token = "bad" }));
            var token = await _factory.WithUserAsync(email, (users, user) => users.GenerateEmailConfirmationTokenAsync(user));
            Assert.Equal(200, await SendAsync(HttpMethod.Post, "/accounts/email", new { email, token }));
            Assert.Equal(208, await SendAsync(HttpMethod.Post, "/accounts/email", new { email, token }));
        }

        [Fact]
        public async Task ResendConfirmationAnswers208OnceConfirmed()
        {
            await _factory.RegisterAsync(_client, "resend@test.io", confirm: false);
            Assert.Equal(200, await SendAsync(HttpMethod.Put, "/accounts/email", new { email = "resend@test.io" }));
            await _factory.WithUserAsync("resend@test.io", async (users, user) => await users.ConfirmEmailAsync(user, await users.GenerateEmailConfirmationTokenAsync(user)));
            Assert.Equal(208, await SendAsync(HttpMethod.Put, "/accounts/email", new { email = "resend@test.io" }));
        }

        [Fact]
        public async Task PasswordResetIsAskedForAKnownEmailOnly()
        {
            await _factory.RegisterAsync(_client, "ask@test.io");
            Assert.Equal(200, await SendAsync(HttpMethod.Put, "/accounts/password", new { email = "ask@test.io" }));
            Assert.Equal(401, await SendAsync(HttpMethod.Put, "/accounts/password", new { email = "nobody@test.io" }));
        }

        [Fact]
        public async Task ResetPasswordTakesAValidTokenAndGivesTheReasonForABadOne()
        {
            const string email = "reset@test.io";
            await _factory.RegisterAsync(_client, email);
            var bad = await _client.PostAsJsonAsync("/accounts/password", new { email, token = "bad", password = "N3w-password" });
            Assert.Equal(401, (int)bad.StatusCode);
            Assert.Equal("Invalid token.", await bad.Content.ReadAsStringAsync());

            var token = await _factory.WithUserAsync(email, (users, user) => users.GeneratePasswordResetTokenAsync(user));
            Assert.Equal(200, await SendAsync(HttpMethod.Post, "/accounts/password", new { email, token, password = "N3w-password" }));
            Assert.Equal(200, await SendAsync(HttpMethod.Post, "/sessions", new { email, password = "N3w-password" }));
        }
    }
}
