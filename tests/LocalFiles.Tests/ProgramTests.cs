/*
 * Two test classes check the running program. ServiceTests shares one ProgramRun across all its
 * tests through the class fixture and checks the local HTTP routes, their origin rule and the
 * About menu entry. ProgramTests starts a fresh ProgramRun in each test to check start-up, the
 * single-instance rule, Quit and cache clearing. ProgramRun's client sends a whitelisted Origin by
 * default, so tests that need another origin build their own client on the same base address.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace LocalFiles.Tests;

/// <summary>
/// The service and the menu of one running program.
/// </summary>
[Collection("Program")]
public class ServiceTests(ProgramRun run) : IClassFixture<ProgramRun>
{
    [Fact]
    public async Task Ping_AnswersPong()
    {
        Assert.Equal("Pong :)", await run.Http.GetStringAsync("/api/ping"));
    }

    [Fact]
    public async Task Status_AnswersTheServiceVersion()
    {
        Assert.Equal("""{"version":"1.1.0"}""", await run.Http.GetStringAsync("/api/status"));
    }

    [Fact]
    public async Task DefaultApplication_NamesTheDesktopsDefaultProgram_Or404()
    {
        // The default for text/plain is read from mimeapps.list under the run's HOME, and the name
        // from the matching .desktop file; the test expects "txt" to resolve through that entry.
        Directory.CreateDirectory(Path.Combine(run.Home, ".config"));
        File.WriteAllText(Path.Combine(run.Home, ".config", "mimeapps.list"), "[Default Applications]\ntext/plain=test-editor.desktop;\n");
        var applications = Directory.CreateDirectory(Path.Combine(run.Home, ".local", "share", "applications")).FullName;
        File.WriteAllText(Path.Combine(applications, "test-editor.desktop"), "[Desktop Entry]\nName=Test Editor\n");

        Assert.Equal("""{"application":"Test Editor"}""", await run.Http.GetStringAsync("/api/default-application/txt"));
        // An extension with no known type gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await run.Http.GetAsync("/api/default-application/unknownextension")).StatusCode);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("https://evil.example")]
    [InlineData("https://nottelvalix.net")]
    public async Task EveryRoute_RefusesAMissingOrForeignOrigin(string? origin)
    {
        // A fresh client has no default Origin header, so the null case really sends none.
        var http = new HttpClient { BaseAddress = run.Http.BaseAddress };
        // Each route, the preflight included, must answer 403 with an empty body. The third origin
        // only ends with the allowed domain, so a plain suffix match would not refuse it.
        foreach (var (method, path) in new[] { ("GET", "ping"), ("GET", "status"), ("GET", "default-application/txt"), ("POST", "download"), ("OPTIONS", "download") })
        {
            var request = new HttpRequestMessage(new HttpMethod(method), "/api/" + path);
            if (origin != null)
            {
                request.Headers.Add("Origin", origin);
            }
            var response = await http.SendAsync(request);
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Empty(await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task Preflight_IsAnsweredForAWhitelistedOrigin()
    {
        // A CORS preflight from a whitelisted subdomain gets 204, and the origin is echoed in
        // Access-Control-Allow-Origin.
        var request = new HttpRequestMessage(HttpMethod.Options, "/api/download");
        request.Headers.Add("Origin", "https://app.telvalix.net");
        request.Headers.Add("Access-Control-Request-Method", "POST");
        request.Headers.Add("Access-Control-Request-Headers", "content-type");

        var response = await new HttpClient { BaseAddress = run.Http.BaseAddress }.SendAsync(request);

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal("https://app.telvalix.net", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    [Fact]
    public void About_ShowsTheProductAndVersion()
    {
        // About prints an informational alert whose lines carry the product title and version.
        var mark = run.Mark;
        run.Type("About");
        run.WaitFor("alert (Informational): TelvaLix Edit", mark);
        run.WaitFor("Version 1.1.0", mark);
    }
}

[Collection("Program")]
public class ProgramTests
{
    [Fact]
    public void Start_MakesTheSupportFolderAndLogShowsTheMenu_AndRunsOnce()
    {
        using var run = new ProgramRun();

        run.WaitFor("status item: sn-idle");
        // The menu entries are printed in this order, joined by " | ".
        run.WaitFor("status item menu: Synchronize | Clear local cache | About | Quit");
        run.WaitFor("Configuring login item...");
        Assert.True(Directory.Exists(Path.Combine(run.Support, "files")));
        Assert.Contains("Application starting...", ReadLog(run));

        // A second process with the same HOME must see the first one, print its notice and exit by
        // itself within 20 seconds; its stdout is read to the end before waiting.
        using var second = Process.Start(ProgramRun.StartInfo(run.Home))!;
        var output = second.StandardOutput.ReadToEnd();
        Assert.True(second.WaitForExit(20000));
        Assert.Contains("Another instance is already running, exiting...", output);
    }

    [Fact]
    public async Task Quit_StopsTheServiceFlushesTheLogAndEnds()
    {
        using var run = new ProgramRun();

        Assert.True(run.Quit());
        // After Quit, the log ends with "Finished" and the port refuses connections.
        Assert.EndsWith("Finished", ReadLog(run).TrimEnd());
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => run.Http.GetAsync("/api/ping"));
    }

    [Fact]
    public async Task ClearLocalCache_RemovesFilesRowsAndTokens()
    {
        await using var server = new ServerRun("notes.txt");
        using var run = new ProgramRun();
        await run.OpenAsync(await server.AssetAsync("notes.txt"));
        Assert.Single(run.Rows());

        var mark = run.Mark;
        run.Type("Clear local cache");
        run.WaitFor("status item: sn-idle", mark);

        Assert.Empty(run.Rows());
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(run.Support, "files")));
        // The keychain file stays but holds an empty JSON array.
        var keychain = File.ReadAllText(Path.Combine(run.Home, "Library", "Keychains", "login.keychain.json"));
        Assert.Equal(0, JsonDocument.Parse(keychain).RootElement.GetArrayLength());
    }

    /// <summary>
    /// Exactly one log*.txt is expected. FileShare.ReadWrite lets it be read while the program may
    /// still hold it open for writing.
    /// </summary>
    private static string ReadLog(ProgramRun run)
    {
        var log = Directory.GetFiles(run.Support, "log*.txt").Single();
        using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}
