/*
 * Carries a schedule's command, its data, a recurrence rule and an etag for JSON exchange. Two
 * schedules are equal when both Id and Etag match, so an edited copy with a new etag compares
 * unequal. The hash uses the same two fields, which keeps it consistent with Equals.
 */
using System;
using Newtonsoft.Json;

namespace NebulaCommunication.Contract
{
	public class Schedule
	{
		[JsonProperty(PropertyName = "id")]
		public string Id { get; set; }

		[JsonProperty(PropertyName = "name")] public string Name { get; set; }

		[JsonProperty(PropertyName = "command")]
		public string Command { get; set; }

		[JsonProperty(PropertyName = "command_data")]
		public string Data { get; set; }

		[JsonProperty(PropertyName = "rrule")]
		public string RRule { get; set; }

		[JsonProperty(PropertyName = "etag")]
		public string Etag { get; set; }

		[JsonProperty(PropertyName = "recover")]
		public bool? Recover { get; set; }

		public override bool Equals(object obj)
		{
			var schedule = obj as Schedule;
			if (schedule != null)
				return Id == schedule.Id && Etag == schedule.Etag;
			// Any object that is not a Schedule falls back to reference equality.
			return base.Equals(obj);
		}

		public override int GetHashCode()
		{
			var hash = 7;
			if (Id != null)
				hash = hash + Id.GetHashCode();
			if (Etag != null)
				hash = hash*7 + Etag.GetHashCode();
			return hash;
		}
	}
}
