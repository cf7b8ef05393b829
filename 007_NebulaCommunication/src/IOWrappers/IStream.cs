/*
 * Disposable stream abstraction exposing the underlying Stream with read, write, seek and copy;
 * CopyTo takes another IStream.
 */
using System;
using System.IO;

namespace NebulaCommunication.IOWrappers
{
    public interface IStream : IDisposable
    {
        Stream Instance { get; }

        void CopyTo(IStream destination);
        int Read(byte[] buffer, int offset, int count);
        long Seek(long offset, SeekOrigin origin);
        void Write(byte[] buffer, int offset, int count);
    }
}
