namespace NebulaCommunication.Download
{
    /// <summary>
    /// What is known of one download: the HEAD data and the progress of its ranged reads.
    /// </summary>
    public class DownloadData
    {
        public string Etag { get; set; }

        public long TotalBytes { get; set; }

        public string SourceFilename { get; set; }

        public string RequestUri { get; set; }

        public string ActualUri { get; set; }

        public string TempPath { get; set; }

        public long BytesRead { get; set; }

        public bool IsDownloading { get; set; }

        public bool IsDownloadComplete { get; set; }
    }
}
