/*
 * Sets up separate copies of the AudioLogger processes for the tests. Each copy gets a new
 * temporary folder for config.json, status.json, commands.json and users.json, and free loopback
 * ports. WebApp runs the web host with its services bound to that folder. RecorderHost builds the
 * recorder services the same way. LoopbackServer plays the network peers those services call. The
 * status and commands paths are process-wide statics that each constructor sets again, so a newly
 * created host takes those paths over from any earlier one in the process.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using AudioLogger.Core.Models;
using AudioLogger.Core.Services;
using AudioLogger.Web.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

// The status and commands paths are process-wide statics, as in the programs: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AudioLogger.Tests;

public static class TestFiles
{
    /// <summary>
    /// Each call returns a new folder that already exists, in an audiologger-tests folder under the
    /// system temp path. The folder is named by a GUID in "N" form (32 hex digits, no hyphens), so
    /// no two callers share files.
    /// </summary>
    public static string NewDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "audiologger-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        // Binding to port 0 makes the OS choose an unused loopback port. The port is read back and
        // the listener stopped so the caller can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Writes a config.json whose BasePath lies in <paramref name="dir"/>.</summary>
    public static string WriteConfig(string dir)
    {
        var path = Path.Combine(dir, "config.json");
        // Serializing the path gives a quoted JSON string with escapes, so a path like C:\t\rec is
        // written with doubled backslashes and the hand-built JSON below stays valid.
        var basePath = JsonSerializer.Serialize(Path.Combine(dir, "rec"));
        // Only AppSettings.BasePath is written, as the dir/rec folder; W3 expects a new stream's
        // output directory to sit under it.
        File.WriteAllText(path, $"{{ \"AppSettings\": {{ \"BasePath\": {basePath} }} }}");
        return path;
    }

    /// <summary>
    /// Checks the condition every 100 ms and throws TimeoutException once the deadline has passed;
    /// the default 10 seconds allows about 100 checks. The condition is checked before the deadline
    /// after every delay, so a condition that turns true right at the deadline still passes.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException("Condition not met in time");
            await Task.Delay(100);
        }
    }

    /// <summary>A status.json as StatusSyncService writes it, with the given states.</summary>
    public static void WriteStatus(string path, DateTime? expiresAt, params (string Id, RecordingState State)[] statuses)
    {
        // Each state is written both as its enum name and as its integer value, and the stream id
        // also serves as the stream name.
        var items = statuses.Select(s => new { StreamId = s.Id, StreamName = s.Id, State = s.State.ToString(), StateValue = (int)s.State });
        // The licence section allows 2 streams and 45 minutes, with the given expiry or null; W6
        // reads these back through the license-limits endpoint.
        var license = new LicenseStatusInfo { MaxStreams = 2, MaxRecordingMinutes = 45, ExpiresAt = expiresAt };
        // The whole file is replaced in one write, stamped with the current local time.
        File.WriteAllText(path, JsonSerializer.Serialize(new { Timestamp = DateTime.Now, License = license, Statuses = items }));
    }
}

/// <summary>
/// The web app through its own startup, with the four shared files and the WebSocket port in a
/// temporary folder, as the GUI passes them on the command line.
/// </summary>
internal sealed class WebApp : WebApplicationFactory<Program>
{
    /// <summary>
    /// Property initializers run before the constructor body, so Dir and WsPort are set when the
    /// config file is written into Dir.
    /// </summary>
    public string Dir { get; } = TestFiles.NewDir();
    public int WsPort { get; } = TestFiles.FreePort();
    public string StatusFile => Path.Combine(Dir, "status.json");
    public string CommandsFile => Path.Combine(Dir, "commands.json");
    public string ConfigFile { get; }

    public WebApp()
    {
        ConfigFile = TestFiles.WriteConfig(Dir);
        // The static paths are set before the host is built, so they are in place before any
        // service reads them.
        StatusSyncService.SetStatusFilePath(StatusFile);
        CommandQueueService.SetCommandsFilePath(CommandsFile);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // These registrations come after the app's own, so resolving these types gives the
        // instances bound to Dir and WsPort. Each factory runs only when its service is first
        // resolved.
        builder.ConfigureTestServices(services =>
        {
            services.AddSingleton(_ => new ConfigurationService(ConfigFile));
            services.AddSingleton(_ => new UserService(Path.Combine(Dir, "users.json")));
            services.AddSingleton(_ => new WebSocketService($"ws://127.0.0.1:{WsPort}"));
        });
    }

    /// <summary>
    /// Reading Services builds and starts the host if needed, so this returns the same singleton
    /// that the API handlers use.
    /// </summary>
    public ConfigurationService Config => Services.GetRequiredService<ConfigurationService>();

    /// <summary>
    /// Logs in through the API and returns a new client that sends the returned token as a Bearer
    /// header. EnsureSuccessStatusCode makes a refused login throw, so a call to this method also
    /// works as an assertion.
    /// </summary>
    public async Task<HttpClient> LoginAsync(string username = "admin", string password = "admin123")
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new { username, password });
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", body.GetProperty("token").GetString());
        return client;
    }
}

/// <summary>
/// An HTTP server on loopback standing for what a job reaches over the network: a radio stream,
/// the licence server, the update server.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public List<string> Requests { get; } = new();

    public LoopbackServer(Func<HttpListenerContext, Task> handler)
    {
        Url = $"http://127.0.0.1:{TestFiles.FreePort()}";
        // HttpListener prefixes must end with a slash, so "/" is added for the prefix but not to
        // Url.
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The accept loop runs in the background until the listener is closed. Then
        // GetContextAsync throws, and the catch ends the loop.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                // The raw path and query of each request are recorded under a lock, because
                // callers may read the list while this loop adds to it.
                lock (Requests) Requests.Add(context.Request.RawUrl ?? "");
                // Each request runs on its own task, so an endless handler such as Radio does not
                // block new requests from being accepted.
                _ = Task.Run(async () =>
                {
                    // A handler that finishes closes the response normally. A handler that throws
                    // aborts the connection, as happens when a Radio client disconnects.
                    try { await handler(context); context.Response.Close(); }
                    catch { context.Response.Abort(); }
                });
            }
        });
    }

    /// <summary>Answers every request with the same JSON body.</summary>
    public static LoopbackServer Json(string json) => new(async context =>
    {
        context.Response.ContentType = "application/json";
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        await context.Response.OutputStream.WriteAsync(bytes);
    });

    /// <summary>An endless MP3 radio stream announcing its bitrate as Icecast does.</summary>
    public static LoopbackServer Radio(string header = "icy-br", string value = "192", string contentType = "audio/mpeg") => new(async context =>
    {
        context.Response.ContentType = contentType;
        context.Response.Headers[header] = value;
        // Chunked transfer is used because the body never ends and so has no Content-Length.
        context.Response.SendChunked = true;
        var chunk = new byte[4096];
        // Writes 4096 zero bytes about every 20 ms, at most about 200 KB per second. The loop
        // stops only when a write fails after the client leaves.
        while (true)
        {
            await context.Response.OutputStream.WriteAsync(chunk);
            await Task.Delay(20);
        }
    });

    /// <summary>
    /// Closing the listener also ends the accept loop started in the constructor.
    /// </summary>
    public void Dispose() => _listener.Close();
}

/// <summary>
/// The recorder host's services, created as MainWindow.InitializeServices creates them, on the
/// shared files of <see cref="Dir"/>; its licence server refuses every key.
/// </summary>
public sealed class RecorderHost : IDisposable
{
    public string Dir { get; }
    public string ConfigFile => Path.Combine(Dir, "config.json");
    /// <summary>
    /// Every licence check against this server gets an invalid status, so the recorder runs
    /// unlicensed.
    /// </summary>
    public LoopbackServer LicenseServer { get; } = LoopbackServer.Json("""{"status":"invalid","reason":"not_found"}""");
    public ConfigurationService Config { get; }
    public LicenseService License { get; }
    public AudioRecordingService Recording { get; }
    public StatusSyncService StatusSync { get; }
    public CommandQueueService Commands { get; }
    public ConfigWatcherService ConfigWatcher { get; }
    public UserService Users { get; }

    public RecorderHost(string? dir = null)
    {
        // Passing an existing folder reopens it. The config is written only when it is missing, so
        // streams added by an earlier host remain.
        Dir = dir ?? TestFiles.NewDir();
        if (!File.Exists(ConfigFile)) TestFiles.WriteConfig(Dir);
        // As the web server is told by --status-file and --commands-file.
        StatusSyncService.SetStatusFilePath(Path.Combine(Dir, "status.json"));
        CommandQueueService.SetCommandsFilePath(Path.Combine(Dir, "commands.json"));

        // The construction order follows the dependencies: recording needs config and licence, and
        // status sync and the command queue need recording.
        Config = new ConfigurationService(ConfigFile);
        License = new LicenseService(LicenseServer.Url, Path.Combine(Dir, "license.json"));
        Recording = new AudioRecordingService(Config, License);
        StatusSync = new StatusSyncService(Recording, Path.Combine(Dir, "status.json"), License);
        Commands = new CommandQueueService(Recording, Path.Combine(Dir, "commands.json"));
        ConfigWatcher = new ConfigWatcherService(Config, ConfigFile);
        Users = new UserService(Path.Combine(Dir, "users.json"));
    }

    public AudioStreamConfig AddRadio(string name, string url)
    {
        // Output goes to Dir/rec/name, the same layout as the BasePath in the config.
        var stream = new AudioStreamConfig
        {
            Name = name,
            SourceType = AudioSourceType.Icecast,
            SourceUrl = url,
            OutputDirectory = Path.Combine(Dir, "rec", name)
        };
        Config.AddAudioStream(stream);
        return stream;
    }

    public void Dispose()
    {
        // Recording stops first, before the services that report on it or feed it commands are
        // disposed. The licence server closes last.
        Recording.StopAll();
        Commands.Dispose();
        StatusSync.Dispose();
        ConfigWatcher.Dispose();
        Users.Dispose();
        LicenseServer.Dispose();
    }
}
