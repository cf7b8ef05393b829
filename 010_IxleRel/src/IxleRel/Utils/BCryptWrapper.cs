namespace IxleRel.Utils
{
	/// <summary>
	/// IBCrypt over BCrypt.Net.
	/// </summary>
	public class BCryptWrapper : IBCrypt
	{
		public bool Verify( string text, string hash )
		{
			return BCrypt.Net.BCrypt.Verify( text, hash );
		}
	}
}
