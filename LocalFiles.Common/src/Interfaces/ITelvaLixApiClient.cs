namespace LocalFiles.Common.Interfaces
{
    public interface ITelvaLixApiClient
    {
        Task<Stream> DownloadAsync(string url, string token);
        /// <summary>
        /// Uploads new contents and returns the asset's new version.
        /// </summary>
        Task<string> UploadAsync(Stream contents, string downloadUrl, int telvaLixAssetId, string version, string token);
    }
}
