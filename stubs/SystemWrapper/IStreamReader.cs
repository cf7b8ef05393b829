// Stands in for SystemInterface.IO.IStreamReader and SystemWrapper.IO.StreamReaderWrap of the
// SystemWrapper library (not served); IProcess.StandardOutput returns it. Nothing reads through it,
// so it only hands back the wrapped reader.
using System.IO;

namespace SystemInterface.IO
{
    public interface IStreamReader
    {
        StreamReader StreamReaderInstance { get; }
    }

    public class StreamReaderWrap : IStreamReader
    {
        public StreamReaderWrap(StreamReader streamReader)
        {
            StreamReaderInstance = streamReader;
        }

        public StreamReader StreamReaderInstance { get; }
    }
}
