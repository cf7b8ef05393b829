/*
 * Converts a string-keyed dictionary into an ExpandoObject so its keys can be read as dynamic
 * members, turning nested dictionaries into nested expandos recursively.
 */
using System.Dynamic;
using System.Collections;
using System.Collections.Generic;

namespace EACommon.Utils
{
	public static class DictionaryExpandoExtensions
	{
		public static ExpandoObject ToExpando(this IDictionary<string, object> dictionary)
		{
			var expandoObject = new ExpandoObject();
			var expandoDictionary = expandoObject as IDictionary<string, object>;

			foreach (var kvp in dictionary)
			{
				if (kvp.Value is IDictionary<string, object>)
				{
					var expandoValue = ((IDictionary<string, object>)kvp.Value).ToExpando();
					expandoDictionary.Add(kvp.Key, expandoValue);
				}
				else if (kvp.Value is ICollection)
				{
					// Any other ICollection, such as an array or list, becomes a new List<object>.
					// Dictionary items inside it are converted, but collections nested inside it
					// are copied unchanged. Strings are not ICollection and are kept as plain
					// values.
					var expandoList = new List<object>();
					foreach (var value in (ICollection)kvp.Value)
					{
						if (value is IDictionary<string, object>)
						{
							var expandoValue = ((IDictionary<string, object>)value).ToExpando();
							expandoList.Add(expandoValue);
						}
						else
						{
							expandoList.Add(value);
						}
					}
					expandoDictionary.Add(kvp.Key, expandoList);
				}
				else
				{
					expandoDictionary.Add(kvp);
				}
			}
			return expandoObject;
		}
	}
}
