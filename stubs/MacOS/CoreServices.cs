// A plain stand-in for macOS's CoreServices (Launch Services), which runs on macOS only: just the
// member that LocalFiles.Mac calls. The default program for a MIME type is the desktop entry that
// the freedesktop mimeapps.list files name, the user's first.
using Foundation;

namespace CoreServices;

public enum LSRoles : uint
{
    All = 0xFFFFFFFF,
}

public static class LaunchServices
{
    public static NSUrl? GetDefaultApplicationUrlForContentType(string contentType, LSRoles roles)
    {
        var home = NSFileManager.HomePath;
        string[] applicationFolders = [Path.Combine(home, ".local", "share", "applications"), "/usr/share/applications"];
        foreach (var list in new[] { Path.Combine(home, ".config", "mimeapps.list"), "/usr/share/applications/mimeapps.list" })
        {
            if (!File.Exists(list))
            {
                continue;
            }
            var section = string.Empty;
            foreach (var line in File.ReadLines(list).Select(l => l.Trim()))
            {
                if (line.StartsWith('['))
                {
                    section = line;
                }
                else if (section == "[Default Applications]" && line.StartsWith(contentType + "="))
                {
                    var entries = line[(contentType.Length + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    var entry = entries.SelectMany(e => applicationFolders.Select(folder => Path.Combine(folder, e))).FirstOrDefault(File.Exists);
                    if (entry != null)
                    {
                        return NSUrl.FromPath(entry);
                    }
                }
            }
        }
        return null;
    }
}
