/*
 * Decides whether a URL's host equals a whitelisted domain or is a subdomain of one. Any parse
 * failure yields false.
 */
namespace LocalFiles.Common.Helpers;

public static class OriginWhitelistMatcher
{
    public static bool OriginMatches(string origin, IEnumerable<string> whitelistedDomains)
    {
        try
        {
            // A relative or malformed URL throws here and ends in false.
            var uri = new Uri(origin);
            foreach (var domain in whitelistedDomains)
            {
                // For "example.com", the host "a.example.com" matches through ".example.com" but
                // "badexample.com" does not. A domain written as ".example.com" matches only
                // subdomains.
                var domainSuffix = domain.StartsWith('.') ? domain : "." + domain;
                if (uri.Host == domain || uri.Host.EndsWith(domainSuffix))
                {
                    return true;
                }
            }
        }
        catch
        {
            // no-op
        }
        
        return false;
    }
}
