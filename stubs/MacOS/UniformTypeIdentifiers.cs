// A plain stand-in for macOS's UniformTypeIdentifiers framework, which runs on macOS only: just the
// members that LocalFiles.Mac calls. A type is the MIME type that /etc/mime.types lists for an
// extension.
namespace UniformTypeIdentifiers;

public class UTType
{
    private const string MimeTypesPath = "/etc/mime.types";

    private UTType(string mimeType)
    {
        Description = mimeType;
    }

    public string Description { get; }

    public static UTType? CreateFromExtension(string extension)
    {
        if (!File.Exists(MimeTypesPath))
        {
            return null;
        }
        var fields = File.ReadLines(MimeTypesPath)
            .Where(line => !line.StartsWith('#'))
            .Select(line => line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(f => f.Skip(1).Contains(extension, StringComparer.OrdinalIgnoreCase));
        return fields == null ? null : new UTType(fields[0]);
    }
}
