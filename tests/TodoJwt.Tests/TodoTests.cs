using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace TodoJwt.Tests
{
    public class TodoTests : IClassFixture<TodoApiFactory>
    {
        private readonly TodoApiFactory _factory;

        public TodoTests(TodoApiFactory factory)
        {
            _factory = factory;
        }

        private static async Task<string[]> NamesAsync(HttpClient client, string url)
        {
            var items = JsonDocument.Parse(await client.GetStringAsync(url)).RootElement;
            return items.EnumerateArray().Select(item => item.GetProperty("name").GetString()).ToArray();
        }

        [Fact]
        public async Task ListShowsTheCallersItemsOldestFirst()
        {
            var client = await _factory.SignedInClientAsync("list@test.io");
            var other = await _factory.SignedInClientAsync("list-other@test.io");
            await client.PostAsJsonAsync("/todo", new { name = "first" });
            await client.PostAsJsonAsync("/todo", new { name = "second" });
            await other.PostAsJsonAsync("/todo", new { name = "theirs" });

            Assert.Equal(new[] { "first", "second" }, await NamesAsync(client, "/todo"));
        }

        [Fact]
        public async Task ReadOneFindsOwnItemsOnly()
        {
            var client = await _factory.SignedInClientAsync("read@test.io");
            var other = await _factory.SignedInClientAsync("read-other@test.io");
            await client.PostAsJsonAsync("/todo", new { name = "mine" });

            var item = JsonDocument.Parse(await client.GetStringAsync("/todo/mine")).RootElement;
            Assert.Equal("mine", item.GetProperty("name").GetString());
            Assert.False(item.GetProperty("isDone").GetBoolean());
            Assert.Equal(200, (int)(await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, "/todo/mine"))).StatusCode);
            Assert.Equal(404, (int)(await client.GetAsync("/todo/unknown")).StatusCode);
            Assert.Equal(404, (int)(await other.GetAsync("/todo/mine")).StatusCode);
        }

        [Fact]
        public async Task AddRejectsATakenNameAndAnEmptyOne()
        {
            var client = await _factory.SignedInClientAsync("add@test.io");
            var added = await client.PostAsJsonAsync("/todo", new { name = "bread" });
            Assert.Equal(200, (int)added.StatusCode);
            Assert.Equal("bread", JsonDocument.Parse(await added.Content.ReadAsStringAsync()).RootElement.GetProperty("name").GetString());
            Assert.Equal(409, (int)(await client.PostAsJsonAsync("/todo", new { name = "bread" })).StatusCode);
            Assert.Equal(400, (int)(await client.PostAsJsonAsync("/todo", new { name = "" })).StatusCode);
            Assert.Equal(401, (int)(await _factory.CreateClient().GetAsync("/todo")).StatusCode);
        }

        [Fact]
        public async Task DeleteRemovesAnItemOnce()
        {
            var client = await _factory.SignedInClientAsync("delete@test.io");
            await client.PostAsJsonAsync("/todo", new { name = "old" });
            Assert.Equal(204, (int)(await client.DeleteAsync("/todo?name=old")).StatusCode);
            Assert.Equal(404, (int)(await client.DeleteAsync("/todo?name=old")).StatusCode);
            Assert.Equal(400, (int)(await client.DeleteAsync("/todo")).StatusCode);
        }

        [Fact]
        public async Task MarkDoneSetsTheItemApartForTheIsDoneFilter()
        {
            var client = await _factory.SignedInClientAsync("done@test.io");
            await client.PostAsJsonAsync("/todo", new { name = "done" });
            await client.PostAsJsonAsync("/todo", new { name = "open" });
            Assert.Equal(204, (int)(await client.PutAsync("/todo?name=done", null)).StatusCode);
            Assert.Equal(404, (int)(await client.PutAsync("/todo?name=unknown", null)).StatusCode);

            Assert.Equal(new[] { "done" }, await NamesAsync(client, "/todo?isDone=true"));
            Assert.Equal(new[] { "open" }, await NamesAsync(client, "/todo?isDone=false"));
        }
    }
}
