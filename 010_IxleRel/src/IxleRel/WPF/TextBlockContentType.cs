/*
 * Marks text block content as plain text or hyperlink.
 */
namespace IxleRel.WPF
{
	public enum TextBlockContentType
	{
		PlainText,
		HyperLink
	}
}
