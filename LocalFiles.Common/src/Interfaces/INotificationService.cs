/*
 * Contract for showing user notifications, optionally silent or linked, and awaitable alerts.
 */
namespace LocalFiles.Common.Interfaces;

public interface INotificationService
{
	void ShowNotification(string content, bool silent = true, string? url = null);
	Task ShowAlertAsync(string title, string content);
}
