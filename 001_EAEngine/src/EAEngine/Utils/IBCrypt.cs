/*
 * Contract that checks a plain text against a stored hash and returns whether they match.
 */
namespace EAEngine.Utils
{
    public interface IBCrypt
    {
        bool Verify(string text, string hash);
    }
}
