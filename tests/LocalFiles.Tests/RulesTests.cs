/*
 * Unit tests call the library directly, with no program process: the origin matcher alone, and
 * LocalFileStorage on a temp support folder that each test instance makes. The storage tests
 * follow a row through its states. InitFileAsync records or matches the row, and WriteAsync stores
 * its bytes. DetectIfFileIsModifiedAsync compares the file's MD5 with the stored checksum, and
 * GetNextFileForProcessingAsync hands out modified files unless an error count holds them back.
 */
using System.Security.Cryptography;
using LocalFiles.Common.Helpers;
using LocalFiles.Common.Models;
using LocalFiles.Common.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace LocalFiles.Tests;

public class OriginWhitelistMatcherTests
{
    [Theory]
    [InlineData("https://telvalix.net", true)]
    [InlineData("https://app.telvalix.net:8443", true)]
    [InlineData("https://evil-telvalix.net", false)]
    [InlineData("https://telvalix.net.evil.example", false)]
    [InlineData("not a url", false)]
    public void TakesTheDomainAndItsSubdomainsOnly(string origin, bool matches)
    {
        // The domain and its subdomains match on any port. A different label that merely ends in
        // the domain, the domain followed by further labels, and a non-URL do not match.
        Assert.Equal(matches, OriginWhitelistMatcher.OriginMatches(origin, ["telvalix.net"]));
    }
}

public class LocalFileStorageTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder and database.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("support").FullName;
    private readonly LocalFileStorage _storage;

    public LocalFileStorageTests()
    {
        _storage = new LocalFileStorage(Options.Create(new LocalFileStorageOptions { DirectoryPath = _directory }), NullLogger<LocalFileStorage>.Instance);
    }

    [Fact]
    public async Task InitFile_RecordsANewFile_ReusesAMatchingOne_AndMarksAnOutdatedOneForDownload()
    {
        var file = await DownloadedAsync();
        Assert.Equal(Path.Combine(_directory, "files", file.Id, "a.txt"), file.AbsolutePath);

        // The same asset id, version and checksum give back the stored row, still Synchronized.
        var reused = await _storage.InitFileAsync(7, "a.txt", "v1", "http://localhost/7", Md5("abc"));
        Assert.Equal((file.Id, (int)LocalFileInfoStatus.Synchronized), (reused.Id, reused.Status));

        // A new version keeps the row id but sets the row to WaitingForDownload with version v2.
        var outdated = await _storage.InitFileAsync(7, "a.txt", "v2", "http://localhost/7", Md5("abc"));
        Assert.Equal((file.Id, (int)LocalFileInfoStatus.WaitingForDownload, "v2"), (outdated.Id, outdated.Status, outdated.TelvaLixVersion));

        // The old bytes on disk are no edit of a newer version that waits for its download.
        var newer = await _storage.InitFileAsync(7, "a.txt", "v3", "http://localhost/7", Md5("newer"));
        // The on-disk bytes are "abc" while v3 carries another checksum, yet the row must stay
        // WaitingForDownload rather than become Modified.
        await _storage.DetectIfFileIsModifiedAsync(newer.AbsolutePath);
        Assert.Equal((int)LocalFileInfoStatus.WaitingForDownload, (await _storage.GetFileInfoAsync(file.Id))!.Status);
    }

    [Fact]
    public async Task AFileNameThatLeavesTheFilesFolder_IsRefused()
    {
        // ".." segments would resolve outside files/<id>, so InitFileAsync must throw
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _storage.InitFileAsync(8, "../../escape.txt", "v1", "http://localhost/8", "c"));
    }

    [Fact]
    public async Task DetectModified_MarksOnlyAKnownFileWhoseBytesChanged()
    {
        var file = await DownloadedAsync();
        await _storage.DetectIfFileIsModifiedAsync(file.AbsolutePath);
        Assert.Equal((int)LocalFileInfoStatus.Synchronized, (await _storage.GetFileInfoAsync(file.Id))!.Status);

        File.AppendAllText(file.AbsolutePath, "def");
        // A path under files/ whose id has no row is ignored. Only the known file becomes
        // Modified, with its checksum updated to the MD5 of "abcdef".
        await _storage.DetectIfFileIsModifiedAsync(Path.Combine(_directory, "files", "unknown", "a.txt"));
        await _storage.DetectIfFileIsModifiedAsync(file.AbsolutePath);

        var modified = (await _storage.GetFileInfoAsync(file.Id))!;
        Assert.Equal(((int)LocalFileInfoStatus.Modified, Md5("abcdef")), (modified.Status, modified.Md5Checksum));
    }

    [Fact]
    public async Task NextFileForProcessing_BacksOffAfterAnError_UntilTheCountersAreCleared()
    {
        var file = await DownloadedAsync();
        File.AppendAllText(file.AbsolutePath, "def");
        await _storage.DetectIfFileIsModifiedAsync(file.AbsolutePath);
        Assert.Equal(file.Id, (await _storage.GetNextFileForProcessingAsync())?.Id);

        // A single error is enough to keep the file from being handed out, and clearing the
        // counters releases it.
        await _storage.AddErrorAsync(file.Id);
        Assert.Null(await _storage.GetNextFileForProcessingAsync());

        await _storage.ClearErrorCountersAsync();
        Assert.Equal(file.Id, (await _storage.GetNextFileForProcessingAsync())?.Id);
    }

    /// <summary>
    /// Records asset 7 at v1 with the MD5 of "abc", checks that a new row starts
    /// WaitingForDownload, then writes those bytes. Other tests treat the row as Synchronized after
    /// this.
    /// </summary>
    private async Task<LocalFileInfo> DownloadedAsync()
    {
        var file = await _storage.InitFileAsync(7, "a.txt", "v1", "http://localhost/7", Md5("abc"));
        Assert.Equal((int)LocalFileInfoStatus.WaitingForDownload, file.Status);
        await _storage.WriteAsync(file.Id, new MemoryStream("abc"u8.ToArray()));
        return file;
    }

    /// <summary>
    /// The lower-case hex MD5 of the UTF-8 text, the form that Md5Checksum values are compared in.
    /// </summary>
    private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
}
