/*
 * Builds a zip archive on disk: the constructor creates the output file and wraps it in a zip
 * stream, each AddFile call appends one entry, and Dispose completes the archive.
 */
namespace EAEngine.Compression
{
	using System.IO;

	using ICSharpCode.SharpZipLib.Core;
	using ICSharpCode.SharpZipLib.Zip;

	internal class LegacyCompressor : ICompressor
	{
		private FileStream fileOutputStream;

		private ZipOutputStream zipOutputStream;

		internal LegacyCompressor(string filePath)
		{
			this.fileOutputStream = new FileStream(filePath, FileMode.Create);
			this.zipOutputStream = new ZipOutputStream(this.fileOutputStream);
		}			

		public void AddFile(FileInfo file, string parentDir)
		{
			// CleanName turns the combined path into a zip entry name, for example converting
			// backslashes to forward slashes.
			var zipEntry = new ZipEntry(ZipEntry.CleanName(Path.Combine(parentDir, file.Name)));
			zipEntry.DateTime = file.LastWriteTime;
			zipEntry.Size = file.Length;
			this.zipOutputStream.PutNextEntry(zipEntry);

			var buffer = new byte[4096];
			using (var fileStream = file.OpenRead())
			{
				StreamUtils.Copy(fileStream, this.zipOutputStream, buffer);
			}

			this.zipOutputStream.CloseEntry();
		}

		public void Dispose()
		{
			if (this.zipOutputStream != null)
			{
				// The zip stream is disposed first so it can write its closing data into the file
				// stream before that stream closes.
				this.zipOutputStream.Dispose();
				this.zipOutputStream = null;
			}

			if (this.fileOutputStream != null)
			{
				this.fileOutputStream.Dispose();
				this.fileOutputStream = null;
			}
		}
	}
}
