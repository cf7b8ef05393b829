/*
 * Verify reports whether the text matches the given hash.
 */
namespace IxleRel.Utils
{
	public interface IBCrypt
	{
		bool Verify( string text, string hash );
	}
}
