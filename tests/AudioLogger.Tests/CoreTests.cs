/*
 * Runs the recording, licence, update-check, cleanup, command-queue, configuration and user
 * services end to end. Loopback HTTP servers stand in for radios and remote services, and
 * temporary folders hold the files. Most tests build a RecorderHost, which groups these services
 * over one temporary folder, and add streams to it with AddRadio. Recording, reconnecting and file
 * watching run in the background, so most checks wait on TestFiles.WaitUntil until the expected
 * state appears. The C6 tests reach the recorder only through the static CommandQueueService and
 * StatusSyncService, with commands.json in host.Dir as the file they exchange.
 */
using System.Collections.Concurrent;
using AudioLogger.Core.Models;
using AudioLogger.Core.Services;

namespace AudioLogger.Tests;

public class CoreTests
{
    /// <summary>
    /// Gives an empty array while the output folder does not exist yet, so polling before the
    /// recorder creates it does not throw; files in subfolders are not counted.
    /// </summary>
    private static string[] Recordings(AudioStreamConfig stream) =>
        Directory.Exists(stream.OutputDirectory) ? Directory.GetFiles(stream.OutputDirectory) : Array.Empty<string>();

    [Fact]
    public async Task C1_HttpStreamIsRecorded_BitrateFromIcyBr_StopEndsFile()
    {
        using var radio = LoopbackServer.Radio();
        using var host = new RecorderHost();
        var stream = host.AddRadio("Radio", radio.Url);
        var completed = new ConcurrentQueue<RecordingSession>();
        host.Recording.RecordingCompleted += (_, session) => completed.Enqueue(session);

        Assert.True(host.Recording.StartStream(stream.Id));
        // Waits for more than 20000 bytes, so the stream is flowing before its state and bitrate
        // are checked.
        await TestFiles.WaitUntil(() => Recordings(stream).Any(f => new FileInfo(f).Length > 20000));
        Assert.Equal(RecordingState.Recording, host.Recording.GetStreamStatus(stream.Id)!.State);
        // The stream's bitrate is expected to become 192 once the recorder reads the radio's
        // headers.
        Assert.Equal(192, host.Config.GetAudioStream(stream.Id)!.Bitrate);
        // A fresh ConfigurationService reads the file on disk, so this shows that the bitrate
        // found in the headers is also saved, not only held in memory.
        await TestFiles.WaitUntil(() => new ConfigurationService(host.ConfigFile).GetAudioStream(stream.Id)!.Bitrate == 192);

        Assert.True(host.Recording.StopStream(stream.Id));
        // Exactly one file shows that the stop ended the recording without opening another.
        var file = Assert.Single(Recordings(stream));
        // Name pattern: stream name, an underscore, the date, then the time to the second with
        // dashes, e.g. Radio_2024-05-01_13-07-42.mp3.
        Assert.Matches(@"^Radio_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}\.mp3$", Path.GetFileName(file));
        var length = new FileInfo(file).Length;
        await Task.Delay(300);
        // The size is unchanged 300 ms after StopStream returned, so nothing is written to the
        // file after the stop.
        Assert.Equal(length, new FileInfo(file).Length);
        Assert.Equal(RecordingState.Stopped, host.Recording.GetStreamStatus(stream.Id)!.State);
        // The file cut short by the stop is reported, once.
        await TestFiles.WaitUntil(() => !completed.IsEmpty);
        var session = Assert.Single(completed);
        // The reported session carries the file's path and its final size on disk.
        Assert.Equal((file, length), (session.FilePath, session.FileSizeBytes));
    }

    [Fact]
    public async Task C1_ServerSilentPastTheClientTimeout_Reconnects()
    {
        var connections = 0;
        // Counts connections with Interlocked because the server may handle requests on several
        // threads.
        using var radio = new LoopbackServer(async context =>
        {
            // The first connection sends no headers for longer than the recorder's 30 s timeout.
            if (Interlocked.Increment(ref connections) == 1) await Task.Delay(TimeSpan.FromSeconds(40));
            context.Response.ContentType = "audio/mpeg";
            await context.Response.OutputStream.WriteAsync(new byte[3000]);
        });
        using var host = new RecorderHost();
        var stream = host.AddRadio("Radio", radio.Url);
        // A one-second reconnect delay keeps the retry well inside the 45-second wait below.
        stream.ReconnectDelaySeconds = 1;
        // Saves the change through the configuration, where the recorder reads its settings.
        host.Config.UpdateAudioStream(stream);

        Assert.True(host.Recording.StartStream(stream.Id));
        // Allows 45 seconds: the 40-second stall of the first connection, past the 30-second
        // timeout, plus the reconnect delay and a margin.
        await TestFiles.WaitUntil(() => Recordings(stream).Length > 0, 45);
        // A file appearing with two or more connections means it came from a connection after the
        // one that timed out.
        Assert.True(connections >= 2);
    }

    [Fact]
    public async Task C1_ServerClosingTheStream_CompletesFileAndReconnectsToANewOne()
    {
        using var radio = new LoopbackServer(async context =>
        {
            context.Response.ContentType = "audio/mpeg";
            // Each response ends after 3000 bytes, so every connection is a whole, short
            // recording.
            await context.Response.OutputStream.WriteAsync(new byte[3000]);
        });
        using var host = new RecorderHost();
        var stream = host.AddRadio("Radio", radio.Url);
        var completed = new ConcurrentQueue<RecordingSession>();
        host.Recording.RecordingCompleted += (_, session) => completed.Enqueue(session);

        host.Recording.StartStream(stream.Id);
        // Two completed sessions mean at least two connections ended and each closed its own file.
        await TestFiles.WaitUntil(() => completed.Count >= 2);
        host.Recording.StopStream(stream.Id);

        // Each connection keeps its own file.
        var first = completed.First();
        // The first session's size equals the 3000 bytes served: nothing is lost or carried into
        // the next file.
        Assert.Equal(3000, first.FileSizeBytes);
        Assert.True(first.IsCompleted);
        // At least two, since the recorder may already have reconnected again before StopStream.
        Assert.True(Recordings(stream).Length >= 2);
        Assert.Equal(3000, new FileInfo(first.FilePath).Length);
    }

    /// <summary>
    /// Traced cases: ice-audio-info "bitrate=192" on audio/mpeg gives 192; icy-br 192 on audio/aacp
    /// keeps the default 128 because the stream is not MP3; icy-br "n/a" keeps 128 because it is
    /// not a number.
    /// </summary>
    [Theory]
    [InlineData("ice-audio-info", "channels=2;bitrate=192", "audio/mpeg", 192)]
    [InlineData("icy-br", "192", "audio/aacp", 128)]
    [InlineData("icy-br", "n/a", "audio/mpeg", 128)]
    public async Task C1_BitrateIsTakenOnlyFromAReadableHeaderOfAnMp3Stream(string header, string value, string contentType, int expected)
    {
        using var radio = LoopbackServer.Radio(header, value, contentType);
        using var host = new RecorderHost();
        var stream = host.AddRadio("Radio", radio.Url);

        host.Recording.StartStream(stream.Id);
        await TestFiles.WaitUntil(() => Recordings(stream).Any(f => new FileInfo(f).Length > 0));
        // Leaves time for the bitrate update, which may land just after the first bytes are
        // written.
        await Task.Delay(200);
        Assert.Equal(expected, host.Config.GetAudioStream(stream.Id)!.Bitrate);
    }

    [Fact]
    public void AudioRecordingService_RefusesUnknownOrRunningStream_StopOfIdleStreamIsFalse()
    {
        using var host = new RecorderHost();
        // Nothing is expected to answer on port 1, yet StartStream still succeeds below: it
        // reports the start of the stream, not a working connection.
        var stream = host.AddRadio("Radio", "http://127.0.0.1:1/");

        Assert.False(host.Recording.StartStream("unknown"));
        Assert.False(host.Recording.StopStream(stream.Id));
        Assert.True(host.Recording.StartStream(stream.Id));
        // A second start of a running stream is refused.
        Assert.False(host.Recording.StartStream(stream.Id));
        Assert.True(host.Recording.StopStream(stream.Id));
        // A second stop after the stream has ended is refused, as was the stop of the idle stream.
        Assert.False(host.Recording.StopStream(stream.Id));
    }

    [Fact]
    public void C2_SoundCardThatCannotOpen_FailedStartFreesItsSlot_StopThenDisposeReportsItsFileOnce()
    {
        using var radio = LoopbackServer.Radio();
        using var host = new RecorderHost();
        // No such device (and no sound system here): the capture fails to open after the WAV file is created.
        var card = new AudioStreamConfig { Name = "Carte", SourceType = AudioSourceType.SoundCard, Format = AudioFormat.WAV,
            DeviceName = "[MME] Absente (Device 99)", OutputDirectory = Path.Combine(host.Dir, "rec", "Carte") };
        // Added straight to the configuration because AddRadio only builds HTTP streams.
        host.Config.AddAudioStream(card);
        var completed = new ConcurrentQueue<RecordingSession>();
        host.Recording.RecordingCompleted += (_, session) => completed.Enqueue(session);

        // The failed open makes StartStream false and leaves the stream in the Error state.
        Assert.False(host.Recording.StartStream(card.Id));
        Assert.Equal(RecordingState.Error, host.Recording.GetStreamStatus(card.Id)!.State);
        // With the free limit of two running streams, both radios can start only if the card's
        // failed start gave its slot back.
        var radios = new[] { "A", "B" }.Select(n => host.AddRadio(n, radio.Url)).ToArray();
        Assert.True(host.Recording.StartStream(radios[0].Id));
        Assert.True(host.Recording.StartStream(radios[1].Id));
        // The WAV file that was created before the capture failed is reported once.
        Assert.Single(completed);

        // As StopStream does: Stop, then Dispose.
        var recorder = new AudioRecorder(card, host.Recording, host.Config, host.License);
        recorder.Start();
        recorder.Stop();
        recorder.Dispose();
        Assert.Equal(2, completed.Count);
    }

    [Fact]
    public async Task C3_RefusedKeyKeepsFreeLimits_ThirdRunningStreamRefused()
    {
        using var radio = LoopbackServer.Radio();
        using var host = new RecorderHost();

        // The host's licence server refuses this key with status invalid and reason not_found.
        var info = await host.License.VerifyLicenseAsync("AL-0000-0000");
        Assert.Equal("invalid", info!.Status);
        Assert.Equal("not_found", info.Reason);
        // The check goes to /verify.php on the licence server.
        Assert.Contains("/verify.php", host.LicenseServer.Requests);
        Assert.False(host.License.IsLicenseValid());
        Assert.Null(host.License.GetCachedLicense());
        // A refused key leaves no cached licence on disk.
        Assert.False(File.Exists(Path.Combine(host.Dir, "license.json")));
        var limits = host.License.GetCurrentLimits();
        // Free limits: two running streams and 45 recording minutes.
        Assert.Equal((2, 45), (limits.MaxStreams, limits.MaxRecordingMinutes));

        var errors = new ConcurrentQueue<(string streamId, string error)>();
        host.Recording.ErrorOccurred += (_, e) => errors.Enqueue(e);
        var streams = new[] { "A", "B", "C" }.Select(n => host.AddRadio(n, radio.Url)).ToArray();
        Assert.True(host.Recording.StartStream(streams[0].Id));
        Assert.True(host.Recording.StartStream(streams[1].Id));
        // Two streams are running, so the third start hits the free limit of two.
        Assert.False(host.Recording.StartStream(streams[2].Id));
        // The refusal is also reported through ErrorOccurred, with the stream's id and a message
        // naming the limit.
        Assert.Contains(errors, e => e.streamId == streams[2].Id && e.error.Contains("Limite de 2 flux"));
    }

    [Fact]
    public async Task C3_Rules_OtherMachinesCacheDropped_UnreachableOrGarbledServerGivesReason()
    {
        var dir = TestFiles.NewDir();
        var cache = Path.Combine(dir, "license.json");
        // The cache is valid and unexpired but holds another machine's hwid.
        File.WriteAllText(cache, """{"status":"valid","type":"pro","expires_at":"2099-01-31 00:00:00","limits":{"max_streams":50,"max_recording_minutes":999999},"license_key":"AL-1","hwid":"PC-ANOTHER"}""");
        // A port expected to have no listener, as the network_error checked below shows.
        var closed = $"http://127.0.0.1:{TestFiles.FreePort()}";

        var license = new LicenseService(closed, cache);
        // The cached licence from the other machine is refused, and the next line shows its file
        // is deleted.
        Assert.Null(license.GetCachedLicense());
        Assert.False(File.Exists(cache));
        Assert.Equal(2, license.GetCurrentLimits().MaxStreams);

        // An unreachable server gives a result with reason network_error rather than an exception.
        Assert.Equal("network_error", (await license.VerifyLicenseAsync("AL-1"))!.Reason);
        // Releasing a licence against the unreachable server returns false.
        Assert.False(await license.ReleaseLicenseAsync("AL-1"));
        using var garbled = LoopbackServer.Json("<html>maintenance</html>");
        // A body that is not JSON gives reason json_error.
        Assert.Equal("json_error", (await new LicenseService(garbled.Url, cache).VerifyLicenseAsync("AL-1"))!.Reason);
    }

    [Fact]
    public async Task C4_UpdateCheckParsesAnswer_NullWhenUnreachable()
    {
        using var server = LoopbackServer.Json("""{"success":true,"current_version":"1.0.0","latest_version":"1.2.0","update_available":true,"release_notes":["Nouveau format"],"download_url":"https://downloads.invalid/al.exe"}""");

        var info = await new UpdateCheckService(server.Url).CheckForUpdateAsync("1.0.0");
        // The installed version is sent as the version query parameter of /update-check.php.
        Assert.Contains("/update-check.php?version=1.0.0", server.Requests);
        Assert.True(info!.Success);
        Assert.True(info.UpdateAvailable);
        Assert.Equal(("1.0.0", "1.2.0"), (info.CurrentVersion, info.LatestVersion));
        Assert.Equal(new[] { "Nouveau format" }, info.ReleaseNotes);
        Assert.Equal("https://downloads.invalid/al.exe", info.DownloadUrl);

        // An unreachable server gives null, not an exception.
        Assert.Null(await new UpdateCheckService($"http://127.0.0.1:{TestFiles.FreePort()}").CheckForUpdateAsync("1.0.0"));
    }

    [Fact]
    public void C5_CleanupDeletesFilesOlderThanRetentionDays_KeepsTheRest()
    {
        using var host = new RecorderHost();
        var stream = host.AddRadio("Radio", "http://127.0.0.1:1/");
        // The old file sits in a subfolder, so the cleanup is shown to search below the stream's
        // folder.
        Directory.CreateDirectory(Path.Combine(stream.OutputDirectory, "2026"));
        var old = Path.Combine(stream.OutputDirectory, "2026", "old.mp3");
        var recent = Path.Combine(stream.OutputDirectory, "recent.mp3");
        File.WriteAllBytes(old, new byte[2048]);
        File.WriteAllBytes(recent, new byte[10]);
        // Ages are set by creation time: 31 days is past the default 30-day retention and 29 is
        // within it.
        File.SetCreationTime(old, DateTime.Now.AddDays(-31));
        File.SetCreationTime(recent, DateTime.Now.AddDays(-29));

        var result = new CleanupService(host.Config).CleanupOldRecordings();
        Assert.True(result.Success);
        Assert.Equal(1, result.FilesDeleted);
        // Only the old file's 2048 bytes are counted as freed.
        Assert.Equal(2048, result.SpaceFreedBytes);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
    }

    [Fact]
    public async Task C6_StartAndStopInCommandsFileRunTheStream_StatusFileReadsBack()
    {
        using var radio = LoopbackServer.Radio();
        using var host = new RecorderHost();
        var stream = host.AddRadio("Radio", radio.Url);
        var commands = Path.Combine(host.Dir, "commands.json");

        // Writes the command into commands.json, which the running host picks up on its own.
        CommandQueueService.QueueCommand("start", stream.Id);
        // The status is read back from the file that StatusSyncService writes.
        await TestFiles.WaitUntil(() => StatusSyncService.ReadStatus()?.Any(s => s.StreamId == stream.Id && s.State == RecordingState.Recording) == true);
        var status = StatusSyncService.ReadStatus()!.Single();
        Assert.Equal("Radio", status.StreamName);
        Assert.StartsWith(stream.OutputDirectory, status.CurrentFile);
        // The commands file is deleted once its batch has been run.
        Assert.False(File.Exists(commands));

        CommandQueueService.QueueCommand("stop", stream.Id);
        // A single entry is expected since the host has only this one stream.
        await TestFiles.WaitUntil(() => StatusSyncService.ReadStatus()?.Single().State == RecordingState.Stopped);
    }

    [Fact]
    public async Task C6_UnknownCommandIsSkipped_RestOfBatchRuns()
    {
        using var radio = LoopbackServer.Radio();
        using var host = new RecorderHost();
        var stream = host.AddRadio("Radio", radio.Url);
        var commands = Path.Combine(host.Dir, "commands.json");

        // An unknown action comes first, so the StartAll after it only runs if unknown actions are
        // skipped.
        File.WriteAllText(commands, """{"Commands":[{"Action":"pause","StreamId":"x"},{"Action":"StartAll"}]}""");
        // Waits until the file is consumed and the stream has a status at all.
        await TestFiles.WaitUntil(() => !File.Exists(commands) && host.Recording.GetStreamStatus(stream.Id) != null);
        // Any state but Stopped counts, since the stream may still be connecting.
        Assert.NotEqual(RecordingState.Stopped, host.Recording.GetStreamStatus(stream.Id)!.State);
    }

    [Fact]
    public async Task C6_BatchLongerThanATick_RunsOnce_CommandsQueuedMeanwhileRunAfterIt()
    {
        using var radio = LoopbackServer.Radio();
        using var host = new RecorderHost();
        var streams = new[] { "A", "B", "C" }.Select(n => host.AddRadio(n, radio.Url)).ToArray();
        var (a, c) = (streams[0].Id, streams[2].Id);
        Assert.True(host.Recording.StartStream(a));
        // With A and B running, the free limit of two is reached, so "start C" below is refused.
        Assert.True(host.Recording.StartStream(streams[1].Id));
        var refusals = 0;
        // As the window's message box does, the handler holds the batch until it is answered.
        host.Recording.ErrorOccurred += (_, e) =>
        {
            // The 2.5-second sleep keeps the batch running past the command poll interval.
            if (e.streamId == c) { Interlocked.Increment(ref refusals); Thread.Sleep(2500); }
        };
        var stoppedA = false;
        // Records that A was seen stopping, because the last check below only sees A running
        // again.
        host.Recording.StatusChanged += (_, s) => stoppedA |= s.StreamId == a && s.State == RecordingState.Stopped;

        // "start C" and "stop A" are queued before the batch is read, so they run together with
        // C's refusal first.
        CommandQueueService.QueueCommand("start", c);
        CommandQueueService.QueueCommand("stop", a);
        await TestFiles.WaitUntil(() => refusals > 0);
        // Queued while the batch is held by the sleeping handler, so it runs only in a later
        // batch.
        CommandQueueService.QueueCommand("start", a);

        await TestFiles.WaitUntil(() => stoppedA && host.Recording.GetStreamStatus(a)!.State == RecordingState.Recording);
        // One refusal means the held batch was not run a second time on a later tick.
        Assert.Equal(1, refusals);
    }

    [Fact]
    public async Task C6_ConfigAndUsersReloadWhenAnotherProcessChangesTheirFiles()
    {
        using var host = new RecorderHost();
        var changed = false;
        host.ConfigWatcher.ConfigurationChanged += (_, _) => changed = true;

        // A second ConfigurationService stands in for another process writing the same file.
        new ConfigurationService(host.ConfigFile).AddAudioStream(new AudioStreamConfig { Name = "Externe" });
        // The host's watcher must both raise ConfigurationChanged and reload the host's
        // configuration.
        await TestFiles.WaitUntil(() => changed && host.Config.GetAllAudioStreams().Any(s => s.Name == "Externe"));

        using var other = new UserService(Path.Combine(host.Dir, "users.json"));
        Assert.True(other.CreateUser("carol", "carol123", UserRole.User));
        // The host's UserService picks up the user that the other instance saved to the shared
        // users.json.
        await TestFiles.WaitUntil(() => host.Users.GetUserByUsername("carol") != null);
        // Logs in with "Carol", so usernames are matched regardless of case.
        Assert.NotNull(host.Users.Authenticate("Carol", "carol123"));
    }

    [Fact]
    public void Users_DefaultsHashed_ListingHidesHashesAndInactive_DeletedNameNotReused()
    {
        var dir = TestFiles.NewDir();
        using var users = new UserService(Path.Combine(dir, "users.json"));

        var admin = users.GetUserByUsername("admin")!;
        Assert.Equal(UserRole.Admin, admin.Role);
        // Default passwords are stored only as hashes.
        Assert.NotEqual("admin123", admin.PasswordHash);
        // Another default password does not open the admin account.
        Assert.Null(users.Authenticate("admin", "user123"));

        var user = users.GetUserByUsername("user")!;
        Assert.True(users.DeleteUser(user.Id));
        Assert.Null(users.Authenticate("user", "user123"));
        // The deleted user's name stays taken, so deletion marks the account inactive rather than
        // removing it.
        Assert.False(users.CreateUser("user", "again123", UserRole.User));
        // Only active users are listed, so the deleted user is missing.
        var listed = Assert.Single(users.GetAllUsers());
        Assert.Equal("admin", listed.Username);
        // Listings blank the password hash.
        Assert.Equal(string.Empty, listed.PasswordHash);
    }

    [Fact]
    public void Users_UnreadableFileNeitherOverwrittenNorDropped_UnwritableFileFailsTheChange()
    {
        var path = Path.Combine(TestFiles.NewDir(), "users.json");
        // A file that ends mid-object, so it cannot be read as JSON.
        const string cutShort = "[ { \"Username\": \"carol\", ";
        File.WriteAllText(path, cutShort);
        using (var broken = new UserService(path))
        {
            // An unreadable file loads no users, not even the default admin.
            Assert.Null(broken.GetUserByUsername("admin"));
        }
        // Disposing the service left the unreadable file as it was.
        Assert.Equal(cutShort, File.ReadAllText(path));

        // With no file, the next UserService writes the default users.
        File.Delete(path);
        using var users = new UserService(path);
        var admin = users.GetUserByUsername("admin")!;
        // Opening the file with FileShare.None makes every write by the service fail while it is
        // open.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.False(users.CreateUser("dave", "dave1234", UserRole.User));
            Assert.False(users.ChangePassword(admin.Id, "new12345"));
            // A reload that cannot read the file keeps the users already in memory.
            users.ReloadUsers();
            Assert.NotNull(users.GetUserByUsername("admin"));
        }
        // The refused user was never written to the file.
        Assert.DoesNotContain("dave", File.ReadAllText(path));
    }

    [Fact]
    public void Config_MissingFileIsCreatedWithDefaults_StreamUpdateStampsTheChange()
    {
        var path = Path.Combine(TestFiles.NewDir(), "config.json");
        var config = new ConfigurationService(path);
        // The constructor writes the defaults to disk at once.
        Assert.True(File.Exists(path));
        var saved = new ConfigurationService(path).GetConfiguration();
        // Defaults: web server on 5000, WebSocket on 5001, 30-day retention.
        Assert.Equal((5000, 5001, 30), (saved.WebServer.Port, saved.WebSocket.Port, saved.AppSettings.RetentionDays));

        var stream = new AudioStreamConfig { Name = "A" };
        config.AddAudioStream(stream);
        // The update passes only Id and Name, and the stream is matched by its Id.
        config.UpdateAudioStream(new AudioStreamConfig { Id = stream.Id, Name = "B" });
        var reloaded = new ConfigurationService(path).GetAudioStream(stream.Id)!;
        Assert.Equal("B", reloaded.Name);
        // Saving an update sets LastModified.
        Assert.NotNull(reloaded.LastModified);
    }
}
