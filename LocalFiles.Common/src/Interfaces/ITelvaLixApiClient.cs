namespace LocalFiles.Common.Interfaces
{
    public interface ITelvaLixApiClient
    {
        Task<Stream> DownloadAsync(string url, string token);
        /// <summary>
        /// Uploads new contents and returns a string result.
        /// </summary>
        Task<string> UploadAsync(Stream contents, string downloadUrl, int telvaLixAssetId, string version, string token);
    }
}
