/*
 * ASP.NET Core middleware that passes a request on only when its Origin header names a whitelisted
 * host, using the same matcher as the download endpoint. A request with no Origin header, an empty
 * first value or a host that does not match stops here with 403 and an empty body, and later
 * handlers never run. UseCustomAuthorization registers the middleware in the pipeline, and its
 * position there decides which handlers it guards.
 */
using LocalFiles.Common.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace LocalFiles.Common.Helpers;

public class CustomAuthorizationMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<CustomAuthorizationMiddleware> _logger;
    private readonly RequestAuthorizationOptions _options;

    public CustomAuthorizationMiddleware(
        RequestDelegate next,
        IOptions<RequestAuthorizationOptions> options,
        ILogger<CustomAuthorizationMiddleware> logger
    )
    {
        _next = next;
        _logger = logger;
        _options = options.Value;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        _logger.LogTrace("Checking request headers...");
        if (context.Request.Headers.TryGetValue("Origin", out var origin))
        {
            // Only the first Origin value is checked, and any others are ignored.
            var originLink = origin.First();
            if (originLink != null && OriginWhitelistMatcher.OriginMatches(originLink, _options.WhitelistedDomains))
            {
                await _next(context);
                return;
            }
        }
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
    }
}

// Extension method used to add the middleware to the HTTP request pipeline.
public static class CustomAuthorizationMiddlewareExtensions
{
    public static IApplicationBuilder UseCustomAuthorization(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<CustomAuthorizationMiddleware>();
    }
}
