using System;
using Newtonsoft.Json;

namespace NebulaCommunication.Contract
{
	/// <summary>
	/// The page covers StartIndex through StartIndex plus PageSize minus one. For example, start 20
	/// with size 10 covers items 20 to 29.
	/// </summary>
	public class PagingParamsQuery
	{
		/// <summary>
		/// The (0 base) index that will be the first in the result set; the first event in this session is 0.
		/// </summary>
		[JsonProperty(PropertyName = "start_index")]
		public uint StartIndex { get; set; }

		/// <summary>
		/// The maximum number of items this query will return.
		/// </summary>
		[JsonProperty(PropertyName = "page_size")]
		public uint PageSize { get; set; }

		/// <summary>
		/// When the job/schedule have been created; this should be null in case it doesnt need to be filtered by creation time
		/// </summary>
		[JsonProperty(PropertyName = "since")]
		public DateTime? Since { get; set; }
	}
}
