/*
 * Defines the data shapes for a local file store: small response records, exception types that
 * carry a message and optional inner cause, an options record naming a storage directory, and a
 * mutable record tracking one downloadable file's identity, checksum, status and error history.
 */
using System;

namespace LocalFiles.Common.Models;

public record DefaultExtensionResponse(string Application);

public class DownloadFileException : System.ApplicationException
{
    public DownloadFileException(string message, Exception inner)
        : base(message, inner) { }
}
/// <summary>
/// Record equality compares every property, including Id, so two instances built from identical
/// constructor arguments are never equal.
/// </summary>
public record LocalFileInfo
{
    /// <summary>
    /// Parameterless constructor for materializers such as Dapper: it leaves Id and the other
    /// strings null, while Status still starts at WaitingForDownload and AbsolutePath empty.
    /// </summary>
    private LocalFileInfo() {}

    public LocalFileInfo(int telvaLixAssetId, string telvaLixFilename, string version, string downloadUrl
        , string md5Checksum)
    {
        // Each call generates a fresh GUID string, so repeated construction for one asset yields
        // distinct Ids.
        Id = Guid.NewGuid().ToString();
        TelvaLixAssetId = telvaLixAssetId;
        TelvaLixVersion = version;
        TelvaLixFileName = telvaLixFilename;
        DownloadUrl = downloadUrl;
        Md5Checksum = md5Checksum;
        Status = (int)LocalFileInfoStatus.WaitingForDownload;
    }

    public string Id { get; set; }
    public int Status { get; set; } = (int)LocalFileInfoStatus.WaitingForDownload;
    public string DownloadUrl { get; set; }
    public int TelvaLixAssetId { get; set; }
    public string TelvaLixVersion { get; set; }
    public string TelvaLixFileName { get; set; }
    public int ErrorCount { get; set; }
    public DateTimeOffset? LastErrorTimestamp { get; set; }
    public string Md5Checksum { get; set; }
    /// <summary>
    /// Starts empty rather than null, and neither constructor sets it.
    /// </summary>
    public string AbsolutePath { get; set; } = string.Empty;
}
public record LocalFileStorageOptions
{
    public string DirectoryPath { get; set; } = string.Empty;
}

public class OpenFileException : System.ApplicationException
{
    public OpenFileException(string message, Exception inner)
        : base(message, inner)
    { }
}

public class UploadFileException : System.ApplicationException
{
    public UploadFileException(string message)
        : base(message) { }

    public UploadFileException(string message, Exception inner)
        : base(message, inner) { }
}
public record VersionResponse(string Version);
