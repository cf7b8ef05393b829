/*
 * Selects between the two UI themes, light and dark.
 */
namespace IxleRel.WPF.Themes
{
	public enum Theme
	{
		Light,
		Dark,
	}
}
