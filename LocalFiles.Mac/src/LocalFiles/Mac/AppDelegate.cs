/*
 * Runs the menu-bar side of the app. At launch it adds an item to the system status bar with a
 * four-entry menu, registers the login item on a first run, and starts a background loop that
 * waits on MessagingBus for application state changes. Each state it receives is sent to the main
 * queue: Processing and Idle swap the status icon, and Exit runs the same shutdown path as the
 * Quit menu entry. Menu entries reach the methods below through Objective-C selector strings that
 * must match their Export names. Synchronize and Clear local cache only post a request to
 * MessagingBus and return.
 */
using AppKit;
using CoreFoundation;
using Foundation;
using LocalFiles.Common;
using Microsoft.Extensions.Localization;
using ObjCRuntime;
using Serilog;
using System;
using System.Threading.Tasks;

namespace LocalFiles.Mac
{
    /// <summary>
    /// Register exposes the class to the Objective-C runtime under this name.
    /// </summary>
    [Register ("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        private ILogger _logger = Log.ForContext<AppDelegate>();
        /// <summary>
        /// Created in DidFinishLaunching and set back to null in WillTerminate, so state updates
        /// must check it before touching the icon.
        /// </summary>
        private NSStatusItem _statusBarItem;

        public AppDelegate() { }

        /// <summary>
        /// Loops for the life of the process, passing UpdateApplicationState to
        /// GetApplicationStateAsync on each pass. An exception is logged and the loop calls again
        /// at once, so repeated bus failures produce repeated error entries rather than ending the
        /// loop.
        /// </summary>
        public async Task HandleApplicationStateChangeAsync()
        {
            while (true)
            {
                try
                {
                    await MessagingBus.GetApplicationStateAsync(UpdateApplicationState);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error while handling application state change");
                }
            }
        }

        /// <summary>
        /// Runs on the thread-pool thread of the state loop, so all AppKit work is put onto the
        /// main queue. A state other than the three handled here changes nothing.
        /// </summary>
        void UpdateApplicationState(ApplicationState newState)
        {
            _logger.Debug("Updating application state to {state}", newState);

            DispatchQueue.MainQueue.DispatchAsync(() =>
            {
                if (newState == ApplicationState.Processing)
                {
                    if (_statusBarItem != null)
                    {
                        // ImageNamed returns null when no asset has that name, so Template is set
                        // only on an image that was found; a template image lets macOS tint the
                        // icon to match the menu bar.
                        _statusBarItem.Button.Image = NSImage.ImageNamed("sn-busy");
                        if (_statusBarItem.Button.Image != null)
                        {
                            _statusBarItem.Button.Image.Template = true;
                            return;
                        }
                    }
                }
                else if (newState == ApplicationState.Idle)
                {
                    if (_statusBarItem != null)
                    {
                        _statusBarItem.Button.Image = NSImage.ImageNamed("sn-idle");
                        if (_statusBarItem.Button.Image != null)
                        {
                            _statusBarItem.Button.Image.Template = true;
                            return;
                        }
                    }
                }
                else if (newState == ApplicationState.Exit)
                {
                    // Exit goes through Quit so the host is shut down and the log flushed before
                    // the app terminates.
                    Quit();
                }
            });
        }

        public override void DidFinishLaunching (NSNotification notification)
        {
            _logger.Debug("DidFinishLaunching");

            var systemStatusBar = NSStatusBar.SystemStatusBar;
            // Variable length lets the item size itself to its icon.
            _statusBarItem = systemStatusBar.CreateStatusItem(NSStatusItemLength.Variable);
            _statusBarItem.Button.AlternateTitle = "SN";
            _statusBarItem.Button.Image = NSImage.ImageNamed("sn-idle");
            if (_statusBarItem.Button.Image != null)
            {
                _statusBarItem.Button.Image.Template = true;
            }

            // The selector strings must match the Export names below exactly, or the entries will
            // not reach these methods. The empty key equivalent gives no keyboard shortcut.
            // Program.Main assigns Localizer before NSApplication.Main, so it is ready by this
            // point.
            var menu = new NSMenu("");
            _statusBarItem.Menu = menu;
            menu.AddItem(Program.Localizer["Synchronize"], new Selector("RunSync"), string.Empty);
            menu.AddItem(Program.Localizer["Clear local cache"], new Selector("ClearLocalCache"), string.Empty);
            menu.AddItem(Program.Localizer["About"], new Selector("About"), string.Empty);
            menu.AddItem(Program.Localizer["Quit"], new Selector("Quit"), string.Empty);

            // Main sets IsFirstRun only when the data directory did not exist, so the login item
            // is normally registered once.
            if (Program.IsFirstRun)
            {
                _logger.Debug("Configuring login item...");
                StartAtLoginHelper.StartAtLogin();
            }
            else
            {
                _logger.Debug("Not first run, not configuring login item");
            }

            // The task is not stored or awaited; the loop runs until the process ends.
            Task.Run(HandleApplicationStateChangeAsync);
        }

        public override void WillTerminate (NSNotification notification)
        {
            _logger.Debug("WillTerminate called");
            // Any state update still queued on the main queue after this sees null and leaves the
            // icon alone.
            _statusBarItem = null;
        }

        /// <summary>
        /// The menu action is async void, so AppKit does not wait for it; it returns once the
        /// request is queued.
        /// </summary>
        [Export("RunSync")]
        public async void RunSync()
        {
            await MessagingBus.AddWorkItemAsync(new ManualSynchronizationRequest());
        }

        [Export("ClearLocalCache")]
        public async void ClearLocalCache()
        {
            await MessagingBus.AddWorkItemAsync(new ClearLocalCacheRequest());
        }

        [Export("About")]
        public void About()
        {
            // BaseTag is the tag without the commit-count suffix.
            var version = $"TelvaLix Edit\nVersion {ThisAssembly.Git.BaseTag}";

            var alert = new NSAlert
            {
                AlertStyle = NSAlertStyle.Informational,
                InformativeText = "Copyright © 2025 TelvaLix, LLC. All Rights Reserved",
                MessageText = version,
                Icon = NSImage.ImageNamed("AppIcon"),
            };

            // RunModal blocks the main thread until the alert is dismissed.
            alert.RunModal();
        }

        /// <summary>
        /// Reached both from the Quit menu entry and from the Exit state. Cancellation during
        /// shutdown counts as normal and other errors are only logged, so Terminate always runs.
        /// </summary>
        [Export("Quit")]
        public async void Quit()
        {
            _logger.Information("Quit requested by user");

            try
            {
                await Program.WaitForGracefulShutdownAsync();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Error while waiting for graceful shutdown");
            }

            NSApplication.SharedApplication.Terminate(this);
        }
    }
}
