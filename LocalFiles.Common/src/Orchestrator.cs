/*
 * Runs a background loop that takes work items from MessagingBus one at a time and dispatches them
 * by type. Open requests register the file in local storage, store its token, download it unless
 * already synchronized, and launch it through the shell; upload requests send changed content back
 * with the stored token and record the returned version. The open and upload paths set the bus
 * state to Processing and back to Idle in a finally block, while a cache clear only publishes
 * Idle. The _networkIsNotAvailable flag is shared across items, so only the first offline failure
 * in a row notifies the user. Nothing is processed until StartAsync is called.
 */
using LocalFiles.Common.Interfaces;
using LocalFiles.Common.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace LocalFiles.Common;

/// <summary>
/// Orchestrates WorkItem requests.
/// </summary>
public class Orchestrator
{
    private readonly ILocalFileStorage _localFileStorage;

    private readonly ISecureTokenStorage _secureTokenStorage;

    private readonly ITelvaLixApiClient _telvaLixApiClient;

    private readonly INotificationService _notifications;

    private readonly IStringLocalizer<Localization> _localizer;

    private readonly ILogger<Orchestrator> _logger;

    /// <summary>
    /// Empty by default; the constructor replaces it with the configured BlacklistedExtensions
    /// list, or an empty list when that section is missing.
    /// </summary>
    private readonly IEnumerable<string> _extensionsBlacklist = [];

    /// <summary>
    /// Remembers across work items that the last upload failed with NoNetworkException, so later
    /// offline failures stay silent and the upload notice is skipped.
    /// </summary>
    private bool _networkIsNotAvailable = false;

    public Orchestrator(
        IConfiguration configuration,
        ILocalFileStorage localFileStorage,
        ISecureTokenStorage secureTokenStorage,
        ITelvaLixApiClient telvaLixServerClient,
        INotificationService notifications,
        IStringLocalizer<Localization> stringLocalizer,
        ILogger<Orchestrator> logger)
    {
        _extensionsBlacklist = configuration.GetSection("BlacklistedExtensions").Get<IEnumerable<string>>() ?? [];
                _localFileStorage = localFileStorage;
        _secureTokenStorage = secureTokenStorage;
        _telvaLixApiClient = telvaLixServerClient;
        _notifications = notifications;
        _localizer = stringLocalizer;
        _logger = logger;
    }

    /// <summary>
    /// The returned task completes only when the loop ends on cancellation.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Starting...");

        return Task.Run(() => RunAsync(cancellationToken));
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Items are handled strictly one after another; a failing item is logged and the loop goes
        // on, while cancellation during the channel read ends it.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Wait for application WorkItem
                var workItem = await MessagingBus.GetWorkItemAsync(cancellationToken);

                await ProcessWorkItemAsync(workItem);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Cancellation requested");
                break;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Error while processing work item");
            }
        }
    }

    private async Task ProcessWorkItemAsync(WorkItem workItem)
    {
        _logger.LogInformation("Got work item");

        switch (workItem)
        {
            case OpenFileRequest openFileRequest:
                await DownloadAndOpenFileAsync(openFileRequest);
                break;
            case UploadFileRequest uploadFileRequest:
                await UploadFileAsync(uploadFileRequest.LocalFile);
                break;
            case ManualSynchronizationRequest:
                {
                    // Resetting the flag means the next offline failure is announced again.
                    _networkIsNotAvailable = false;
                    await _localFileStorage.ClearErrorCountersAsync();
                    _notifications.ShowNotification(_localizer["Manual synchronization request triggered."], true);
                    break;
                }
                case ClearLocalCacheRequest:
                {
                    // File storage is cleared before token storage, then Idle is published so
                    // listeners see the app settled after the wipe.
                    _networkIsNotAvailable = false;
                    await _localFileStorage.ClearLocalCacheAsync();
                    await _secureTokenStorage.ClearLocalCacheAsync();
                    await MessagingBus.SetApplicationStateAsync(ApplicationState.Idle);
                        break;
                }
                // Also reached for a null item, since type patterns never match null; RunAsync
                // logs the exception and keeps looping.
                default:
                    throw new Exception("Unhandled work item type!");
        }
    }

    private async Task DownloadAndOpenFileAsync(OpenFileRequest openFileRequest)
    {
        _logger.LogDebug("Setting state to {state}", ApplicationState.Processing);
        await MessagingBus.SetApplicationStateAsync(ApplicationState.Processing);

        _notifications.ShowNotification(_localizer["Opening requested file..."], true);

        // Declared outside the try so the generic catch can remove an entry that was registered
        // before the failure.
        LocalFileInfo? localFileInfo = null;
        try
        {
            localFileInfo = await _localFileStorage.InitFileAsync(
                openFileRequest.AssetId,
                openFileRequest.Filename,
                openFileRequest.Version,
                openFileRequest.Url,
                openFileRequest.Checksum);

            // Stored before the download so later uploads of this file can fetch the token by its
            // id.
            await _secureTokenStorage.StoreTokenForFileAsync(localFileInfo.Id, openFileRequest.Token);

            // A synchronized copy is opened as is; any other status downloads the content and
            // writes it into the entry first.
            if (localFileInfo.Status == (int)LocalFileInfoStatus.Synchronized)
            {
                OpenFile(localFileInfo.AbsolutePath);
            }
            else
            {
                using (var stream = await _telvaLixApiClient.DownloadAsync(openFileRequest.Url, openFileRequest.Token))
                {
                    await _localFileStorage.WriteAsync(localFileInfo.Id, stream);
                }

                OpenFile(localFileInfo.AbsolutePath);
            }
        }
        catch (OpenFileException e)
        {
            // OpenFileException comes from OpenFile, so the download already succeeded and the
            // local entry is kept.
            _notifications.ShowNotification(_localizer["Could not open the requested file. Please try again."], false);
            _logger.LogWarning(e, "Could not open the file!");
        }
        catch(Exception e)
        {
            // Any other failure (init, token storage, download or write) deletes the entry by id,
            // but only if InitFileAsync returned one.
            _notifications.ShowNotification(_localizer["Could not download the requested file. Please try again."], false);
            _logger.LogWarning(e, "Could not download the file!");
            if (localFileInfo != null)
            {
                await _localFileStorage.DeleteFileAsync(localFileInfo.Id);
            }
        }
        finally
        {
            _logger.LogDebug("Setting state to {state}", ApplicationState.Idle);
            // Idle is published on every path, including both catches.
            await MessagingBus.SetApplicationStateAsync(ApplicationState.Idle);
        }
    }

    private async Task UploadFileAsync(LocalFileInfo localFileInfo)
    {
        _logger.LogDebug("Upload file request");

        // Load the latest info
        var fileInfo = await _localFileStorage.GetFileInfoAsync(localFileInfo.Id);

        // The request carries an earlier snapshot; if the file is gone or already synchronized,
        // the call ends without changing state or notifying anyone.
        if (fileInfo == null || fileInfo.Status == (int)LocalFileInfoStatus.Synchronized)
        {
            _logger.LogTrace("File {id} does not need to be uploaded!", localFileInfo.Id);
            return;
        }

        // While offline, retries run without the upload notice.
        if (!_networkIsNotAvailable)
        {
            _notifications.ShowNotification(_localizer["Uploading changes to TelvaLix..."], true);
        }

        _logger.LogDebug("Setting state to {state}", ApplicationState.Processing);
        await MessagingBus.SetApplicationStateAsync(ApplicationState.Processing);

        try
        {
            // The token saved by DownloadAndOpenFileAsync when the file was first opened.
            var token = await _secureTokenStorage.GetTokenForFileAsync(fileInfo.Id);

            string newTelvaLixVersion;

            using (var fileContentStream = await _localFileStorage.ReadAsync(fileInfo.Id))
            {
                // The version the local copy was based on goes along with the content, and the
                // returned string becomes the file's new version.
                newTelvaLixVersion = await _telvaLixApiClient.UploadAsync(
                    fileContentStream,
                    fileInfo.DownloadUrl,
                    fileInfo.TelvaLixAssetId,
                    fileInfo.TelvaLixVersion,
                    token);
            }

            // Reaching the server proves connectivity, so offline notices are enabled again.
            _networkIsNotAvailable = false;

            // Records the new version as the current one so the next upload is based on it.
            await _localFileStorage.UpdateVersionAsync(fileInfo.Id, newTelvaLixVersion, fileInfo.Md5Checksum);

            _notifications.ShowNotification(_localizer["File {0} was successfully uploaded to TelvaLix.", fileInfo.TelvaLixFileName], false);
        }
        catch (FileConflictException fileConflictException)
        {
            _networkIsNotAvailable = false;
            _logger.LogWarning(fileConflictException, "File conflict was detected");
            
            // A message supplied by the server takes precedence over the localized default.
            var message = fileConflictException.ServerMessage ?? _localizer[
                "A newer version of the file was already present in the TelvaLix web app and your file was saved as \"{0}\". Close this window and re-open file to get the latest changes.",
                fileConflictException.FileRequest.Filename];

            await _localFileStorage.MarkFileAsConflictedAsync(fileInfo.Id);

            await _notifications.ShowAlertAsync(_localizer["File conflict detected"], message);
        }
        catch (NoNetworkException networkException)
        {
            _logger.LogWarning(networkException, "Network is not availble");

            // Only the first offline failure in a row notifies; unlike the generic catch, no error
            // is recorded. Returning still runs the finally block, so the state goes back to Idle.
            if (_networkIsNotAvailable)
            {
                // We already know that network connectivity is lost. No need to notify the user again.
                return;
            }
            
            _networkIsNotAvailable = true;

            _notifications.ShowNotification(
                _localizer["File \"{0}\" cannot be saved because you are not connected to the internet. The file will be saved to TelvaLix when network connectivity is restored.", fileInfo.TelvaLixFileName],
                false);
        }
        catch (ClientException clientException)
        {
            _networkIsNotAvailable = false;
            _logger.LogWarning(clientException, "Client error");
            
            var message = clientException.ServerMessage ?? _localizer["Could not synchronize changes to TelvaLix.", fileInfo.TelvaLixFileName];

            // Backup the file if there is a change between the two versions locally and remotely
            _localFileStorage.CreateBackup(fileInfo);
            // The backup is taken before the entry is flagged as conflicted.
            await _localFileStorage.MarkFileAsConflictedAsync(fileInfo.Id);
            // The same message is shown twice: as a notification and as an awaited alert.
            _notifications.ShowNotification(message, false);
            await _notifications.ShowAlertAsync(_localizer["Client error"], message);
        }
        catch (Exception e)
        {
            // Unexpected failures are not marked as conflicts; the entry keeps its status and gets
            // an error recorded instead.
            _networkIsNotAvailable = false;
            _logger.LogWarning(e, "Could not upload the file!");
            _notifications.ShowNotification(
                _localizer["Could not synchronize changes to TelvaLix."],
                false);

            // We will retry uploading the file up to a number of times.
            await _localFileStorage.AddErrorAsync(fileInfo.Id);
        }
        finally
        {
            _logger.LogDebug("Setting state to {state}", ApplicationState.Idle);
            await MessagingBus.SetApplicationStateAsync(ApplicationState.Idle);
        }
    }

    private void OpenFile(string absolutePath)
    {
        // The leading dot is stripped so the bare extension is compared; for example,
        // "archive.tar.gz" yields only "gz".
        var fileExtension = Path.GetExtension(absolutePath).TrimStart('.');

        // Files without an extension are refused as well; the comparison ignores case.
        if (string.IsNullOrWhiteSpace(fileExtension) || _extensionsBlacklist.Contains(fileExtension, StringComparer.OrdinalIgnoreCase))
        {
            // A refused file is only reported; no exception is thrown, so DownloadAndOpenFileAsync
            // treats this as success and keeps the file.
            _logger.LogInformation("Extension {extension} is blacklisted", fileExtension);
            _notifications.ShowNotification(
                _localizer["Opening files with extension .{0} is not supported.", fileExtension], 
                false);
            return;
        }
        try
        {
            using var proc = new System.Diagnostics.Process();
            // With UseShellExecute the path itself is handed to the shell, which opens it with the
            // application associated with the file type; the started process is not waited on.
            proc.StartInfo = new System.Diagnostics.ProcessStartInfo(absolutePath) { UseShellExecute = true };
            proc.Start();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Could not open file {absolutePath}", absolutePath);
            // Wrapping the error lets DownloadAndOpenFileAsync tell a launch failure apart from a
            // download failure and keep the downloaded file.
            throw new OpenFileException("Could not open file", e);
        }
    }
}

/// <summary>
/// Having a class prefix simplifies having localized project.
/// </summary>
public class Localization
{

}
