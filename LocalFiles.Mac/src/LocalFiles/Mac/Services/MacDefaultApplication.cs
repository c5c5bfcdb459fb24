/*
 * Looks up which application macOS would open for a file extension and returns a readable name for
 * it. The extension is mapped to a uniform type, Launch Services gives the default application's
 * URL for that type, and the name is read from that application's bundle info dictionary. Null is
 * returned whenever one of these steps finds nothing.
 */
using LocalFiles.Common.Interfaces;
using Microsoft.Extensions.Logging;
using Foundation;
using CoreServices;
using UniformTypeIdentifiers;

namespace LocalFiles.Mac.Services;

public class MacDefaultApplication : IDefaultApplication
{
    private readonly ILogger<MacDefaultApplication> _logger;

    public MacDefaultApplication(ILogger<MacDefaultApplication> logger)
    {
        _logger = logger;
    }

    public string GetDefaultApplicationForExtension(string extension)
    {
        _logger.LogDebug("Retrieving default application for {extension}...", extension);

        var uti = UTType.CreateFromExtension(extension);

        if (uti is null)
        {
            _logger.LogInformation("No UTI found for {extension}", extension);
            return null;
        }

        // LSRoles.All asks for a handler registered in any role, not only an editor or only a
        // viewer.
        var url = LaunchServices.GetDefaultApplicationUrlForContentType(uti.Description, LSRoles.All);

        if (url == null)
        {
            _logger.LogInformation("No default application found for {extension}", extension);
            return null;
        }
        
        var bundle = NSBundle.FromUrl(url);
        var info = bundle.InfoDictionary;
        // Keys are tried in a fixed order, from most to least readable: display name, bundle name,
        // executable name, then bundle identifier. The first key present wins, so a bundle with
        // only CFBundleName and CFBundleIdentifier yields the bundle name.
        if (info.TryGetValue(new NSString("CFBundleDisplayName"), out NSObject displayName)) {
            _logger.LogDebug("Returning display name {application} for {extension}", displayName.ToString(), extension);
            return displayName.ToString();
        }
        if (info.TryGetValue(new NSString("CFBundleName"), out NSObject bundleName)) {
            _logger.LogDebug("Returning bundle name {application} for {extension}", bundleName.ToString(), extension);
            return bundleName.ToString();
        }
        if (info.TryGetValue(new NSString("CFBundleExecutable"), out NSObject exe)) {
            _logger.LogDebug("Returning bundle identifier {application} for {extension}", exe.ToString(), extension);
            return exe.ToString();
        }
        if (info.TryGetValue(new NSString("CFBundleIdentifier"), out NSObject bundleId)) {
            _logger.LogDebug("Returning bundle identifier {application} for {extension}", bundleId.ToString(), extension);
            return bundleId.ToString();
        }

        _logger.LogDebug("No application name found for {extension}", extension);
        return null;
    }
}
