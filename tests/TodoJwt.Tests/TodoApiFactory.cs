using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TodoJwt.Domain;
using Xunit;

namespace TodoJwt.Tests
{
    /// <summary>
    /// The program itself over HTTP, on a SQLite file of its own; its mail goes to a sink that
    /// drops it, so tokens that would be mailed are taken from UserManager.
    /// </summary>
    public class TodoApiFactory : WebApplicationFactory<Program>
    {
        public const string Password = "Passw0rd!";
        private readonly string _database = Path.Combine(Path.GetTempPath(), $"todojwt-{Guid.NewGuid():N}.db");

        private readonly TcpListener _smtp = new TcpListener(IPAddress.Loopback, 0);

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("ConnectionStrings:DefaultConnection", "Data Source=" + _database);
            _smtp.Start();
            _ = TakeMailAsync();
            builder.UseSetting("Smtp:Port", ((IPEndPoint)_smtp.LocalEndpoint).Port.ToString());
        }

        /// <summary>Answers SMTP just enough that each mail is sent, and drops it.</summary>
        private async Task TakeMailAsync()
        {
            while (true)
            {
                using var connection = await _smtp.AcceptTcpClientAsync();
                using var reader = new StreamReader(connection.GetStream());
                using var writer = new StreamWriter(connection.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                await writer.WriteLineAsync("220 ready");
                var inData = false;
                for (var line = await reader.ReadLineAsync(); line != null && !line.StartsWith("QUIT"); line = await reader.ReadLineAsync())
                {
                    if (inData && line != ".")
                        continue;
                    await writer.WriteLineAsync(!inData && line.StartsWith("DATA") ? "354 go on" : "250 ok");
                    inData = !inData && line.StartsWith("DATA");
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _smtp.Stop();
            SqliteConnection.ClearAllPools();
            File.Delete(_database);
        }

        public async Task<T> WithUserAsync<T>(string email, Func<UserManager<TodoUser>, TodoUser, Task<T>> action)
        {
            using var scope = Services.CreateScope();
            var userManager = scope.ServiceProvider.GetRequiredService<UserManager<TodoUser>>();
            return await action(userManager, await userManager.FindByEmailAsync(email));
        }

        public async Task RegisterAsync(HttpClient client, string email, bool confirm = true)
        {
            var response = await client.PostAsJsonAsync("/accounts", new { email, password = Password });
            Assert.Equal(200, (int)response.StatusCode);
            if (!confirm)
                return;
            var token = await WithUserAsync(email, (users, user) => users.GenerateEmailConfirmationTokenAsync(user));
            response = await client.PostAsJsonAsync("/accounts/email", new { email, token });
            Assert.Equal(200, (int)response.StatusCode);
        }

        /// <summary>Registers and confirms a user, signs in, and gives a client that sends the access token.</summary>
        public async Task<HttpClient> SignedInClientAsync(string email)
        {
            var client = CreateClient();
            await RegisterAsync(client, email);
            var response = await client.PostAsJsonAsync("/sessions", new { email, password = Password });
            Assert.Equal(200, (int)response.StatusCode);
            var tokens = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.GetProperty("accessToken").GetString());
            return client;
        }
    }
}
