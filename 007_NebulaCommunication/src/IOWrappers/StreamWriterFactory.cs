/*
 * Opens a StreamWriter on a file and returns it wrapped as IStreamWriter. The wrapper exposes only
 * the underlying stream, Close and Dispose, and forwards each one to the writer it owns.
 */
using System.IO;

namespace NebulaCommunication.IOWrappers
{
    public class StreamWriterFactory : IStreamWriterFactory
    {
        /// <summary>
        /// With append false an existing file is truncated; with true, writing continues after its
        /// current end.
        /// </summary>
        public IStreamWriter CreateInstance(string fileName, bool append = false) => new StreamWriterWrapper(new StreamWriter(fileName, append));

        private sealed class StreamWriterWrapper : IStreamWriter
        {
            private readonly StreamWriter writer;

            public StreamWriterWrapper(StreamWriter writer) => this.writer = writer;

            public Stream BaseStream => writer.BaseStream;

            public void Close() => writer.Close();

            public void Dispose() => writer.Dispose();
        }
    }
}
