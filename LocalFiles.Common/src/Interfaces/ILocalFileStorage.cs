using LocalFiles.Common.Models;

namespace LocalFiles.Common.Interfaces
{
    /// <summary>
    /// Local store of downloaded files and their sync state; processing takes files one at a time
    /// through GetNextFileForProcessingAsync.
    /// </summary>
    public interface ILocalFileStorage
    {
        Task StartAsync(CancellationToken cancellationToken);
        void CreateBackup(LocalFileInfo file);
        /// <summary>
        /// Records a new file by its asset id, name, version, download URL and checksum, and
        /// returns its local info.
        /// </summary>
        Task<LocalFileInfo> InitFileAsync(int telvaLixAssetId, string telvaLixFilename, string version, string downloadUrl, string checksum);
        Task<LocalFileInfo> GetFileInfoAsync(string id);
        Task WriteAsync(string id, Stream contents);
        Task<Stream> ReadAsync(string id);
        /// <summary>
        /// Finds the next file to process and updates their counters to lock them.
        /// </summary>
        /// <returns>null if no waiting file is found.</returns>
        Task<LocalFileInfo?> GetNextFileForProcessingAsync();
        Task DetectIfFileIsModifiedAsync(string fullPath);
        /// <summary>
        /// Records the version and checksum just uploaded for this file.
        /// </summary>
        Task UpdateVersionAsync(string id, string newVersion, string md5Checksum);
        Task MarkFileAsConflictedAsync(string id);
        Task AddErrorAsync(string id);
        /// <summary>
        /// Resets the error counters of all files.
        /// </summary>
        Task ClearErrorCountersAsync();
        Task DeleteFileAsync(string id);
        Task ClearLocalCacheAsync();
    }
}
