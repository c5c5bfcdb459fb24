/*
 * Runs as a helper that starts the main app only if no running application reports the main app's
 * bundle identifier, then quits. It finds the main app by trimming its own bundle path, and tries
 * the main executable before the bundle directory.
 */
using AppKit;
using Foundation;
using System.Linq;

namespace LoginItemTestHelper
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        public AppDelegate()
        {
        }

        public override void DidFinishLaunching(NSNotification notification)
        {
            // Check whether the main app is running.
            System.Console.WriteLine("CHECKING IF MAIN APP OPEN...");
            if (
                !NSWorkspace.SharedWorkspace.RunningApplications.Any(
                    a => a.BundleIdentifier == "net.telvalix.LocalFiles.Mac"
                )
            )
            {
                // Get the main app's path from the bundle path.
                NSString path = new NSString(NSBundle.MainBundle.BundlePath);
                // Four removals walk up from Main.app/Contents/Library/LoginItems/Helper.app; for
                // example /Applications/X.app/Contents/Library/LoginItems/H.app becomes
                // /Applications/X.app.
                path = path.DeleteLastPathComponent();
                path = path.DeleteLastPathComponent();
                path = path.DeleteLastPathComponent();
                path = path.DeleteLastPathComponent();
                // Try the main executable first, then the app bundle.
                string mainAppExecutablePath = path + "/Contents/MacOS/LocalFiles.Mac";
                if (!NSWorkspace.SharedWorkspace.LaunchApplication(mainAppExecutablePath))
                    NSWorkspace.SharedWorkspace.LaunchApplication(path);
            }
            else
                System.Console.WriteLine("Noop: main app already running.");
            // Both branches reach this line, so the helper exits after its check.
            NSApplication.SharedApplication.Terminate(this);
        }

        public override void WillTerminate(NSNotification notification)
        {
        }
    }
}
