/*
 * Marker work item; Orchestrator answers it by clearing local file and token caches.
 */
namespace LocalFiles.Common;

public record ClearLocalCacheRequest : WorkItem
{
}
