namespace IxleRel.Updating
{
	/// <summary>
	/// App Config Updater
	/// </summary>
	public interface IAppConfigUpdater
	{
		/// <summary>
		/// Update the app config file at the given <paramref name="configFilePath"/>
		/// </summary>
		void UpdateAppConfigXml( string       configFilePath );

		/// <summary>
		/// Create a default config file using an implementing class of <see cref="IConfiguration"/>
		/// </summary>
		bool CreateDefaultAppConfigFile( string configFilePath );
	}
}
