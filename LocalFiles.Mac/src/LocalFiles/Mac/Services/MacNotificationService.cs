/*
 * Shows alerts and user notifications through AppKit. ShowAlertAsync shows a critical modal alert
 * on the main thread and returns a task that completes only when the user dismisses it.
 * ShowNotification delivers a notification with a localized Download button when a URL is given,
 * and stores the URL in UserInfo under "url". The handler set up in the constructor reads that key
 * back when the button is clicked and opens the URL through NSWorkspace.
 */
using AppKit;
using Foundation;
using LocalFiles.Common;
using LocalFiles.Common.Interfaces;
using Microsoft.Extensions.Localization;
using System.Threading.Tasks;

namespace LocalFiles.Mac.Services
{
    public class MacNotificationService : INotificationService
    {
        private readonly IStringLocalizer<Localization> _localizer;

        public MacNotificationService(IStringLocalizer<Localization> localizer)
        {
            _localizer = localizer;

            // Program registers the service as a singleton, so this handler is attached once.
            // Clicks on the notification body are ignored; only the action button opens the URL.
            NSUserNotificationCenter.DefaultUserNotificationCenter.DidActivateNotification += (sender, e) =>
            {
                if (e.Notification.ActivationType == NSUserNotificationActivationType.ActionButtonClicked)
                {
                    if (e.Notification.UserInfo != null && e.Notification.UserInfo.TryGetValue(new NSString("url"), out var value))
                    {
                        NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(value.ToString()));
                    }
                }
            };
        }

        public Task ShowAlertAsync(string title, string content)
        {
            // Completed from the main-thread block after RunModal returns, so callers wait until
            // the alert is dismissed.
            var tcs = new TaskCompletionSource();

            NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
            {
                var alert = new NSAlert
                {
                    AlertStyle = NSAlertStyle.Critical,
                    InformativeText = content,
                    MessageText = title
                };

                alert.RunModal();
                tcs.SetResult();
            });

            return tcs.Task;
        }

        /// <summary>
        /// A null URL gives a notification with no button. When silent is true, SoundName is null,
        /// so no sound plays.
        /// </summary>
        public void ShowNotification(string content, bool silent = true, string url = null)
        {
            var notificationCenter = NSUserNotificationCenter.DefaultUserNotificationCenter;
            NSUserNotification notification;

            if (url == null)
            {
                notification = new NSUserNotification
                {
                    Title = "TelvaLix Edit",
                    InformativeText = content,
                    SoundName = silent ? null : NSUserNotification.NSUserNotificationDefaultSoundName,
                    HasActionButton = false,
                };
            }
            else
            {
                notification = new NSUserNotification
                {
                    Title = "TelvaLix Edit",
                    InformativeText = content,
                    SoundName = silent ? null : NSUserNotification.NSUserNotificationDefaultSoundName,
                    HasActionButton = true,
                    ActionButtonTitle = _localizer["Download"],
                    UserInfo = new NSDictionary("url", url)
                };
            }

            notificationCenter.DeliverNotification(notification);
        }
    }
}
