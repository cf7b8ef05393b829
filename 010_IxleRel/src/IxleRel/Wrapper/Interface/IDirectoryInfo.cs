using System.Collections.Generic;
using System.IO;

namespace IxleRel.Wrapper.Interface
{
	/// <summary>
	/// Wraps a directory so cleanup code works against this contract rather than the file system
	/// directly.
	/// </summary>
	public interface IDirectoryInfo
	{
		/// <summary>
		/// Gets the <see cref="FileAttributes"/> of the current <see cref="IDirectoryInfo"/> object
		/// </summary>
		FileAttributes Attributes { get; set; }

		/// <summary>
		/// Determines whether or not the directory exists
		/// </summary>
		bool Exists { get; }

		/// <summary>
		/// Gets the absolute path for the <see cref="IDirectoryInfo"/>
		/// </summary>
		string FullName { get; }

		/// <summary>
		/// Delete the current directory <paramref name="recursive"/>ly
		/// </summary>
		void Delete( bool recursive );

		/// <summary>
		/// Enumerate the sub directories of the current directory.
		/// </summary>
		IEnumerable<IDirectoryInfo> EnumerateDirectories();

		/// <summary>
		/// Enumerate the files in the current directory.
		/// </summary>
		IEnumerable<IFileInfo> EnumerateFiles();
	}
}
