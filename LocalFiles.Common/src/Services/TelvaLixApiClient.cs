/*
 * Downloads and uploads asset files over HTTP through one static HttpClient that follows at most
 * two redirects. DownloadAsync sends a GET with the token in an Authentication header and returns
 * the response body as a stream. UploadAsync PUTs a stream to /asset_sync on the download URL's
 * scheme and host. It maps 409 to FileConflictException, other 4xx to ClientException, transport
 * failures to NoNetworkException and every other failure to UploadFileException. On success it
 * returns the new version from the reply.
 */
using System.Net;
using System.Net.Http.Json;
using LocalFiles.Common.Interfaces;
using LocalFiles.Common.Models;
using Microsoft.Extensions.Logging;

namespace LocalFiles.Common.Services;

public class TelvaLixApiClient : ITelvaLixApiClient
{
    private readonly ILogger<TelvaLixApiClient> _logger;
    /// <summary>
    /// The client is static, so every instance shares one connection pool.
    /// </summary>
    private static readonly HttpClient HttpClient = new HttpClient(
        new HttpClientHandler() { AllowAutoRedirect = true, MaxAutomaticRedirections = 2 }
    );

    public TelvaLixApiClient(ILogger<TelvaLixApiClient> logger)
    {
        _logger = logger;
    }

    public async Task<Stream> DownloadAsync(string url, string token)
    {
        try
        {
            _logger.LogTrace("Downloading {url}", url);
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Authentication", token);
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered.
            var response = await HttpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead
            );

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Failed to download {url}: {statusCode}",
                    url,
                    response.StatusCode
                );
                // The unread body would hold its pooled connection.
                response.Dispose();
                // The catch below rewraps this, so callers see DownloadFileException.
                throw new ApplicationException("Could not download file");
            }

            // The caller owns the returned stream and reads the body through it.
            return await response.Content.ReadAsStreamAsync();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Error while downloading {url}", url);
            // Every failure in the try block, including a failed status check, reaches callers as
            // DownloadFileException, with the cause as the inner exception.
            throw new DownloadFileException("Could not download file", e);
        }
    }

    public async Task<string> UploadAsync(
        Stream contents,
        string downloadUrl,
        int telvaLixAssetId,
        string version,
        string token
    )
    {
        _logger.LogTrace(
            "Uploading asset {telvaLixAssetId} with version {version}",
            telvaLixAssetId,
            version
        );
        try
        {
            var uploadUrl =
                new Uri(downloadUrl).GetLeftPart(UriPartial.Authority) + "/asset_sync";
            var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl);
            request.Headers.Add("Authentication", token);
            request.Headers.Add("VersionToken", version);
            // The body is sent from the stream's current position.
            request.Content = new StreamContent(contents);

            _logger.LogTrace(
                "Uploading changes to {uploadUrl} with {version}",
                uploadUrl,
                version
            );
            var response = await HttpClient.SendAsync(request);
            // 409 is tested first because it also lies inside the 4xx range checked below.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                // The conflict body is rebuilt as an OpenFileRequest with the server's details. A
                // null body makes the property access throw NullReferenceException, which ends as
                // UploadFileException.
                var conflict = await response.Content.ReadFromJsonAsync<OpenFileResponse>();
                throw new FileConflictException(
                    new OpenFileRequest(
                        conflict.Filename,
                        conflict.Url,
                        conflict.Token,
                        conflict.AssetId,
                        conflict.Version,
                        conflict.Checksum
                    ),
                    conflict.Message
                );
            }
            // This covers 400 to 499 except 409. For example, 403 with the body {"message":"x"}
            // becomes ClientException("x"), while a body that is not JSON throws and ends as
            // UploadFileException.
            if (response.StatusCode >= HttpStatusCode.BadRequest && response.StatusCode < HttpStatusCode.InternalServerError)
            {
                var error = await response.Content.ReadFromJsonAsync<Response>();
                throw new ClientException(error?.Message);
            }
            // Only codes of 500 and up, or redirects that were not followed, reach this check.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Failed to upload asset {telvaLixAssetId} with version {version}: {statusCode}",
                    telvaLixAssetId,
                    version,
                    response.StatusCode
                );
                throw new UploadFileException("Could not upload file");
            }

            var updatedAssetData = await response.Content.ReadFromJsonAsync<OpenFileRequest>();
            if (updatedAssetData == null)
            {
                throw new UploadFileException("No updated asset data returned!");
            }
            // Only Version is taken from the reply.
            return updatedAssetData.Version;
        }
        catch (UploadFileException)
        {
            // Exceptions already shaped above pass through unchanged, so the catch-all does not
            // wrap them again.
            throw;
        }
        catch (FileConflictException)
        {
            throw;
        }
        catch (HttpRequestException)
        {
            // Transport failures from the HTTP calls, such as a refused connection, become
            // NoNetworkException without an inner exception.
            throw new NoNetworkException();
        }
        catch (ClientException)
        {
            throw;
        }
        catch (Exception e)
        {
            _logger.LogWarning(
                e,
                "Error while uploading asset {telvaLixAssetId} with version {version}",
                telvaLixAssetId,
                version
            );
            // Anything else, such as a malformed download URL or JSON that cannot be parsed, is
            // logged and wrapped.
            throw new UploadFileException("Could not upload file", e);
        }
    }
}
