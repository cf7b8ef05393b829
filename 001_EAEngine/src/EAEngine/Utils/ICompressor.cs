/*
 * Adds files to an archive under an optional folder path; disposal ends writing.
 */
using System;
using System.IO;

namespace EAEngine.Utils
{
    public interface ICompressor : IDisposable
    {
        void AddFile(FileInfo file, string parentDir);
    }
}
