using System;
using System.IO;

namespace EAEngine.Compression
{
    /// <summary>
    /// Interface to provide data compression
    /// </summary>
    public interface ICompressor : IDisposable
    {
        /// <summary>
        /// parentDir sets the file's folder inside the archive.
        /// </summary>
        void AddFile(FileInfo file, string parentDir);
    }
}
