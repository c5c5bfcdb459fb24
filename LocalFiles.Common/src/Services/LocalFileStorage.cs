/*
 * Keeps a cache of downloaded files under a configured directory, with one SQLite row per file
 * accessed through Dapper, and queues locally edited files as upload work items. Each file lives
 * at <root>/files/<Id>/<TelvaLixFileName>, a path built only by GetAbsolutePath, and
 * DetectIfFileIsModifiedAsync relies on that layout to map a changed path back to its row. When a
 * file's MD5 differs from the stored checksum, the row becomes Modified and a one-slot semaphore
 * wakes RunAsync. RunAsync also wakes every five seconds, takes at most one eligible Modified row
 * per pass from GetNextFileForProcessingAsync and posts an UploadFileRequest to MessagingBus. The
 * constructor creates the table before any other call can query it, and WriteAsync,
 * UpdateVersionAsync, MarkFileAsConflictedAsync and AddErrorAsync then change row status, checksum
 * and error counters.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LocalFiles.Common;
using LocalFiles.Common.Interfaces;
using LocalFiles.Common.Helpers;
using LocalFiles.Common.Models;
using Dapper;

namespace LocalFiles.Common.Services;

public class LocalFileStorage : ILocalFileStorage
{
    public const string FilesDirectory = "files";
    private const string BackupDirectory = "backup";
    private const string DatabaseFileName = "localfiles.db";
    /// <summary>
    /// A DateTime format string, not a literal suffix; CreateBackup formats DateTime.Now with it
    /// for each backup name.
    /// </summary>
    private const string BackupFileNameSuffix = "yyyyMMdd_HHmmss";
    /// <summary>
    /// CreateBackup tries the plain timestamped name and then names with _1 up to _9, so at most
    /// ten names per call.
    /// </summary>
    private const int BackupFileCreationRetryCount = 10;

    private readonly ILogger<LocalFileStorage> _logger;
    private readonly string _directoryPath;

    /// <summary>
    /// Starts at count 0 with a maximum of 1, so it acts as a wake-up signal for RunAsync; a second
    /// Release before RunAsync consumes the first throws, and DetectIfFileIsModifiedAsync catches
    /// that.
    /// </summary>
    private readonly SemaphoreSlim _fileModifiedSemaphore = new SemaphoreSlim(0, 1);
    /// <summary>
    /// Starts at DateTime.MinValue, so the first modification always releases the semaphore; after
    /// that, releases are limited to about one per second.
    /// </summary>
    private DateTime _lastSemaphoreRelease;

    public LocalFileStorage(IOptions<LocalFileStorageOptions> options, ILogger<LocalFileStorage> logger)
    {
        // Throws when the options value is null or its DirectoryPath is null or empty, so every
        // later path combination has a non-empty root.
        if (string.IsNullOrEmpty(options.Value?.DirectoryPath))
        {
            throw new ArgumentException("LocalFileStorageOptions needs to be configured!");
        }

        _logger = logger;
        _directoryPath = options.Value.DirectoryPath;

        // These handlers go into Dapper's static SqlMapper, so they apply to every Dapper call in
        // the process, not only to this instance.
        SqlMapper.AddTypeHandler(new DateTimeOffsetHandler());
        SqlMapper.AddTypeHandler(new GuidHandler());

        // Runs synchronously in the constructor, so the files table exists before any method can
        // query it.
        InitializeDatabase();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Task.Run unwraps the async lambda, so the returned task completes only when RunAsync's
        // loop ends, after cancellation.
        return Task.Run(() => RunAsync(cancellationToken));
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // The startup scan compares every stored row with its file on disk, so edits made while
        // the service was not running become Modified rows before the loop starts.
        await CheckAllFilesForModifications();

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The bool result is ignored, so the body runs after a release or after the
                // five-second timeout; polling picks up rows whose backoff has expired even when
                // no new change signals.
                await _fileModifiedSemaphore.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Cancellation requested");
                break;
            }

            try
            {
                var file = await GetNextFileForProcessingAsync();
                if (file == null)
                {
                    // No Modified row is eligible yet, either because none exist or because all
                    // are still in backoff.
                    continue;
                }

                // GetNextFileForProcessingAsync only returns Modified rows, so this check passes
                // for any row it returns; the row's status is not changed here.
                if (file.Status == (int)LocalFileInfoStatus.Modified)
                {
                    _logger.LogDebug("Scheduling file for upload {absolutePath}", file.AbsolutePath);
                    await MessagingBus.AddWorkItemAsync(new UploadFileRequest(file));
                }
            }
            catch (Exception ex)
            {
                // Any failure in one pass is only logged, so a database or bus error never ends
                // the loop.
                _logger.LogWarning(ex, "Error while checking for modified items");
            }
        }
    }

    public void CreateBackup(LocalFileInfo file)
    {
        _logger.LogInformation("Creating backup for file {file} ({filename})", file.Id, file.AbsolutePath);
        // Add timestamp to filename before extension
        string extension = Path.GetExtension(file.TelvaLixFileName);
        string basename = Path.GetFileNameWithoutExtension(file.TelvaLixFileName);

        try
        {
            // CreateDirectory does nothing when the directory already exists; if it fails, no
            // backup is attempted.
            Directory.CreateDirectory(Path.Combine(_directoryPath, BackupDirectory));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not create backup directory");
            return;
        }

        // Let's try it 10 times with a modified filename
        for (int i = 0; i < BackupFileCreationRetryCount; i++)
        {
            // For "report.docx" the first name is report_<timestamp>.docx and later tries are
            // report_<timestamp>_1.docx up to report_<timestamp>_9.docx, all with the same second
            // unless the clock moves on.
            string backupFileName = $"{basename}_{DateTime.Now.ToString(BackupFileNameSuffix)}{(i > 0 ? $"_{i}" : "")}{extension}";
            
            // Only a name that does not exist yet is used, so File.Copy never overwrites an
            // earlier backup.
            if (!File.Exists(Path.Combine(_directoryPath, BackupDirectory, backupFileName)))
            {
                try
                {
                    File.Copy(file.AbsolutePath, Path.Combine(_directoryPath, BackupDirectory, backupFileName));
                    _logger.LogInformation("Created backup for file {file}", file.Id);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not create backup file {backupFileName}", backupFileName);
                }
                // Returns after the first free name whether or not the copy succeeded; a failed
                // copy is not retried under another name.
                return;
            }
        }

        // Reached only when all ten candidate names already exist.
        _logger.LogWarning("Backup file creation retry threshold exceeded for file {file}", file.Id);
    }

    public async Task<LocalFileInfo> InitFileAsync(int telvaLixAssetId, string telvaLixFilename, string version, string downloadUrl, string checksum)
    {
        _logger.LogInformation("Initializing file with asset id {assetId}", telvaLixAssetId);

        using (var connection = GetConnection())
        {
            // Rows are matched by asset id; QuerySingleOrDefaultAsync returns null when no row
            // matches and throws when more than one does.
            var localFile = await connection.QuerySingleOrDefaultAsync<LocalFileInfo>(
                "SELECT * FROM files WHERE TelvaLixAssetId = @TelvaLixAssetId;",
                new { TelvaLixAssetId = telvaLixAssetId }
            );
            if (localFile == null)
            {
                localFile = new LocalFileInfo(telvaLixAssetId, telvaLixFilename, version, downloadUrl, checksum);

                // The new row's Id, Status and ErrorCount come from the LocalFileInfo constructor;
                // LastErrorTimestamp is left NULL.
                await connection.ExecuteAsync(@"INSERT INTO files (Id, Status, TelvaLixAssetId, TelvaLixFileName, TelvaLixVersion, DownloadUrl, ErrorCount, Md5Checksum)
                    VALUES (@Id, @Status, @TelvaLixAssetId, @TelvaLixFileName, @TelvaLixVersion, @DownloadUrl, @ErrorCount, @Md5Checksum)", localFile);

                // GetAbsolutePath also creates the <root>/files/<Id> directory, so the caller can
                // write the file there at once.
                return localFile with { AbsolutePath = GetAbsolutePath(localFile) };
            }

            // The stored row is reused only when version, URL and checksum all match. Any
            // difference marks it WaitingForDownload so it is fetched again, and the file on disk
            // is not touched here.
            if (localFile.TelvaLixVersion == version && localFile.DownloadUrl == downloadUrl && localFile.Md5Checksum == checksum)
            {
                return localFile with { AbsolutePath = GetAbsolutePath(localFile) };
            }

            localFile.Status = (int)LocalFileInfoStatus.WaitingForDownload;
            localFile.TelvaLixVersion = version;
            localFile.Md5Checksum = checksum;
            localFile.DownloadUrl = downloadUrl;

            await connection.ExecuteAsync(@"UPDATE files SET Status = @Status, TelvaLixVersion = @TelvaLixVersion, Md5Checksum = @Md5Checksum, DownloadUrl = @DownloadUrl
                WHERE Id = @Id;", localFile);

            return localFile with { AbsolutePath = GetAbsolutePath(localFile) };
        }
    }

    public async Task<LocalFileInfo?> GetFileInfoAsync(string id)
    {
        _logger.LogTrace("Retrieving file info for {id}", id);

        using (var connection = GetConnection())
        {
            // AbsolutePath is not a table column, so every record read from the database gets it
            // through GetAbsolutePath before it is returned.
            var file = await connection.QuerySingleOrDefaultAsync<LocalFileInfo>("SELECT * FROM files WHERE Id = @Id;", new { Id = id });
            if (file == null)
            {
                return null;
            }

            return file with { AbsolutePath = GetAbsolutePath(file) };
        }
    }

    public async Task WriteAsync(string id, Stream contents)
    {
        _logger.LogTrace("Writing contents to {id}", id);

        using (var connection = GetConnection())
        {
            // The id must already exist through InitFileAsync; an unknown id throws rather than
            // creating a row.
            var localFile = await connection.QuerySingleOrDefaultAsync<LocalFileInfo>("SELECT * FROM files WHERE Id = @Id;", new { Id = id });
            if (localFile == null)
            {
                throw new ArgumentException("File with id " + id + " does not exist");
            }

            string absolutePath = GetAbsolutePath(localFile);
            // FileMode.Create overwrites any existing content. The caller's stream is copied from
            // its current position and is not disposed here.
            using (var fs = new FileStream(absolutePath, FileMode.Create, FileAccess.ReadWrite))
            {
                await contents.CopyToAsync(fs);
            }

            localFile.Status = (int)LocalFileInfoStatus.Synchronized;
            // The checksum is taken from the bytes now on disk, so a later
            // DetectIfFileIsModifiedAsync on this file finds a match and does not mark it
            // Modified.
            localFile.Md5Checksum = await HashHelper.GetMd5ChecksumAsync(absolutePath);

            await connection.ExecuteAsync(@"UPDATE files SET Status = @Status, Md5Checksum = @Md5Checksum
                WHERE Id = @Id;", localFile);

            _logger.LogTrace("Updated local file {id} to status {status}", localFile.Id, localFile.Status);
        }
    }

    public async Task<Stream> ReadAsync(string id)
    {
        _logger.LogTrace("Reading file contents for {id}", id);

        using (var connection = GetConnection())
        {
            var localFile = await connection.QuerySingleOrDefaultAsync<LocalFileInfo>("SELECT * FROM files WHERE Id = @Id;", new { Id = id });
            if (localFile == null)
            {
                throw new ArgumentException("File with id " + id + " does not exist");
            }

            string absolutePath = GetAbsolutePath(localFile);

            // The connection is disposed on return, but the stream stays open and the caller must
            // dispose it; FileShare.ReadWrite lets other writers keep the file open while it is
            // read.
            return new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }
    }

    public async Task<LocalFileInfo?> GetNextFileForProcessingAsync()
    {
        using (var connection = GetConnection())
        {
            // Rows with fewer errors come first; within the same count, SQLite sorts a NULL
            // LastErrorTimestamp before any value, then older failures first.
            var files = await connection.QueryAsync<LocalFileInfo>("SELECT * FROM files WHERE Status = @Status ORDER BY ErrorCount ASC, LastErrorTimestamp ASC", new { Status = (int)LocalFileInfoStatus.Modified });

            foreach (var file in files)
            {
                // A row that has never failed is returned at once, and the sort order places it
                // before any row with errors.
                if (file.ErrorCount == 0)
                {
                    return file with { AbsolutePath = GetAbsolutePath(file) };
                }

                // Items that have failed before have to wait before trying again.
                // Calculate wait time based on a cubic progression up to a maximum of five minutes (300 seconds)
                int waitSeconds = (int)Math.Min(300, Math.Pow(file.ErrorCount + 1, 3));

                // A row with errors but no timestamp is never returned until
                // ClearErrorCountersAsync resets it.
                if (!file.LastErrorTimestamp.HasValue)
                {
                    _logger.LogWarning("LastErrorTimestsamp not set!");
                    continue;
                }

                var timeSinceLastError = DateTimeOffset.UtcNow - file.LastErrorTimestamp.Value;
                // With ErrorCount 1 the wait is 2^3 = 8 seconds, with 3 it is 64, with 5 it is
                // 216, and from 6 on (343) it is capped at 300.
                if (timeSinceLastError > TimeSpan.FromSeconds(waitSeconds))
                {
                    return file with { AbsolutePath = GetAbsolutePath(file) };
                }
            }
        }

        // Null means no Modified row is eligible right now, not that none exist.
        return null;
    }

    public async Task DetectIfFileIsModifiedAsync(string absolutePath)
    {
        using (var connection = GetConnection())
        {
            // Cached files live at <root>/files/<Id>/<TelvaLixFileName>, so the id is the name of
            // the parent directory. A path that does not match that layout finds no row and is
            // ignored.
            var localFile = await connection.QuerySingleOrDefaultAsync<LocalFileInfo>("SELECT * FROM files WHERE TelvaLixFileName = @TelvaLixFileName AND Id = @Id;", new { TelvaLixFileName = Path.GetFileName(absolutePath), Id = Path.GetFileName(Path.GetDirectoryName(absolutePath)) });
            // Both the file name and its parent directory name must match one row.
            if (localFile == null)
            {
                _logger.LogDebug("File {absolutePath} not found in the database", absolutePath);
                return;
            }

            // A row waiting for its download holds the server's checksum, not the one of the file
            // on disk, so its old or partly written content is no user edit.
            if (localFile.Status == (int)LocalFileInfoStatus.WaitingForDownload)
            {
                _logger.LogDebug("File {absolutePath} is waiting for download", absolutePath);
                return;
            }

            string md5Checksum;

            try
            {
                md5Checksum = await HashHelper.GetMd5ChecksumAsync(absolutePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Can't get md5 checksum for file {absolutePath}", absolutePath);
                return;
            }

            // An unchanged checksum means a save, touch or rename with identical content does not
            // trigger an upload.
            if (md5Checksum == localFile.Md5Checksum)
            {
                _logger.LogDebug("File {absolutePath} has not been modified", absolutePath);
                return;
            }

            // The new checksum is stored along with the status, so repeated events for the same
            // content return early above and do not mark the file again.
            localFile.Status = (int)LocalFileInfoStatus.Modified;
            localFile.Md5Checksum = md5Checksum;

            _logger.LogTrace("Marking {id} as modified", localFile.Id);

            await connection.ExecuteAsync(@"UPDATE files SET Status = @Status, Md5Checksum = @Md5Checksum
                WHERE Id = @Id;", localFile);

            _logger.LogTrace("Marked {id} as modified", localFile.Id);
            
            try
            {
                var utcNow = DateTime.UtcNow;
                // Signals are limited to about one per second; a change inside that window is
                // still stored as Modified and is picked up by RunAsync's five-second poll.
                if (utcNow - _lastSemaphoreRelease > TimeSpan.FromSeconds(1)) 
                {
                    _lastSemaphoreRelease = utcNow;
                    _fileModifiedSemaphore.Release();
                }

                return;
            }
            catch (Exception) 
            {
                // Unimportant exception if the semaphore is full already, means there is enough work scheduled
                return;
            }
        }
    }

    public async Task UpdateVersionAsync(string id, string newVersion, string md5Checksum)
    {
        _logger.LogTrace("Updating local file {id} to version {newVersion}", id, newVersion);

        using (var connection = GetConnection())
        {
            var localFile = await connection.QuerySingleOrDefaultAsync<LocalFileInfo>("SELECT * FROM files WHERE Id = @Id;", new { Id = id });
            if (localFile == null)
            {
                _logger.LogWarning("File {id} not found in the database", id);
                return;
            }

            // Only the version always changes; the status changes only under the check below.
            localFile.TelvaLixVersion = newVersion;

            string fileMd5Checksum = await HashHelper.GetMd5ChecksumAsync(GetAbsolutePath(localFile));
            // The status becomes Synchronized only when the file on disk matches the checksum
            // the caller passes in. Otherwise the status is left as it was. The stored Md5Checksum
            // is not changed here.
            if (fileMd5Checksum == md5Checksum)
            {
                localFile.Status = (int)LocalFileInfoStatus.Synchronized;
            }

            // Status is written back unchanged when the checksums differ, so a Modified or
            // Conflicted row keeps that state with the new version.
            await connection.ExecuteAsync(@"UPDATE files SET Status = @Status, TelvaLixVersion = @TelvaLixVersion
                WHERE Id = @Id;", localFile);
        }
    }

    public async Task MarkFileAsConflictedAsync(string id)
    {
        _logger.LogTrace("Marking local file {id} as conflicted", id);

        using (var connection = GetConnection())
        {
            var localFile = await connection.QuerySingleOrDefaultAsync<LocalFileInfo>("SELECT * FROM files WHERE Id = @Id;", new { Id = id });
            if (localFile == null)
            {
                _logger.LogWarning("File {id} not found in the database", id);
                return;
            }

            // Conflicted rows are never returned by GetNextFileForProcessingAsync, which only
            // looks for Modified, so they are not retried.
            localFile.Status = (int)LocalFileInfoStatus.Conflicted;

            await connection.ExecuteAsync(@"UPDATE files SET Status = @Status WHERE Id = @Id;", localFile);
        }
    }

    public async Task AddErrorAsync(string id)
    {
        _logger.LogTrace("Adding error to {id}", id);

        using (var connection = GetConnection())
        {
            var localFile = await connection.QuerySingleOrDefaultAsync<LocalFileInfo>("SELECT * FROM files WHERE Id = @Id;", new { Id = id });
            if (localFile == null)
            {
                _logger.LogTrace("File {id} not found in the database", id);
                return;
            }

            // The count and timestamp written here drive the backoff in
            // GetNextFileForProcessingAsync.
            localFile.ErrorCount += 1;
            localFile.LastErrorTimestamp = DateTimeOffset.UtcNow;

            await connection.ExecuteAsync(@"UPDATE files SET ErrorCount = @ErrorCount, LastErrorTimestamp = @LastErrorTimestamp
                WHERE Id = @Id;", localFile);
        }
    }

    public async Task DeleteFileAsync(string id)
    {
        _logger.LogTrace("Removing file {id}", id);

        using (var connection = GetConnection())
        {
            var localFile = await connection.QuerySingleOrDefaultAsync<LocalFileInfo>("SELECT * FROM files WHERE Id = @Id;", new { Id = id });
            if (localFile == null)
            {
                _logger.LogTrace("File {id} not found in the database", id);
                return;
            }

            try
            {
                // GetAbsolutePath creates the per-file directory if it is missing, so only the
                // file is deleted and its directory stays.
                string absolutePath = GetAbsolutePath(localFile);
                if (File.Exists(absolutePath))
                {
                    File.Delete(absolutePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not delete file {id}", id);
            }

            // The row is removed even when the file could not be deleted, so a leftover file no
            // longer has a row.
            await connection.ExecuteAsync("DELETE FROM files WHERE Id = @Id;", new { Id = id });
        }
    }

    public async Task ClearLocalCacheAsync()
    {
        _logger.LogTrace("Removing all cached files");

        using (var connection = GetConnection())
        {
            try
            {
                // Throws when the files directory does not exist; the catch below logs it. Only
                // subdirectories are removed, so files placed directly in the files root remain.
                string[] directories = Directory.GetDirectories(Path.Combine(_directoryPath, FilesDirectory));
                foreach (string dir in directories)
                {
                    Directory.Delete(dir, true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not clear files directory");
            }

            // All rows are removed even when some directory deletes failed, because the first
            // failure ends the loop and the catch lets execution continue.
            await connection.ExecuteAsync("DELETE FROM files");
        }

        _logger.LogTrace("Cached files removed successfully");
    }

    public async Task ClearErrorCountersAsync()
    {
        _logger.LogTrace("Clearing error counters");

        using (var connection = GetConnection())
        {
            // After this every Modified row counts as never failed and becomes eligible on the
            // next RunAsync pass.
            await connection.ExecuteAsync("UPDATE files SET ErrorCount = 0, LastErrorTimestamp = NULL;");
        }
    }

    private SqliteConnection GetConnection()
    {
        string databasePath = Path.Combine(_directoryPath, DatabaseFileName);
        // Each call returns a new connection on the same database file, and every caller disposes
        // it with a using block.
        var connection = new SqliteConnection("Data Source=" + databasePath + ";");
        connection.Execute("PRAGMA synchronous = FULL;");
        return connection;
    }

    private void InitializeDatabase()
    {
        _logger.LogDebug("Initializing database...");

        using(var connection = GetConnection())
        {
            // Opened explicitly because a raw SqliteCommand, unlike the Dapper calls, needs an
            // open connection.
            connection.Open();

            var command = connection.CreateCommand();
            // IF NOT EXISTS leaves an existing table as it is, including any columns it may lack.
            command.CommandText = @"
                CREATE TABLE IF NOT EXISTS files (
                    Id TEXT PRIMARY KEY NOT NULL,
                    Status INTEGER NOT NULL,
                    DownloadUrl TEXT NOT NULL,
                    TelvaLixAssetId INTEGER,
                    TelvaLixVersion TEXT,
                    TelvaLixFileName TEXT,
                    ErrorCount INTEGER NOT NULL,
                    LastErrorTimestamp TEXT,
                    Md5Checksum TEXT NOT NULL
                );
            ";
            command.ExecuteNonQuery();

            _logger.LogDebug("Database initialized");
        }
    }

    private string GetAbsolutePath(LocalFileInfo file)
    {
        // Id and TelvaLixFileName are combined into a path. The check below throws if the resolved
        // path falls outside the files root, for example through ".." segments or a rooted name.
        // Every caller that builds a path goes through here, and it also creates the per-file
        // directory.
        string absolutePath = Path.Combine(_directoryPath, FilesDirectory, file.Id, file.TelvaLixFileName);

        string filesRoot = Path.GetFullPath(Path.Combine(_directoryPath, FilesDirectory));
        string fullPath = Path.GetFullPath(absolutePath);
        // The trailing separator stops a sibling such as <root>/files2/x from matching the
        // <root>/files prefix; the comparison is ordinal and therefore case-sensitive.
        string rootWithSeparator = filesRoot.EndsWith(Path.DirectorySeparatorChar) ? filesRoot : filesRoot + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(rootWithSeparator, StringComparison.Ordinal))
        {
            throw new ArgumentException("File path for " + file.Id + " is outside of the files directory");
        }

        // Creating the directory here means any method that builds a path, including reads and
        // deletes, leaves <root>/files/<Id> behind.
        Directory.CreateDirectory(Path.GetDirectoryName(absolutePath) ?? throw new ArgumentException("Could not obtain directory name for full path"));
        return absolutePath;
    }

    private async Task CheckAllFilesForModifications()
    {
        using (var connection = GetConnection())
        {
            // The full result is read before the loop, and DetectIfFileIsModifiedAsync opens its
            // own connection for each file.
            var files = await connection.QueryAsync<LocalFileInfo>("SELECT * FROM files");
            foreach (var file in files)
            {
                try
                {
                    // A failure for one file, such as a path rejected by GetAbsolutePath, is
                    // logged, and the scan continues with the next file.
                    await DetectIfFileIsModifiedAsync(GetAbsolutePath(file));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Could not check file {id} for modifications: {message}", file.Id, ex.Message ?? string.Empty);
                }
            }
        }
    }
}
