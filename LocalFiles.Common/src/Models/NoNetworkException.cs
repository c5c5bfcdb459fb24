/*
 * Thrown when an upload fails at the HTTP transport level.
 */
namespace LocalFiles.Common.Models;

class NoNetworkException : ApplicationException { }
