using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.IO;

namespace IxleRel.Utils
{
    public class XmlHelper
    {
		public static bool AreXmlStringsEqual(string xmlString1, string xmlString2)
		{
			// Malformed or null input throws here instead of returning false.
			var doc1 = XDocument.Parse(xmlString1);
			var doc2 = XDocument.Parse(xmlString2);

			// Sorting mutates both parsed documents in place before serializing.
			string normalizedXml1 = NormalizeXml(doc1);
			string normalizedXml2 = NormalizeXml(doc2);

			// Case-sensitive comparison of the normalized XML strings
			return string.Equals(normalizedXml1, normalizedXml2, System.StringComparison.Ordinal);
		}

		private static string NormalizeXml(XDocument xmlDoc)
		{
			// Sort attributes in each element
			SortAttributes(xmlDoc.Root);

			// Convert to string using an XmlWriter with specific settings for consistent formatting
			using (var stringWriter = new StringWriter())
			{
				var settings = new XmlWriterSettings
				{
					OmitXmlDeclaration = true,
					Indent = false // Disable indentation for consistent string comparison
				};

				using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
				{
					// Saving into the writer applies its settings, so no declaration and no
					// indentation.
					xmlDoc.Save(xmlWriter);
				}

				return stringWriter.ToString();
			}
		}

		private static void SortAttributes(XElement element)
		{
			// Sorted by local name only, so attributes in different namespaces sharing a local
			// name keep their relative order; ToList materializes before ReplaceAttributes removes
			// the originals.
			var sortedAttributes = element.Attributes().OrderBy(a => a.Name.LocalName).ToList();
			element.ReplaceAttributes(sortedAttributes);
			foreach (var childElement in element.Elements())
			{
				SortAttributes(childElement); // Recursively sort for nested elements
			}
		}		
    }
}
