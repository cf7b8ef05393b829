/*
 * Hands out a new zip writer for a given output path, or a new zip extractor, on each call.
 */
namespace EAEngine.Utils
{
    public class CompressionFactory
    {
        public ICompressor GetCompressor(string filename)
        {
            return new Compressor(filename);
        }

        public IDecompressor GetDecompressor()
        {
            return new Decompressor();
        }
    }
}
