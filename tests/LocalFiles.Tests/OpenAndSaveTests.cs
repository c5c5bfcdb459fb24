/*
 * End-to-end tests that run the real program as a child process against an in-process asset
 * server. Each test opens assets through the program's local HTTP endpoint, edits the local copy
 * on disk, and then checks three things: the program's stdout lines, its SQLite rows and the
 * server's folder. A Mark taken before an action limits later WaitFor and Since checks to lines
 * printed after it, so earlier output cannot satisfy them. Row status is compared as an integer
 * cast of LocalFileInfoStatus because Rows returns raw columns.
 */
using System.Net;
using LocalFiles.Common;
using LocalFiles.Common.Models;

namespace LocalFiles.Tests;

[Collection("Program")]
public class OpenAndSaveTests
{
    [Fact]
    public async Task Open_DownloadsOpensWhileBusy_AndReusesTheCleanCopy()
    {
        // Declared before run, so the reverse disposal order kills the program before the server
        // stops.
        await using var server = new ServerRun("notes.txt");
        using var run = new ProgramRun();
        // The mark comes before the first open so this open's status-item lines are counted;
        // exactly busy then idle are expected.
        var mark = run.Mark;

        // OpenAsync waits for sn-idle after a success code, so the row and file checks below see
        // the finished download.
        Assert.Equal(HttpStatusCode.OK, await run.OpenAsync(await server.AssetAsync("notes.txt")));
        var row = Assert.Single(run.Rows());
        var path = run.LocalPath(row, "notes.txt");
        Assert.Equal("contents of notes.txt", File.ReadAllText(path));
        // Opened is what the stub xdg-open recorded, one path per line, so a single open gives the
        // path plus one newline.
        Assert.Equal(path + "\n", run.Opened);
        Assert.Equal((int)LocalFileInfoStatus.Synchronized, row.Status);
        var icons = run.Since(mark).Where(l => l.StartsWith("status item:")).ToList();
        Assert.Equal(["status item: sn-busy", "status item: sn-idle"], icons);

        // A second open of the unchanged asset reuses the synchronized copy: Opened gains the path
        // again, but only one "Downloading " line exists since the mark.
        await run.OpenAsync(await server.AssetAsync("notes.txt"));
        Assert.Equal(path + "\n" + path + "\n", run.Opened);
        Assert.Single(run.Since(mark), l => l.Contains("Downloading "));
    }

    [Fact]
    public async Task Open_RefusesForeignUrls_OpensNoBlacklistedOrBareNames_AndDropsFailedDownloads()
    {
        await using var server = new ServerRun("notes.txt", "run.sh", "README");
        using var run = new ProgramRun();
        var notes = await server.AssetAsync("notes.txt");

        // The with-copy keeps the token and asset id but points the URL at a host outside the
        // whitelist, so the request is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await run.OpenAsync(notes with { Url = "https://evil.example/notes.txt" }));

        var mark = run.Mark;
        await run.OpenAsync(await server.AssetAsync("run.sh"));
        await run.OpenAsync(await server.AssetAsync("README"));
        // Both the .sh file and the extensionless name are downloaded and recorded, but neither is
        // handed to xdg-open; for the bare name the message shows the extension as a lone dot.
        run.WaitFor("Opening files with extension .sh is not supported.", mark);
        run.WaitFor("Opening files with extension . is not supported.", mark);
        // Two rows, not three: the refused request stored nothing.
        Assert.Equal(2, run.Rows().Count);
        Assert.Empty(run.Opened);

        // A wrong token makes the download fail, and the row made for it must be removed, so no
        // row keeps the notes asset id.
        await run.OpenAsync(notes with { Token = "not the token" });
        run.WaitFor("Could not download the requested file. Please try again.", mark);
        Assert.DoesNotContain(run.Rows(), r => r.TelvaLixAssetId == notes.AssetId);
    }

    [Fact]
    public async Task SaveBack_UploadsAnEdit_AlsoOneMadeWhileStopped()
    {
        await using var server = new ServerRun("notes.txt");
        using var run = new ProgramRun();
        await run.OpenAsync(await server.AssetAsync("notes.txt"));
        var path = run.LocalPath(run.Rows()[0], "notes.txt");

        var mark = run.Mark;
        // Only appending to the local copy starts the upload; the program notices the change
        // itself.
        File.AppendAllText(path, " edited");
        run.WaitFor("File notes.txt was successfully uploaded to TelvaLix.", mark);
        Assert.Equal("contents of notes.txt edited", File.ReadAllText(Path.Combine(server.Folder, "notes.txt")));
        var row = run.Rows()[0];
        Assert.Equal((int)LocalFileInfoStatus.Synchronized, row.Status);
        // After the upload, the row's version must equal the version the server now reports for
        // the asset.
        Assert.Equal((await server.AssetAsync("notes.txt")).Version, row.TelvaLixVersion);

        // Quit must end the process within 20 seconds, so the edit below is made while the program
        // is not running.
        Assert.True(run.Quit());
        File.AppendAllText(path, " again");
        // Restarting on the same Home reuses the support folder and database, and the program must
        // find and upload the edit on start.
        using var restarted = new ProgramRun(run.Home);
        restarted.WaitFor("File notes.txt was successfully uploaded to TelvaLix.");
        Assert.Equal("contents of notes.txt edited again", File.ReadAllText(Path.Combine(server.Folder, "notes.txt")));
    }

    [Fact]
    public async Task Conflict_MarksTheFileConflicted_AndAlerts()
    {
        await using var server = new ServerRun("notes.txt");
        using var run = new ProgramRun();
        var notes = await server.AssetAsync("notes.txt");
        await run.OpenAsync(notes);
        // This uploads a new body with the version the program also holds, so the server's version
        // moves past the program's stored one.
        await UploadAsync(server, notes, "edited on the web");

        var mark = run.Mark;
        File.AppendAllText(run.LocalPath(run.Rows()[0], "notes.txt"), " edited here");
        // The local edit rests on the stale version, so its upload must be refused as a conflict
        // and raise a critical alert.
        run.WaitFor("alert (Critical): File conflict detected", mark);

        Assert.Equal((int)LocalFileInfoStatus.Conflicted, run.Rows()[0].Status);
        // The server keeps the refused upload as the only file under conflicts, while the served
        // file keeps the web edit.
        var copy = Directory.GetFiles(Path.Combine(server.Folder, "conflicts")).Single();
        Assert.Equal("contents of notes.txt edited here", File.ReadAllText(copy));
        Assert.Equal("edited on the web", File.ReadAllText(Path.Combine(server.Folder, "notes.txt")));
    }

    [Fact]
    public async Task ClientError_BacksUpMarksConflictedAndTells()
    {
        await using var server = new ServerRun("notes.txt", "other.txt");
        using var run = new ProgramRun();
        await run.OpenAsync(await server.AssetAsync("notes.txt"));
        // The test relies on the restarted server no longer accepting the issued token once
        // .telvalix-server.json is deleted; the notification below names the token as not valid.
        await server.StopAsync();
        File.Delete(Path.Combine(server.Folder, ".telvalix-server.json"));
        server.Restart();

        var mark = run.Mark;
        File.AppendAllText(run.LocalPath(run.Rows()[0], "notes.txt"), " edited");
        run.WaitFor("alert (Critical): Client error", mark);

        run.WaitFor("notification: TelvaLix Edit: The access token is not valid.", mark);
        Assert.Equal((int)LocalFileInfoStatus.Conflicted, run.Rows()[0].Status);
        var backup = Directory.GetFiles(Path.Combine(run.Support, "backup")).Single();
        // The backup name is the stem, an 8-digit group, a 6-digit group and the original
        // extension, joined by underscores.
        Assert.Matches(@"notes_\d{8}_\d{6}\.txt$", backup);
        Assert.Equal("contents of notes.txt edited", File.ReadAllText(backup));

        // A token gone from the keychain is none: the server refuses the edit in the same way.
        await run.OpenAsync(await server.AssetAsync("other.txt"));
        File.Delete(Path.Combine(run.Home, "Library", "Keychains", "login.keychain.json"));
        // other.txt is found as the only Synchronized row, because notes.txt is already
        // Conflicted.
        File.AppendAllText(run.LocalPath(run.Rows().Single(r => r.Status == (int)LocalFileInfoStatus.Synchronized), "other.txt"), " edited");
        // Backups appear asynchronously, so this polls for the second backup; after it both rows
        // are Conflicted.
        Wait.Until(() => Directory.GetFiles(Path.Combine(run.Support, "backup")).Length == 2, "a second backup");
        Assert.All(run.Rows(), r => Assert.Equal((int)LocalFileInfoStatus.Conflicted, r.Status));
    }

    [Fact]
    public async Task LostNetwork_IsToldOnce_AndTheEditUploadedWhenBack()
    {
        await using var server = new ServerRun("notes.txt");
        using var run = new ProgramRun();
        await run.OpenAsync(await server.AssetAsync("notes.txt"));
        await server.StopAsync();

        var mark = run.Mark;
        File.AppendAllText(run.LocalPath(run.Rows()[0], "notes.txt"), " edited");
        // At least two "Network is not availble" lines prove the upload was retried. The
        // user-facing message must still appear only once, and ErrorCount stays 0, so lost network
        // is not counted as an error.
        Wait.Until(() => run.Since(mark).Count(l => l.Contains("Network is not availble")) >= 2, "two tries");
        Assert.Single(run.Since(mark), l => l.Contains("cannot be saved because you are not connected to the internet"));
        Assert.Equal(0, run.Rows()[0].ErrorCount);

        // The server comes back on the same address, and the pending edit is uploaded without any
        // user action.
        server.Restart();
        run.WaitFor("File notes.txt was successfully uploaded to TelvaLix.", mark);
        Assert.Equal("contents of notes.txt edited", File.ReadAllText(Path.Combine(server.Folder, "notes.txt")));
    }

    [Fact]
    public async Task ServerError_CountsAnError_AndSynchronizeRetriesNow()
    {
        await using var server = new ServerRun("notes.txt");
        using var run = new ProgramRun();
        await run.OpenAsync(await server.AssetAsync("notes.txt"));
        var served = Path.Combine(server.Folder, "notes.txt");
        // A directory with the served file's name makes the server fail to write, which the
        // program treats as a server error.
        File.Move(served, served + ".away");
        Directory.CreateDirectory(served);

        var mark = run.Mark;
        File.AppendAllText(run.LocalPath(run.Rows()[0], "notes.txt"), " edited");
        run.WaitFor("notification: TelvaLix Edit: Could not synchronize changes to TelvaLix.", mark);
        // One counted error leaves the row Modified, but by the storage rules it is held back
        // until the counters are cleared.
        Wait.Until(() => run.Rows()[0].ErrorCount == 1, "the error count");
        Assert.Equal((int)LocalFileInfoStatus.Modified, run.Rows()[0].Status);

        Directory.Delete(served);
        File.Move(served + ".away", served);
        mark = run.Mark;
        // Typing the menu entry on stdin requests synchronization. This clears ErrorCount back to
        // 0 and uploads at once, since the served file is restored.
        run.Type("Synchronize");
        run.WaitFor("notification: TelvaLix Edit: Manual synchronization request triggered.", mark);
        Assert.Equal(0, run.Rows()[0].ErrorCount);
        run.WaitFor("File notes.txt was successfully uploaded to TelvaLix.", mark);
    }

    /// <summary>
    /// Stands in for an edit made in the browser: it puts the text straight to /asset_sync with the
    /// asset's token and version headers, and throws unless the server answers success.
    /// </summary>
    private static async Task UploadAsync(ServerRun server, OpenFileRequest asset, string text)
    {
        var request = new HttpRequestMessage(HttpMethod.Put, server.Address + "/asset_sync") { Content = new StringContent(text) };
        request.Headers.Add("Authentication", asset.Token);
        request.Headers.Add("VersionToken", asset.Version);
        (await new HttpClient().SendAsync(request)).EnsureSuccessStatusCode();
    }
}
