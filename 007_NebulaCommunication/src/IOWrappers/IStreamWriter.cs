/*
 * Disposable writer abstraction exposing its base stream and a Close method.
 */
using System;
using System.IO;

namespace NebulaCommunication.IOWrappers
{
    public interface IStreamWriter : IDisposable
    {
        Stream BaseStream { get; }

        void Close();
    }
}
