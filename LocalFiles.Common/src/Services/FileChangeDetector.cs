using LocalFiles.Common.Interfaces;
using LocalFiles.Common.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LocalFiles.Common.Services;

/// <summary>
/// Watches the file system for changed files.
/// </summary>
public class FileChangeDetector
{
    private readonly string _directoryToWatch;

    private readonly ILogger<FileChangeDetector> _logger;

    private readonly ILocalFileStorage _localFileStorage;

    private IDictionary<string, DateTime> _modifiedFilesDebounceCache =
        new System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>();

    public FileChangeDetector(
        IOptions<LocalFileStorageOptions> options,
        ILocalFileStorage localFileStorage,
        ILogger<FileChangeDetector> logger)
    {
        // Only the "files" subfolder of the storage directory is watched, including all
        // subdirectories.
        this._directoryToWatch = Path.Combine(options.Value.DirectoryPath, "files");
        this._localFileStorage = localFileStorage;
        this._logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_directoryToWatch);

        return Task.Run(() => Run(cancellationToken));
    }

    private async Task Run(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting...");

        using (var watcher = new FileSystemWatcher(_directoryToWatch))
        {
            /* https://docs.microsoft.com/en-us/windows/desktop/fileio/obtaining-directory-change-notifications
             *
             * Note that when you’re watching a network drive, use the FILE_NOTIFY_CHANGE_LAST_WRITE flag
             * instead of the FILE_NOTIFY_CHANGE_SIZE flag. A write to a file on a network drive won’t
             * necessarily result in a change in allocation size, which is what the file system on the
             * server uses to determine if a file has changed.Using the FILE_NOTIFY_CHANGE_LAST_WRITE
             * flag ensures that notifications work for network drives on all operating system versions.
             *
             * Also, changes to file date and time stamps does not seem to always change FILE_NOTIFY_CHANGE_LAST_WRITE
             */
            watcher.NotifyFilter = NotifyFilters.FileName |
                                   NotifyFilters.Attributes |
                                   NotifyFilters.Size |
                                   NotifyFilters.LastWrite |
                                   NotifyFilters.CreationTime;
            // 64 KB buffer reduces lost events during bursts; overflow is reported through
            // OnError.
            watcher.InternalBufferSize = 65536;

            // Add event handlers.
            watcher.Created += OnChanged;
            watcher.Changed += OnChanged;
            watcher.Renamed += OnRenamed;
            watcher.Deleted += OnDeleted;
            watcher.Error += OnError;

            watcher.IncludeSubdirectories = true;
            watcher.EnableRaisingEvents = true;

            while (!cancellationToken.IsCancellationRequested)
            {
                var time = DateTime.UtcNow;

                // Enumerating a ConcurrentDictionary while handlers add entries is allowed and
                // does not throw.
                foreach (var file in _modifiedFilesDebounceCache.Keys)
                {
                    // TryGetValue guards against a key removed since the key snapshot was taken.
                    if (_modifiedFilesDebounceCache.TryGetValue(file, out var fileLastModified))
                    {
                        // if any file was modified more than a second ago
                        if ((time - fileLastModified) > TimeSpan.FromSeconds(1))
                        {
                            
                            // Removed before the check so events during the check queue a fresh
                            // pass.
                            _modifiedFilesDebounceCache.Remove(file);
                            await _localFileStorage.DetectIfFileIsModifiedAsync(file);
                        }
                    }

                }

                try
                {
                    // Polls once per second; worst case a change is checked about two seconds
                    // after the last event.
                    await Task.Delay(1000, cancellationToken);
                }
                catch(TaskCanceledException)
                {
                    break;
                }
            }

            _logger.LogInformation("Cancellation requested");
        }
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        _logger.LogWarning(e.GetException(), "File system watcher error");
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        var absolutePath = Path.GetFullPath(e.FullPath);
        _logger.LogTrace("File changed: {absolutePath}", absolutePath);
        // TryAdd keeps the first event time, so the one-second window counts from the first event,
        // not the last.
        _modifiedFilesDebounceCache.TryAdd(absolutePath, DateTime.UtcNow);
    }

    private void OnRenamed(object sender, FileSystemEventArgs e)
    {
        var absolutePath = Path.GetFullPath(e.FullPath);
        _logger.LogTrace("File renamed: {absolutePath}", absolutePath);
        // A rename is treated as a change to the new path; the old path is not tracked.
        _modifiedFilesDebounceCache.TryAdd(absolutePath, DateTime.UtcNow);
    }

    private void OnDeleted(object sender, FileSystemEventArgs e)
    {
        var absolutePath = Path.GetFullPath(e.FullPath);
        // Deletions are only logged; no check is queued for a removed file.
        _logger.LogTrace("File deleted: {absolutePath}", absolutePath);
    }
}
