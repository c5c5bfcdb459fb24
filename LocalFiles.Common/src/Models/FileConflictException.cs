/*
 * Carries the server's current file details as an open request, plus its message.
 */
namespace LocalFiles.Common.Models;

public class FileConflictException(OpenFileRequest fileRequest, string? message)
    : ApplicationException
{
    public OpenFileRequest FileRequest { get; set; } = fileRequest;
    public string? ServerMessage { get; set; } = message;
}
