// ReSharper disable once CheckNamespace
namespace EAEngine.Compression
{
	using ICSharpCode.SharpZipLib.Zip;

	internal class LegacyDecompressor : IDecompressor
	{
		public void Extract(string zipFile, string destinationDir)
		{
			var fastZip = new FastZip();
			// A null file filter applies no name filtering, so the whole archive is extracted.
			fastZip.ExtractZip(zipFile, destinationDir, null);
		}
	}
}
