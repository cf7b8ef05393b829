using IxleRel.Wrapper.Interface;

namespace IxleRel.Cleanup
{
	/// <summary>
	/// Interface for objects able to clean a directory of its files and directories.
	/// </summary>
	public interface ICleanDirectory
	{
		/// <summary>
		/// Delete all the files of the specified <see cref="IDirectoryInfo"/>
		/// </summary>
		void CleanFiles( IDirectoryInfo info );

		/// <summary>
		/// Delete all the directories of the specified <see cref="IDirectoryInfo"/>
		/// </summary>
		void CleanDirectory( IDirectoryInfo info );
	}
}
