// A plain stand-in for macOS's Foundation framework, which runs on macOS only: just the members
// that LocalFiles.Mac and the login helper call, so that they build and run elsewhere.
using System.Text;
using System.Xml.Linq;

namespace Foundation;

[AttributeUsage(AttributeTargets.Class)]
public sealed class RegisterAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class ExportAttribute(string selector) : Attribute
{
    public string Selector { get; } = selector;
}

public class NSObject
{
    public void BeginInvokeOnMainThread(Action action) => CoreFoundation.DispatchQueue.MainQueue.DispatchAsync(action);
}

public class NSNotification : NSObject
{
}

public class NSString(string value) : NSObject
{
    private readonly string _value = value;

    public NSString DeleteLastPathComponent() => new(Path.GetDirectoryName(_value.TrimEnd('/')) ?? "/");

    public static implicit operator string(NSString value) => value._value;

    public override string ToString() => _value;

    public override bool Equals(object? obj) => obj is NSString other && other._value == _value;

    public override int GetHashCode() => _value.GetHashCode();
}

public class NSData : NSObject
{
    private readonly byte[] _bytes;

    private NSData(byte[] bytes)
    {
        _bytes = bytes;
    }

    public static NSData FromArray(byte[] bytes) => new(bytes);

    internal byte[] ToArray() => _bytes;

    public override string ToString() => Encoding.UTF8.GetString(_bytes);
}

public class NSDictionary : NSObject
{
    private readonly Dictionary<NSObject, NSObject> _items = new();

    internal NSDictionary()
    {
    }

    public NSDictionary(object key, object value)
    {
        Add(key, value);
    }

    internal void Add(object key, object value) => _items[Wrap(key)] = Wrap(value);

    public bool TryGetValue(NSObject key, out NSObject value) => _items.TryGetValue(key, out value!);

    private static NSObject Wrap(object value) => value as NSObject ?? new NSString(value.ToString() ?? string.Empty);
}

public class NSUrl(string url) : NSObject
{
    private readonly Uri _uri = new(url);

    internal static NSUrl FromPath(string path) => new(new Uri(path).AbsoluteUri);

    public string? Path => _uri.IsFile ? _uri.LocalPath : _uri.AbsolutePath;

    public override string ToString() => _uri.AbsoluteUri;
}

public class NSFileManager : NSObject
{
    public static NSFileManager DefaultManager { get; } = new();

    internal static string HomePath =>
        Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public NSUrl GetHomeDirectoryForCurrentUser() => NSUrl.FromPath(HomePath);
}

/// <summary>
/// A bundle is the folder two levels above an executable in Contents/MacOS, else the app's base
/// folder; its Contents/Info.plist names it. A desktop entry (.desktop file) stands for another
/// program's bundle.
/// </summary>
public class NSBundle : NSObject
{
    private NSBundle(string path, NSDictionary info)
    {
        BundlePath = path;
        InfoDictionary = info;
    }

    /// <summary>
    /// InfoDictionary is empty here, while macOS fills the main bundle's from its Info.plist.
    /// </summary>
    public static NSBundle MainBundle { get; } = new(BundleOf(AppContext.BaseDirectory), new NSDictionary());

    public string BundlePath { get; }

    public NSDictionary InfoDictionary { get; }

    /// <summary>
    /// Reads a desktop entry's Name= line as CFBundleName and throws when the file is missing,
    /// whereas macOS gives null for a URL that holds no bundle.
    /// </summary>
    public static NSBundle FromUrl(NSUrl url)
    {
        var info = new NSDictionary();
        var name = File.ReadLines(url.Path!).FirstOrDefault(line => line.StartsWith("Name="));
        if (name != null)
        {
            info.Add("CFBundleName", name["Name=".Length..]);
        }
        return new NSBundle(url.Path!, info);
    }

    internal static string BundleOf(string executableFolder)
    {
        var folder = Path.TrimEndingDirectorySeparator(executableFolder);
        return folder.EndsWith("/Contents/MacOS") ? Path.GetDirectoryName(Path.GetDirectoryName(folder))! : folder;
    }

    internal static string? BundleIdentifierOf(string bundlePath)
    {
        var plist = Path.Combine(bundlePath, "Contents", "Info.plist");
        if (!File.Exists(plist))
        {
            return null;
        }
        var key = XDocument.Load(plist).Descendants("key").FirstOrDefault(k => k.Value == "CFBundleIdentifier");
        return key?.ElementsAfterSelf().FirstOrDefault()?.Value;
    }
}
