/*
 * Supplies a compressor for a target file name, and a decompressor.
 */
namespace EAEngine.Compression
{
    internal interface ICompressionFactory
    {
        ICompressor GetCompressor(string filename);

        IDecompressor GetDecompressor();
    }
}
