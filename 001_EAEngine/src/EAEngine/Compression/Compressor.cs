/*
 * Writes a new zip archive to disk, one file at a time. The constructor opens the output file and
 * wraps it in a create-mode archive. Each AddFile copies one source file into a new entry, stored
 * at the root or under a folder prefix, and keeps the file's last write time. Nothing is usable on
 * disk until Dispose closes the archive and then the stream.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace EAEngine.Compression {

    class Compressor : ICompressor, IDisposable
    {
        private FileStream fileOutputStream;
        private ZipArchive zipOutputFile;

        internal Compressor(string filePath)
        {
            // FileMode.Create replaces any existing file at this path, so an earlier archive there
            // is lost as soon as a Compressor is built.
            fileOutputStream = new FileStream(filePath, FileMode.Create);
            zipOutputFile = new ZipArchive(fileOutputStream, ZipArchiveMode.Create);
        }

        /// <summary>
        /// The entry name is the bare file name, or parentDir joined with it; for example parentDir
        /// "logs" and file "a.txt" give the entry "logs\a.txt" on Windows.
        /// </summary>
        public void AddFile(FileInfo file, string parentDir)
        {
            if (string.IsNullOrEmpty(parentDir)) {
                DoCreateEntryFromFile(zipOutputFile, file.FullName, file.Name, null);
            } else {
                DoCreateEntryFromFile(zipOutputFile, file.FullName, Path.Combine(parentDir, file.Name), null);
            }
        }

        public void Dispose()
        {
            if (zipOutputFile != null)
            {
                // The archive is disposed before the stream because disposing a create-mode
                // ZipArchive writes the central directory into the stream; closing the stream
                // first would leave an unreadable zip.
                zipOutputFile.Dispose();
            }
            if (fileOutputStream != null)
            {
                fileOutputStream.Dispose();
            }
        }
        /// <summary>
        /// Opens the source read-only with FileShare.Read, so files that other processes are
        /// reading can still be added. It creates the entry, stamps its time and copies the bytes
        /// into it; a null compressionLevel, which is what AddFile always passes, uses the
        /// archive's default level.
        /// </summary>
        private static ZipArchiveEntry DoCreateEntryFromFile(ZipArchive destination, string sourceFileName, string entryName, CompressionLevel? compressionLevel)
        {
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (sourceFileName == null)
            {
                throw new ArgumentNullException("sourceFileName");
            }
            if (entryName == null)
            {
                throw new ArgumentNullException("entryName");
            }
            using (Stream stream = File.Open(sourceFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                ZipArchiveEntry result = compressionLevel.HasValue ? destination.CreateEntry(entryName, compressionLevel.Value) : destination.CreateEntry(entryName);

                DateTime timestamp = File.GetLastWriteTime(sourceFileName);
                // Zip entries store times in the DOS date format, whose years run from 1980 to
                // 2107, so any file time outside that range is clamped to the earliest value it
                // can hold.
                if (timestamp.Year < 1980 || timestamp.Year > 2107)
                {
                    // invalid timestamp...
                    // https://msdn.microsoft.com/en-us/library/ybcx56wz(v=vs.110).aspx
                    timestamp = new DateTime(1980, 1, 1, 0, 0, 0);
                }

                result.LastWriteTime = timestamp;
                using (Stream stream2 = result.Open())
                {
                    stream.CopyTo(stream2);
                }
                return result;
            }
        }
    }
}
