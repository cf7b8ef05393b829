/*
 * Exposes the engine's shared deferrable settings object through a single read-only property.
 */
namespace BribeTro
{
    public interface IEAEngineHasSafeDeferrableSettingsShared
	{
		ISafeDeferrableSettingsShared SafeDeferrableSettingsShared
		{ 
		    get;
		}
	}
}
