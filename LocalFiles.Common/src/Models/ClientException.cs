/*
 * Carries the server's message from a 4xx upload reply in ServerMessage.
 */
namespace LocalFiles.Common.Models;

class ClientException(string? message) : ApplicationException
{
    public string? ServerMessage { get; set; } = message;
}
