using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace TodoJwt.Tests
{
    public class UsersTests : IClassFixture<TodoApiFactory>
    {
        private readonly TodoApiFactory _factory;

        public UsersTests(TodoApiFactory factory)
        {
            _factory = factory;
        }

        /// <summary>The authenticator code of RFC 6238 for now: Base32 key, HMAC-SHA1, 30-second step, 6 digits.</summary>
        private static string AuthenticatorCode(string base32Key)
        {
            var bits = string.Concat(base32Key.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
            var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
            var counter = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(counter, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            var hash = HMACSHA1.HashData(key, counter);
            var code = (BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0x0f)) & 0x7fffffff) % 1000000;
            return code.ToString("D6");
        }

        [Fact]
        public async Task ChangePasswordTakesTheRightOldPasswordOnly()
        {
            const string email = "password@test.io";
            var client = await _factory.SignedInClientAsync(email);
            var wrong = await client.PostAsJsonAsync("/users/password", new { oldPassword = "Wr0ng-password", newPassword = "N3w-password" });
            Assert.Equal(403, (int)wrong.StatusCode);
            Assert.Equal("Incorrect password.", await wrong.Content.ReadAsStringAsync());

            Assert.Equal(200, (int)(await client.PostAsJsonAsync("/users/password", new { oldPassword = TodoApiFactory.Password, newPassword = "N3w-password" })).StatusCode);
            Assert.Equal(200, (int)(await client.PostAsJsonAsync("/sessions", new { email, password = "N3w-password" })).StatusCode);
        }

        [Fact]
        public async Task ChangeEmailTakesTheMailedTokenAndFreesTheOldAddress()
        {
            const string email = "old@test.io", newEmail = "new@test.io";
            var client = await _factory.SignedInClientAsync(email);
            Assert.Equal(200, (int)(await client.PutAsJsonAsync("/users/email", new { email = newEmail })).StatusCode);
            Assert.Equal(403, (int)(await client.PostAsJsonAsync("/users/email", new { email = newEmail, token = "bad" })).StatusCode);

            var token = await _factory.WithUserAsync(email, (users, user) => users.GenerateChangeEmailTokenAsync(user, newEmail));
            Assert.Equal(200, (int)(await client.PostAsJsonAsync("/users/email", new { email = newEmail, token })).StatusCode);
            Assert.Equal(200, (int)(await client.PostAsJsonAsync("/sessions", new { email = newEmail, password = TodoApiFactory.Password })).StatusCode);
            Assert.Equal(200, (int)(await client.PostAsJsonAsync("/accounts", new { email, password = TodoApiFactory.Password })).StatusCode);
        }

        [Fact]
        public async Task TwoFactorIsTurnedOnWithAnAuthenticatorCodeAndGuardsSignIn()
        {
            const string email = "2fa@test.io";
            var client = await _factory.SignedInClientAsync(email);
            var key = await (await client.PutAsync("/users/2fa", null)).Content.ReadAsStringAsync();
            var enabled = await client.PostAsJsonAsync("/users/2fa", new { token = AuthenticatorCode(key) });
            Assert.Equal(200, (int)enabled.StatusCode);
            var recoveryCodes = (await enabled.Content.ReadAsStringAsync()).Split(' ');
            Assert.Equal(6, recoveryCodes.Length);
            Assert.Equal(200, (int)(await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, $"/accounts/2fa?email={email}"))).StatusCode);

            Assert.Equal(401, (int)(await client.PostAsJsonAsync("/sessions", new { email, password = TodoApiFactory.Password })).StatusCode);
            Assert.Equal(200, (int)(await client.PostAsJsonAsync("/sessions", new { email, password = TodoApiFactory.Password, totp = AuthenticatorCode(key) })).StatusCode);
            Assert.Equal(200, (int)(await client.PostAsJsonAsync("/sessions", new { email, password = TodoApiFactory.Password, recovery = recoveryCodes[0] })).StatusCode);
            Assert.Equal(401, (int)(await client.PostAsJsonAsync("/sessions", new { email, password = TodoApiFactory.Password, recovery = recoveryCodes[0] })).StatusCode);

            Assert.Equal(200, (int)(await client.DeleteAsync("/users/2fa")).StatusCode);
            Assert.Equal(404, (int)(await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, $"/accounts/2fa?email={email}"))).StatusCode);
        }
    }
}
