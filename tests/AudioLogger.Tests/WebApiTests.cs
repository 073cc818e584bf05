using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace AudioLogger.Tests;

public class WebApiTests
{
    [Fact]
    public async Task W1_AdminLogsInAndListsStreams_WrongPasswordGets401()
    {
        using var app = new WebApp();
        var admin = await app.LoginAsync();

        var streams = await admin.GetFromJsonAsync<JsonElement>("/api/streams");
        Assert.Equal(JsonValueKind.Array, streams.ValueKind);

        var wrong = await app.CreateClient().PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
    }
}
