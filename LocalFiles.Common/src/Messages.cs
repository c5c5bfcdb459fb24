/*
 * Defines the message records exchanged as JSON: requests derived from WorkItem describe jobs, and
 * Response-derived records carry results with a message. Each positional parameter is redeclared
 * as an init property set from that parameter, so the JsonPropertyName attribute sits on the
 * property that serialization uses.
 */
using System;
using System.Text.Json.Serialization;
using LocalFiles.Common.Models;

namespace LocalFiles.Common;

/// <summary>
/// Empty base type that lets open and upload requests be handled as one kind of work item.
/// </summary>
public abstract record WorkItem
{

}
public record Response(string Message)
{
    [JsonPropertyName("message")]
    public string Message { get; init; } = Message;
}
/// <summary>
/// Carries the same six file fields as OpenFileRequest, plus the message passed to the Response
/// base.
/// </summary>
public record OpenFileResponse(
    string Filename,
    string Url,
    string Token,
    int AssetId,
    string Version,
    string Checksum,
    string Message) : Response(Message)
{
    [JsonPropertyName("filename")]
    public string Filename { get; init; } = Filename;
    [JsonPropertyName("url")]
    public string Url { get; init; } = Url;
    [JsonPropertyName("token")]
    public string Token { get; init; } = Token;
    [JsonPropertyName("asset_id")]
    public int AssetId { get; init; } = AssetId;
    /// <summary>
    /// Serialized under "version_token", not "version", in both the request and the response.
    /// </summary>
    [JsonPropertyName("version_token")]
    public string Version { get; init; } = Version;
    [JsonPropertyName("checksum")]
    public string Checksum { get; init; } = Checksum;
}

public record OpenFileRequest(
    string Filename,
    string Url,
    string Token,
    int AssetId,
    string Version,
    string Checksum) : WorkItem
{
    [JsonPropertyName("filename")]
    public string Filename { get; init; } = Filename;
    [JsonPropertyName("url")]
    public string Url { get; init; } = Url;
    [JsonPropertyName("token")]
    public string Token { get; init; } = Token;
    [JsonPropertyName("asset_id")]
    public int AssetId { get; init; } = AssetId;
    [JsonPropertyName("version_token")]
    public string Version { get; init; } = Version;
    [JsonPropertyName("checksum")]
    public string Checksum { get; init; } = Checksum;
}
/// <summary>
/// Unlike the other records, LocalFile has no JsonPropertyName, so its JSON name follows the
/// serializer options.
/// </summary>
public record UploadFileRequest(LocalFileInfo LocalFile) : WorkItem
{
    public LocalFileInfo LocalFile { get; init; } = LocalFile;
}
