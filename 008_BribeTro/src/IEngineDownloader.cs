namespace BribeTro
{
    /// <summary>
    /// Used if needed to download files from nebula
    /// </summary>
    public interface IEngineDownloader
    {
        /// <summary>
        /// Writes the whole download to the given file.
        /// </summary>
        void DownloadWholeFile(string url, string file);
    }
}
