namespace LocalFiles.Common;

/// <summary>
/// Queued from the menu; the orchestrator clears the error counters so failed uploads are retried
/// now.
/// </summary>
public record ManualSynchronizationRequest : WorkItem
{
}
