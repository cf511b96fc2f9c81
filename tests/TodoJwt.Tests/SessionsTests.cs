using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace TodoJwt.Tests
{
    public class SessionsTests : IClassFixture<TodoApiFactory>
    {
        private readonly TodoApiFactory _factory;

        public SessionsTests(TodoApiFactory factory)
        {
            _factory = factory;
        }

        [Fact]
        public async Task SignInGivesBothTokensForAConfirmedUserWithTheRightPassword()
        {
            var client = _factory.CreateClient();
            await _factory.RegisterAsync(client, "signin@test.io");
            await _factory.RegisterAsync(client, "unconfirmed@test.io", confirm: false);

            var response = await client.PostAsJsonAsync("/sessions", new { email = "signin@test.io", password = TodoApiFactory.Password });
            Assert.Equal(200, (int)response.StatusCode);
            var tokens = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            Assert.False(string.IsNullOrEmpty(tokens.GetProperty("accessToken").GetString()));
            Assert.False(string.IsNullOrEmpty(tokens.GetProperty("refreshToken").GetString()));

            Assert.Equal(401, (int)(await client.PostAsJsonAsync("/sessions", new { email = "signin@test.io", password = "Wr0ng-password" })).StatusCode);
            Assert.Equal(401, (int)(await client.PostAsJsonAsync("/sessions", new { email = "unconfirmed@test.io", password = TodoApiFactory.Password })).StatusCode);
        }

        [Fact]
        public async Task RefreshGivesAnAccessTokenToTheSameUser()
        {
            const string email = "refresh@test.io";
            var client = _factory.CreateClient();
            await _factory.RegisterAsync(client, email);
            var response = await client.PostAsJsonAsync("/sessions", new { email, password = TodoApiFactory.Password });
            var tokens = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            var accessToken = tokens.GetProperty("accessToken").GetString();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            await client.PostAsJsonAsync("/todo", new { name = "kept" });

            response = await client.PostAsJsonAsync("/sessions/refresh", new { email, refreshToken = tokens.GetProperty("refreshToken").GetString() });
            Assert.Equal(200, (int)response.StatusCode);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await response.Content.ReadAsStringAsync());
            Assert.Contains("\"kept\"", await client.GetStringAsync("/todo"));

            Assert.Equal(401, (int)(await client.PostAsJsonAsync("/sessions/refresh", new { email, refreshToken = accessToken })).StatusCode);
            var configuration = _factory.Services.GetRequiredService<IConfiguration>();
            string RefreshToken(string key, int hoursLeft) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                configuration["Jwt:Issuer"], configuration["Jwt:Audience"],
                new[] { new Claim("sub", email), new Claim("jti", "1"), new Claim("role", "refresh") },
                DateTime.UtcNow.AddHours(hoursLeft - 2), DateTime.UtcNow.AddHours(hoursLeft),
                new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha512)));
            Assert.Equal(408, (int)(await client.PostAsJsonAsync("/sessions/refresh", new { email, refreshToken = RefreshToken(configuration["Jwt:Key"], -1) })).StatusCode);
            Assert.Equal(401, (int)(await client.PostAsJsonAsync("/sessions/refresh", new { email, refreshToken = RefreshToken(new string('k', 64), 1) })).StatusCode);
        }
    }
}
