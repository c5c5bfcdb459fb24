/*
 * Holds the whitelisted domains; empty by default, so no origin matches.
 */
namespace LocalFiles.Common.Models;

public record RequestAuthorizationOptions
{
    public string[] WhitelistedDomains { get; set; } = [];
}
