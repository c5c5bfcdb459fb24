/*
 * Contract for storing and fetching per-file tokens; a lookup may return null.
 */
namespace LocalFiles.Common.Interfaces
{
    public interface ISecureTokenStorage
    {
        Task<string?> GetTokenForFileAsync(string fileId);
        Task StoreTokenForFileAsync(string fileId, string token);
        Task ClearLocalCacheAsync();
    }
}
