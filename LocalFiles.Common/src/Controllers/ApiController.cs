/*
 * Serves an HTTP API routed under the controller name, with a ping, a fixed version status, a
 * default-application lookup per file extension and a download endpoint. The lookup is delegated
 * to IDefaultApplication. The download endpoint first checks the host of the requested file URL
 * against the configured whitelisted domains through OriginWhitelistMatcher and returns 401 on a
 * mismatch. Otherwise it hands the request to MessagingBus.
 */
using Microsoft.AspNetCore.Mvc;

using LocalFiles.Common.Interfaces;
using LocalFiles.Common.Models;
using LocalFiles.Common.Helpers;
using Microsoft.Extensions.Options;

namespace LocalFiles.Common.Controllers;

[ApiController]
[Route("[controller]")]
public class ApiController : Controller
{
    private readonly ILogger<ApiController> _logger;
    private readonly IDefaultApplication _defaultApplication;
    private readonly RequestAuthorizationOptions _options;

    public ApiController(
        IDefaultApplication defaultApplication,
        IOptions<RequestAuthorizationOptions> options,
        ILogger<ApiController> logger
    )
    {
        _defaultApplication = defaultApplication;
        _options = options.Value;
        _logger = logger;
    }

    [HttpGet]
    [Route("ping")]
    public async Task<string> Ping()
    {
        return await Task.FromResult("Pong :)");
    }

    [HttpGet]
    [Route("status")]
    public IActionResult Status()
    {
        _logger.LogDebug("Status requested");
        // The version string is fixed here.
        return Ok(new VersionResponse("1.1.0"));
    }

    [HttpGet]
    [Route("default-application/{extension}")]
    public IActionResult DefaultApplication(string extension)
    {
        _logger.LogDebug("Default application requested for {extension}", extension);
        var app = _defaultApplication.GetDefaultApplicationForExtension(extension);
        if (app == null)
        {
            // A null lookup result becomes 404 with a plain text body.
            return NotFound("No default application for extension");
        }
        return Ok(new DefaultExtensionResponse(app));
    }

    [HttpPost]
    [Route("[action]")]
    public async Task<IActionResult> Download([FromBody] OpenFileRequest downloadFile)
    {
        _logger.LogInformation("Received open file request for {file}", downloadFile.Url);
        // This checks the host of the file URL, not the request's Origin header, so a file on a
        // domain that is not whitelisted gets 401.
        if (!OriginWhitelistMatcher.OriginMatches(downloadFile.Url, _options.WhitelistedDomains))
        {
            _logger.LogWarning("Origin {origin} is not whitelisted", downloadFile.Url);
            return Unauthorized();
        }
        // The 200 below is sent once the hand-off completes and carries no result of the file
        // operation.
        await MessagingBus.AddWorkItemAsync(downloadFile);
        
        return Ok();
    }
}
