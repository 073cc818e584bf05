/*
 * Drives the web app over HTTP for each feature, with a fresh WebApp and temporary folder in every
 * test. Requests go through the real login: a test first gets a token with LoginAsync, then checks
 * status codes and JSON bodies. Start and stop calls are checked as entries in commands.json,
 * which QueuedCommands reads back. Licence and recording state come from status.json, which tests
 * write with TestFiles.WriteStatus. The WebSocket test watches changes to the status and config
 * files arrive as pushed messages.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using AudioLogger.Core.Models;
using AudioLogger.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace AudioLogger.Tests;

public class WebApiTests
{
    /// <summary>
    /// Reads the body as a JsonElement so tests can read properties without a typed model.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Turns each queued command into "Action StreamId", trimmed. For example {Action:"stop",
    /// StreamId:"abc"} gives "stop abc", and a command with a null or empty StreamId, such as
    /// startall, gives just "startall".
    /// </summary>
    private static string[] QueuedCommands(WebApp app) =>
        JsonDocument.Parse(File.ReadAllText(app.CommandsFile)).RootElement.GetProperty("Commands").EnumerateArray()
            .Select(c => $"{c.GetProperty("Action").GetString()} {c.GetProperty("StreamId").GetString()}".Trim()).ToArray();

    private static AudioStreamConfig AddStream(WebApp app, string name)
    {
        // The stream goes straight into the config file the app uses, through
        // ConfigurationService, so neither login nor the API's stream limit applies.
        var stream = new AudioStreamConfig { Name = name, SourceType = AudioSourceType.Icecast, OutputDirectory = Path.Combine(app.Dir, "rec", name) };
        app.Config.AddAudioStream(stream);
        return stream;
    }

    [Fact]
    public async Task W1_AdminLogsInAndListsStreams_WrongPasswordGets401()
    {
        using var app = new WebApp();
        var admin = await app.LoginAsync();

        var streams = await admin.GetFromJsonAsync<JsonElement>("/api/streams");
        Assert.Equal(JsonValueKind.Array, streams.ValueKind);

        // A client without a token tries a wrong password for a real account.
        var wrong = await app.CreateClient().PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        // Each start signs with its own key: a token from another start is refused.
        using var restarted = new WebApp();
        var stale = restarted.CreateClient();
        // The second app gets the first app's Bearer header unchanged.
        stale.DefaultRequestHeaders.Authorization = admin.DefaultRequestHeaders.Authorization;
        Assert.Equal(HttpStatusCode.Unauthorized, (await stale.GetAsync("/api/streams")).StatusCode);
    }

    [Fact]
    public async Task W2_AdminCreatesChangesAndDeactivatesUser_UserGets403OnAdminCall()
    {
        using var app = new WebApp();
        var admin = await app.LoginAsync();

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/auth/users", new { username = "bob", password = "bob12345", role = "User" })).StatusCode);
        var users = await admin.GetFromJsonAsync<JsonElement>("/api/auth/users");
        // Bob's id is found by username in the admin's user list, because the create response is
        // not read.
        var bobId = users.EnumerateArray().Single(u => u.GetProperty("username").GetString() == "bob").GetProperty("id").GetString();

        var bob = await app.LoginAsync("bob", "bob12345");
        var me = await bob.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.Equal("bob", me.GetProperty("username").GetString());
        Assert.Equal("User", me.GetProperty("role").GetString());
        // A User can read its own profile but gets 403 on the admin-only user list.
        Assert.Equal(HttpStatusCode.Forbidden, (await bob.GetAsync("/api/auth/users")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"/api/auth/users/{bobId}/password", new { newPassword = "new12345" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"/api/auth/users/{bobId}/role", new { role = "Admin" })).StatusCode);
        // The new password and role take effect in a new login; that client may then list users.
        var bobAdmin = await app.LoginAsync("bob", "new12345");
        Assert.Equal(HttpStatusCode.OK, (await bobAdmin.GetAsync("/api/auth/users")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/auth/users/{bobId}")).StatusCode);
        // After deletion, the password that worked a moment ago no longer logs bob in.
        var login = await app.CreateClient().PostAsJsonAsync("/api/auth/login", new { username = "bob", password = "new12345" });
        Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
    }

    [Fact]
    public async Task W2_Rules_OwnPasswordOnly_NoDuplicateOrUnknownRole_TokenRequired()
    {
        using var app = new WebApp();
        var admin = await app.LoginAsync();
        // A second, non-admin account logs in alongside admin.
        var user = await app.LoginAsync("user", "user123");
        var adminId = (await admin.GetFromJsonAsync<JsonElement>("/api/auth/me")).GetProperty("id").GetString();
        var userId = (await user.GetFromJsonAsync<JsonElement>("/api/auth/me")).GetProperty("id").GetString();

        // A user gets 403 when changing another account's password, but may change its own.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PutAsJsonAsync($"/api/auth/users/{adminId}/password", new { newPassword = "taken1" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await user.PutAsJsonAsync($"/api/auth/users/{userId}/password", new { newPassword = "mine123" })).StatusCode);
        // These calls throw if the login is refused, so they show that the new password works and
        // that user names match regardless of case.
        await app.LoginAsync("user", "mine123");
        await app.LoginAsync("ADMIN", "admin123");

        // "User" differs from the existing "user" only in case and is refused as a duplicate; the
        // unknown role Owner is refused too.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/auth/users", new { username = "User", password = "x12345", role = "User" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/auth/users", new { username = "eve", password = "x12345", role = "Owner" })).StatusCode);
        // An unknown user id gives 404, and a request without a token gives 401.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync("/api/auth/users/unknown/role", new { role = "Admin" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync("/api/streams")).StatusCode);
    }

    [Fact]
    public async Task W3_CreateUpdateDeleteStream_ThirdRefusedInFreeMode()
    {
        using var app = new WebApp();
        var admin = await app.LoginAsync();

        var created = await admin.PostAsJsonAsync("/api/streams", new { name = "Radio A", sourceType = 1, sourceUrl = "http://radio.invalid/a" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var stream = await Json(created);
        var id = stream.GetProperty("id").GetString();
        // With no outputDirectory in the request, it is built from BasePath plus the stream name,
        // giving Dir/rec/Radio A.
        Assert.Equal(Path.Combine(app.Dir, "rec", "Radio A"), stream.GetProperty("outputDirectory").GetString());

        // The body carries a different id and output directory. The GET below by the original id
        // shows that the route id is kept and the name changed.
        var update = await admin.PutAsJsonAsync($"/api/streams/{id}", new { id = "other", name = "Radio B", sourceType = 1, sourceUrl = "http://radio.invalid/b", outputDirectory = "/tmp/b" });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        var one = await admin.GetFromJsonAsync<JsonElement>($"/api/streams/{id}");
        Assert.Equal("Radio B", one.GetProperty("config").GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync("/api/streams/unknown", new { name = "X" })).StatusCode);

        // Radio C is the second stream, so Radio D, a third, is refused with 400 and isLimitError
        // true.
        Assert.Equal(HttpStatusCode.Created, (await admin.PostAsJsonAsync("/api/streams", new { name = "Radio C" })).StatusCode);
        var third = await admin.PostAsJsonAsync("/api/streams", new { name = "Radio D" });
        Assert.Equal(HttpStatusCode.BadRequest, third.StatusCode);
        Assert.True((await Json(third)).GetProperty("isLimitError").GetBoolean());

        // Deleting answers 204, and the stream then gives 404.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/streams/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/streams/{id}")).StatusCode);
        // The recorder host stops the deleted stream through the commands file.
        Assert.Contains($"stop {id}", QueuedCommands(app));
    }

    [Fact]
    public async Task W4_StartStopAreQueued_StartRefusedWhenStatusShowsLimitActive()
    {
        using var app = new WebApp();
        var admin = await app.LoginAsync();
        var stream = AddStream(app, "Radio");

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/streams/{stream.Id}/start", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/streams/{stream.Id}/stop", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/system/start-all", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/system/stop-all", null)).StatusCode);
        // Each call adds one entry to commands.json in call order; start-all and stop-all carry no
        // stream id.
        Assert.Equal(new[] { $"start {stream.Id}", $"stop {stream.Id}", "startall", "stopall" }, QueuedCommands(app));

        // A stream still starting counts as active.
        TestFiles.WriteStatus(app.StatusFile, null, ("a", RecordingState.Recording), ("b", RecordingState.Starting), ("c", RecordingState.Stopped));
        var refused = await admin.PostAsync($"/api/streams/{stream.Id}/start", null);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        var body = await Json(refused);
        Assert.True(body.GetProperty("isLimitError").GetBoolean());
        Assert.Equal(2, body.GetProperty("current").GetInt32());
    }

    [Fact]
    public async Task W5_ListFilterRangedDownloadDeleteAndStats()
    {
        using var app = new WebApp();
        var admin = await app.LoginAsync();
        var a = AddStream(app, "A");
        var b = AddStream(app, "B");
        // The output folders are created here before files are written into them.
        Directory.CreateDirectory(a.OutputDirectory);
        Directory.CreateDirectory(b.OutputDirectory);
        // 1000 bytes where each byte equals its index modulo 256, so a returned slice shows which
        // offsets were served.
        var content = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(a.OutputDirectory, "a1.mp3"), content);
        File.WriteAllBytes(Path.Combine(b.OutputDirectory, "b1.wav"), new byte[500]);

        Assert.Equal(2, (await admin.GetFromJsonAsync<JsonElement>("/api/recordings")).GetArrayLength());
        var onlyA = await admin.GetFromJsonAsync<JsonElement>($"/api/recordings?streamId={a.Id}");
        Assert.Equal("a1.mp3", onlyA.EnumerateArray().Single().GetProperty("fileName").GetString());
        var tomorrow = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
        // Both files were written today, so a start date of tomorrow matches nothing.
        Assert.Equal(0, (await admin.GetFromJsonAsync<JsonElement>($"/api/recordings?startDate={tomorrow}")).GetArrayLength());

        // The player passes its token in the URL; without one the file is refused.
        var token = admin.DefaultRequestHeaders.Authorization!.Parameter;
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync($"/api/recordings/{a.Id}/a1.mp3")).StatusCode);
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/recordings/{a.Id}/a1.mp3?access_token={token}");
        // The inclusive range 10-19 is ten bytes, equal to content[10..20] because the end of a C#
        // range is exclusive. The server answers 206 and the file is reached with the token in the
        // query string.
        request.Headers.Range = new RangeHeaderValue(10, 19);
        var ranged = await app.CreateClient().SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, ranged.StatusCode);
        // The .mp3 file is served as audio/mpeg.
        Assert.Equal("audio/mpeg", ranged.Content.Headers.ContentType?.MediaType);
        Assert.Equal(content[10..20], await ranged.Content.ReadAsByteArrayAsync());

        var stats = await admin.GetFromJsonAsync<JsonElement>("/api/recordings/stats");
        Assert.Equal(2, stats.GetProperty("totalRecordings").GetInt32());
        // 1000 + 500 = 1500 bytes over the two files.
        Assert.Equal(1500, stats.GetProperty("totalSize").GetInt64());

        var user = await app.LoginAsync("user", "user123");
        // A User gets 403 on delete. The admin's delete removes the file, and a later download
        // gives 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.DeleteAsync($"/api/recordings/{a.Id}/a1.mp3")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/recordings/{a.Id}/a1.mp3")).StatusCode);
        Assert.False(File.Exists(Path.Combine(a.OutputDirectory, "a1.mp3")));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/recordings/{a.Id}/a1.mp3")).StatusCode);
    }

    [Fact]
    public async Task W6_StatusConfigUpdateCleanupAndLicenceLimits()
    {
        using var app = new WebApp();
        var admin = await app.LoginAsync();
        AddStream(app, "Radio");
        TestFiles.WriteStatus(app.StatusFile, new DateTime(2026, 1, 31), ("x", RecordingState.Recording));

        var status = await admin.GetFromJsonAsync<JsonElement>("/api/system/status");
        // activeRecordings comes from the one Recording entry in status.json, and totalStreams
        // from the one stream in the config.
        Assert.Equal(1, status.GetProperty("activeRecordings").GetInt32());
        Assert.Equal(1, status.GetProperty("totalStreams").GetInt32());
        // webSocketPort is read from the settings, not from the WsPort the socket server here
        // listens on.
        Assert.Equal(5001, status.GetProperty("settings").GetProperty("webSocketPort").GetInt32());

        // Only retentionDays is sent. The basePath and stream list checked after it show that the
        // rest of the configuration is kept.
        var update = await admin.PutAsJsonAsync("/api/system/config", new { appSettings = new { retentionDays = 7 } });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        var config = await admin.GetFromJsonAsync<JsonElement>("/api/system/config");
        Assert.Equal(7, config.GetProperty("appSettings").GetProperty("retentionDays").GetInt32());
        Assert.Equal(Path.Combine(app.Dir, "rec"), config.GetProperty("appSettings").GetProperty("basePath").GetString());
        Assert.Single(config.GetProperty("audioStreams").EnumerateArray());
        // A fresh ConfigurationService reading the file shows the change was saved to disk, not
        // only held in memory.
        Assert.Equal(7, new ConfigurationService(app.ConfigFile).GetConfiguration().AppSettings.RetentionDays);

        var cleanup = await Json(await admin.PostAsync("/api/system/cleanup", null));
        Assert.True(cleanup.GetProperty("success").GetBoolean());
        // The daily cleanup is armed at start-up.
        var daily = app.Services.GetRequiredService<CleanupService>();
        // No public member shows whether the daily timer is armed, so the private _isRunning field
        // is read by reflection. Renaming that field breaks this line.
        Assert.True((bool)typeof(CleanupService).GetField("_isRunning", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(daily)!);

        var limits = await admin.GetFromJsonAsync<JsonElement>("/api/system/license-limits");
        // Limits come from the licence section of status.json: not licensed, 2 streams, 45 minutes
        // and the expiry that was written.
        Assert.False(limits.GetProperty("isLicensed").GetBoolean());
        Assert.Equal(2, limits.GetProperty("maxStreams").GetInt32());
        Assert.Equal(45, limits.GetProperty("maxRecordingMinutes").GetInt32());
        Assert.Equal(new DateTime(2026, 1, 31), limits.GetProperty("expiresAt").GetDateTime());

        var user = await app.LoginAsync("user", "user123");
        // A User gets 403 here even with an empty body.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PutAsJsonAsync("/api/system/config", new { })).StatusCode);
    }

    [Fact]
    public async Task W7_WebSocketPushesStatusAndConfigUpdates()
    {
        using var app = new WebApp();
        // CreateClient builds and starts the host, so the socket server is listening before the
        // connect below.
        app.CreateClient();
        using var ws = new ClientWebSocket();
        // One 20-second token covers the connect and both waits, so a message that never arrives
        // fails the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{app.WsPort}"), timeout.Token);

        // Writing the status file alone leads to a stream_status_update message carrying its
        // streams.
        TestFiles.WriteStatus(app.StatusFile, null, ("s1", RecordingState.Recording));
        var status = await ReceiveUntil(ws, "stream_status_update", timeout.Token);
        Assert.Equal("s1", status.GetProperty("Data").GetProperty("streams")[0].GetProperty("StreamId").GetString());

        // The change is written through a separate ConfigurationService on the same file, not the
        // app's own instance, and still reaches the client as config_update. Nouveau is first
        // because the config had no streams.
        new ConfigurationService(app.ConfigFile).AddAudioStream(new AudioStreamConfig { Name = "Nouveau" });
        var config = await ReceiveUntil(ws, "config_update", timeout.Token);
        Assert.Equal("Nouveau", config.GetProperty("Data").GetProperty("streams")[0].GetProperty("Name").GetString());
    }

    /// <summary>
    /// Reads messages until one has the given Type, skipping others such as earlier status pushes.
    /// A message may arrive in several frames, which are appended until EndOfMessage, so messages
    /// larger than the 64 KB buffer still parse whole. Cancelling the token ends the wait with an
    /// exception.
    /// </summary>
    private static async Task<JsonElement> ReceiveUntil(ClientWebSocket ws, string type, CancellationToken token)
    {
        var buffer = new byte[65536];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, token);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            var json = JsonDocument.Parse(Encoding.UTF8.GetString(message.ToArray())).RootElement;
            if (json.GetProperty("Type").GetString() == type) return json;
        }
    }

    [Fact]
    public async Task W8_DashboardPageAtRoot()
    {
        using var app = new WebApp();
        var page = await app.CreateClient().GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        // The root serves the dashboard HTML, whose script refers to the login endpoint.
        Assert.Contains("/api/auth/login", await page.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task W9_SwaggerUiAndDocument()
    {
        using var app = new WebApp();
        var client = app.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/swagger/index.html")).StatusCode);
        // The generated document lists the streams routes under /api/Streams.
        Assert.Contains("/api/Streams", await client.GetStringAsync("/swagger/v1/swagger.json"));
    }
}
