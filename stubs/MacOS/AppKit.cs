// A plain stand-in for macOS's AppKit framework, which runs on macOS only: just the members that
// LocalFiles.Mac and the login helper call. What AppKit would draw is printed on standard output
// instead: the status item's image, its menu once the app has launched, alerts and notifications.
// A menu item is clicked by typing its title on standard input.
using System.Diagnostics;
using System.Reflection;
using CoreFoundation;
using Foundation;
using ObjCRuntime;

namespace AppKit;

/// <summary>
/// Does nothing here, whereas in Xamarin.Mac Init has to run before any other AppKit call.
/// </summary>
public class NSApplication : NSObject
{
    private static NSApplicationDelegate? _delegate;
    private static volatile bool _terminated;

    public static NSApplication SharedApplication { get; } = new();

    public static void Init()
    {
    }

    /// <summary>
    /// Creates the entry assembly's AppDelegate, launches it, then runs the main queue on this
    /// thread until Terminate.
    /// </summary>
    public static void Main(string[] args)
    {
        var delegateType = Assembly.GetEntryAssembly()!.GetTypes()
            .First(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == "AppDelegate");
        _delegate = (NSApplicationDelegate)Activator.CreateInstance(delegateType)!;
        _delegate.DidFinishLaunching(new NSNotification());

        foreach (var item in NSStatusBar.SystemStatusBar.Items.Where(i => i.Menu != null))
        {
            Console.WriteLine("status item menu: " + string.Join(" | ", item.Menu!.Items.Select(i => i.Title)));
        }

        new Thread(ReadClicks) { IsBackground = true }.Start();
        DispatchQueue.MainQueue.Run(() => _terminated);
    }

    /// <summary>
    /// AppKit's terminate asks the delegate whether to quit and then ends the process without
    /// returning; here the sender is ignored, and the empty action wakes the queue's blocking Take
    /// so that Run sees the flag.
    /// </summary>
    public void Terminate(NSObject sender)
    {
        _delegate?.WillTerminate(new NSNotification());
        _terminated = true;
        DispatchQueue.MainQueue.DispatchAsync(() => { });
    }

    private static void ReadClicks()
    {
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            var title = line.Trim();
            DispatchQueue.MainQueue.DispatchAsync(() => Click(title));
        }
    }

    private static void Click(string title)
    {
        var item = NSStatusBar.SystemStatusBar.Items
            .SelectMany(i => i.Menu?.Items ?? [])
            .FirstOrDefault(i => i.Title == title);
        var method = item == null ? null : _delegate!.GetType().GetMethods()
            .FirstOrDefault(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == item.Action.Name);
        if (method == null)
        {
            Console.WriteLine("no menu item: " + title);
            return;
        }
        method.Invoke(_delegate, null);
    }
}

public abstract class NSApplicationDelegate : NSObject
{
    public virtual void DidFinishLaunching(NSNotification notification)
    {
    }

    public virtual void WillTerminate(NSNotification notification)
    {
    }
}

public class NSViewController : NSObject
{
    protected NSViewController(NativeHandle handle)
    {
    }

    public virtual void ViewDidLoad()
    {
    }

    public virtual NSObject? RepresentedObject { get; set; }
}

public enum NSStatusItemLength
{
    Variable = -1,
}

public class NSStatusBar : NSObject
{
    public static NSStatusBar SystemStatusBar { get; } = new();

    internal List<NSStatusItem> Items { get; } = new();

    public NSStatusItem CreateStatusItem(NSStatusItemLength length)
    {
        var item = new NSStatusItem();
        Items.Add(item);
        return item;
    }
}

public class NSStatusItem : NSObject
{
    public NSStatusBarButton Button { get; } = new();

    public NSMenu? Menu { get; set; }
}

public class NSStatusBarButton : NSObject
{
    private NSImage? _image;

    public string? AlternateTitle { get; set; }

    public NSImage? Image
    {
        get => _image;
        set
        {
            _image = value;
            Console.WriteLine("status item: " + value?.Name);
        }
    }
}

public class NSImage : NSObject
{
    private NSImage(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public bool Template { get; set; }

    /// <summary>
    /// Never null here, whereas AppKit gives null for a name that has no image.
    /// </summary>
    public static NSImage ImageNamed(string name) => new(name);
}

public class NSMenu : NSObject
{
    public NSMenu(string title)
    {
    }

    internal List<NSMenuItem> Items { get; } = new();

    public NSMenuItem AddItem(string title, Selector action, string charCode)
    {
        var item = new NSMenuItem(title, action);
        Items.Add(item);
        return item;
    }
}

public class NSMenuItem : NSObject
{
    internal NSMenuItem(string title, Selector action)
    {
        Title = title;
        Action = action;
    }

    public string Title { get; }

    public Selector Action { get; }
}

public enum NSAlertStyle
{
    Informational,
    Critical,
}

public class NSAlert : NSObject
{
    public NSAlertStyle AlertStyle { get; set; }

    public string? MessageText { get; set; }

    public string? InformativeText { get; set; }

    public NSImage? Icon { get; set; }

    /// <summary>
    /// Returns as if the first button was pressed.
    /// </summary>
    public nint RunModal()
    {
        Console.WriteLine($"alert ({AlertStyle}): {MessageText}{Environment.NewLine}  {InformativeText}");
        return 1000;
    }
}

public enum NSUserNotificationActivationType
{
    None,
    ActionButtonClicked,
}

public class NSUserNotification : NSObject
{
    public static readonly string NSUserNotificationDefaultSoundName = "DefaultSound";

    public string? Title { get; set; }

    public string? InformativeText { get; set; }

    public string? SoundName { get; set; }

    public bool HasActionButton { get; set; }

    public string? ActionButtonTitle { get; set; }

    public NSDictionary? UserInfo { get; set; }

    public NSUserNotificationActivationType ActivationType { get; set; }
}

public class UNCDidActivateNotificationEventArgs(NSUserNotification notification) : EventArgs
{
    public NSUserNotification Notification { get; } = notification;
}

public class NSUserNotificationCenter : NSObject
{
    public static NSUserNotificationCenter DefaultUserNotificationCenter { get; } = new();

#pragma warning disable CS0067 // Raised when the user clicks a notification, which no one does here.
    public event EventHandler<UNCDidActivateNotificationEventArgs>? DidActivateNotification;
#pragma warning restore CS0067

    public void DeliverNotification(NSUserNotification notification)
    {
        var action = "";
        if (notification.HasActionButton && notification.UserInfo?.TryGetValue(new NSString("url"), out var url) == true)
        {
            action = $" [{notification.ActionButtonTitle}: {url}]";
        }
        Console.WriteLine($"notification: {notification.Title}: {notification.InformativeText}{action}");
    }
}

public class NSRunningApplication(string? bundleIdentifier) : NSObject
{
    public string? BundleIdentifier { get; } = bundleIdentifier;
}

public class NSWorkspace : NSObject
{
    public static NSWorkspace SharedWorkspace { get; } = new();

    /// <summary>
    /// Each running process, named by the Info.plist of the bundle that holds its executable.
    /// </summary>
    public NSRunningApplication[] RunningApplications =>
        Process.GetProcesses().Select(p => new NSRunningApplication(BundleIdentifierOf(p.Id))).ToArray();

    public bool LaunchApplication(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        var bundle = NSBundle.BundleOf(Path.GetDirectoryName(Path.GetFullPath(path))!);
        Process.Start(new ProcessStartInfo(path) { WorkingDirectory = bundle });
        return true;
    }

    public bool OpenUrl(NSUrl url)
    {
        Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true });
        return true;
    }

    private static string? BundleIdentifierOf(int processId)
    {
        try
        {
            var executable = File.ResolveLinkTarget($"/proc/{processId}/exe", false)?.FullName;
            return executable == null ? null : NSBundle.BundleIdentifierOf(NSBundle.BundleOf(Path.GetDirectoryName(executable)!));
        }
        catch (Exception)
        {
            return null;
        }
    }
}
