/*
 * A harness for the program tests. Wait polls a condition. ProgramRun starts the built program
 * with its own HOME and a stub xdg-open, and records every stdout line. ServerRun hosts the asset
 * server in process on a loopback port. Tests act through ProgramRun's HTTP client, its stdin and
 * the SQLite database under Support, and read results after a Mark so only later output counts.
 * ProgramRun's constructor returns only once /api/ping answers, and ServerRun's only once the
 * server has started.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Dapper;
using LocalFiles.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using TelvaLixServer;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace LocalFiles.Tests;

/// <summary>
/// The tests that start the program, its fixed port, or the process-wide MessagingBus run one at a
/// time.
/// </summary>
[CollectionDefinition("Program", DisableParallelization = true)]
public class ProgramCollection
{
}

public static class Wait
{
    public static void Until(Func<bool> condition, string what, int seconds = 30)
    {
        // Polls every 100 ms until the condition holds; past the deadline it throws
        // TimeoutException naming what was awaited. With the default 30 seconds, that is about 300
        // tries.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!Holds(condition))
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("Timed out waiting for " + what);
            }
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// An exception counts as false, so a check that throws while the program starts up is retried
    /// instead of failing the test. Examples are a refused connection or a missing database.
    /// </summary>
    private static bool Holds(Func<bool> condition)
    {
        try
        {
            return condition();
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// LocalFiles.Mac started as a user starts it, from the folder that holds its settings, with its own
/// home folder and an xdg-open that records what it is asked to open.
/// </summary>
public sealed class ProgramRun : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Every stdout line in arrival order. The output handler runs on another thread, so each
    /// access locks the list.
    /// </summary>
    private readonly List<string> _lines = new();

    public ProgramRun() : this(Directory.CreateTempSubdirectory("home").FullName)
    {
    }

    internal ProgramRun(string home)
    {
        Home = home;
        var bin = Directory.CreateDirectory(Path.Combine(home, "bin")).FullName;
        // The stub appends its first argument to opened.txt in HOME. StartInfo puts this bin first
        // on PATH, so the program finds the stub before any system xdg-open.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> \"$HOME/opened.txt\"\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        _process = Process.Start(StartInfo(home))!;
        _process.OutputDataReceived += (_, e) =>
        {
            lock (_lines)
            {
                // A null Data is stored as an empty line, so it still counts toward Mark.
                _lines.Add(e.Data ?? string.Empty);
            }
        };
        _process.BeginOutputReadLine();

        // Every request carries a whitelisted Origin; without one the service answers 403 and the
        // ping wait would never pass.
        Http.DefaultRequestHeaders.Add("Origin", "https://app.telvalix.net");
        try
        {
            // A refused connection makes .Result throw, which Wait treats as not ready yet.
            Wait.Until(() => Http.GetAsync("/api/ping").Result.IsSuccessStatusCode, "the service");
        }
        catch (Exception)
        {
            // The caller gets no object to dispose when the constructor throws, so the process is
            // killed here before rethrowing.
            Dispose();
            throw;
        }
    }

    public string Home { get; }

    public string Support => Path.Combine(Home, ".dortavo");

    /// <summary>
    /// The program's fixed port, which is why program tests run one at a time.
    /// </summary>
    public HttpClient Http { get; } = new() { BaseAddress = new Uri("http://127.0.0.1:48023") };

    /// <summary>
    /// The number of lines so far; passing it to Since or WaitFor skips those lines.
    /// </summary>
    public int Mark
    {
        get
        {
            lock (_lines)
            {
                return _lines.Count;
            }
        }
    }

    public string Opened => File.Exists(Path.Combine(Home, "opened.txt")) ? File.ReadAllText(Path.Combine(Home, "opened.txt")) : string.Empty;

    /// <summary>
    /// The working directory is the build output, which holds the program's settings. HOME keeps
    /// the support folder, keychain and desktop config per run, and stdin is redirected for Type.
    /// </summary>
    public static ProcessStartInfo StartInfo(string home)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LocalFiles.Mac"))
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["HOME"] = home;
        start.Environment["PATH"] = Path.Combine(home, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        return start;
    }

    /// <summary>
    /// The lines printed since the mark.
    /// </summary>
    public List<string> Since(int mark)
    {
        lock (_lines)
        {
            // A copy is taken under the lock, so callers can enumerate it while more lines arrive.
            return _lines.Skip(mark).ToList();
        }
    }

    public void WaitFor(string text, int mark = 0, int seconds = 30)
    {
        try
        {
            Wait.Until(() => Since(mark).Any(l => l.Contains(text)), text, seconds);
        }
        catch (TimeoutException)
        {
            // The timeout message lists every line since the mark, to show what was printed
            // instead.
            throw new TimeoutException($"No \"{text}\" in:\n" + string.Join("\n", Since(mark)));
        }
    }

    public void Type(string line)
    {
        // The program reads each stdin line as a menu entry, such as "Synchronize" or "Quit";
        // Flush sends it at once.
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    public bool Quit()
    {
        Type("Quit");
        // True only if the process exits within 20 seconds.
        return _process.WaitForExit(20000);
    }

    /// <summary>
    /// Posts an open request as the web page does, and waits until the file is processed.
    /// </summary>
    public async Task<HttpStatusCode> OpenAsync(OpenFileRequest request)
    {
        var mark = Mark;
        var response = await Http.PostAsJsonAsync("/api/download", request);
        if (response.IsSuccessStatusCode)
        {
            // Only a success code starts the wait, so refused requests return their code at once.
            // An sn-idle printed after the mark means the request has been processed.
            WaitFor("status item: sn-idle", mark);
        }
        return response.StatusCode;
    }

    public List<Row> Rows()
    {
        // Pooling=False closes the file handle after each query, so no pooled connection stays on
        // the program's database.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(Support, "localfiles.db")};Pooling=False");
        return connection.Query<Row>("SELECT Id, Status, TelvaLixAssetId, TelvaLixVersion, ErrorCount FROM files").ToList();
    }

    /// <summary>
    /// A local copy lives at Support/files/&lt;row id&gt;/&lt;name&gt;.
    /// </summary>
    public string LocalPath(Row row, string name) => Path.Combine(Support, "files", row.Id, name);

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            // Kill(true) also ends any child processes the program started.
            _process.Kill(true);
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// SQLite integers come back as long, which is why tests compare these columns with int casts
    /// of the enum.
    /// </summary>
    public record Row(string Id, long Status, long TelvaLixAssetId, string TelvaLixVersion, long ErrorCount);
}

/// <summary>
/// The TelvaLix server replacement on a free loopback port, serving a folder of the given files.
/// </summary>
public sealed class ServerRun : IAsyncDisposable
{
    private WebApplication _app;

    public ServerRun(params string[] files)
    {
        Folder = Directory.CreateTempSubdirectory("assets").FullName;
        foreach (var name in files)
        {
            File.WriteAllText(Path.Combine(Folder, name), "contents of " + name);
        }
        // Port 0 lets the system pick a free port. The listener is stopped at once so the server
        // can bind it, and Restart reuses the same address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Address = $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        _app = Start();
    }

    public string Folder { get; }

    public string Address { get; }

    /// <summary>
    /// Returns the single listed asset with this filename, and throws if none or several match.
    /// </summary>
    public async Task<OpenFileRequest> AssetAsync(string name) =>
        (await new HttpClient().GetFromJsonAsync<List<OpenFileRequest>>(Address + "/assets"))!.Single(a => a.Filename == name);

    public async Task StopAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    public void Restart() => _app = Start();

    private WebApplication Start()
    {
        var app = AssetServer.Create(Folder, Address);
        // Blocks until the server is listening, so callers can send requests at once.
        app.StartAsync().Wait();
        return app;
    }

    /// <summary>
    /// Disposal only stops the current app; the asset folder is left on disk.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync();
}
