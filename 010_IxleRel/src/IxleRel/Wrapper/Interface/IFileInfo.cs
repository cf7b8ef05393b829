using System.IO;

namespace IxleRel.Wrapper.Interface
{
	/// <summary>
	/// Wraps a file so cleanup code can change attributes and delete through this contract.
	/// </summary>
	public interface IFileInfo
	{
		/// <summary>
		/// Gets the <see cref="FileAttributes"/> of the current <see cref="IFileInfo"/> object
		/// </summary>
		FileAttributes Attributes { get; set; }

		/// <summary>
		/// Gets the absolute path of the file
		/// </summary>
		string FullName { get; }

		/// <summary>
		/// Deletes the file.
		/// </summary>
		void Delete();
	}
}
