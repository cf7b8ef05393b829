/*
 * Hands out a fresh zip writer bound to a given output path, or a fresh extractor, on every call.
 */
namespace EAEngine.Compression {
    public class CompressionFactory : ICompressionFactory {
        public ICompressor GetCompressor(string filename) {
            return new Compressor(filename);
        }

        public IDecompressor GetDecompressor() {
            return new Decompressor();
        }
    }
}
