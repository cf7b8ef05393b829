/*
 * Saves, reads and clears the stored account token.
 */
namespace EAEngine.Configuration
{
    public interface IManageTheAccountToken
	{
		void ClearTokenFromRegistry();
		string GetAccountToken();
		void SaveAccountToken(string accountToken);
    }
}
