/*
 * Turns a JSON real-time protection event into the data for a notification bubble. The constructor
 * deserializes the payload, sorts the event into a MalwareEventType, then fills Details with label
 * and text rows whose fields depend on that type. EventTypeString maps the type to a localized
 * title. If the payload or its Data is null, the type is never set and Details stays an empty
 * list.
 */
using EATray.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace EATray
{
	public sealed class RtpEventsNotificationViewModel : INotifyPropertyChanged, INotificationAware
	{
		#region visible when bubble is closed
        public Components.TrayNotificationOptionsExtended  TrayNotificationOptionsExtended { get; set; } = new Components.TrayNotificationOptionsExtended();
		#endregion

        public RtpEventsNotificationViewModel(string jsonData)
		{
			var data = BribeTro.Payloads.PayloadContainer<BribeTro.Payloads.RealtimeEventData>.DeserializeThis(jsonData);
			if (data != null)
			{
				var evt = data.Data;
				if (evt != null)
				{
					// The type has to be set first, because GetMalwareTypeText, called by
					// AddDefaultDetails, reads EventType.
					EventType = GetEventType(evt);

					switch (EventType)
					{
						case Enums.MalwareEventType.WebsiteBlocked:
							AddWebsiteDetails(evt);
							break;
						case Enums.MalwareEventType.ExploitBlocked:
							AddExploitDetails(evt);
							break;
						default:
							{
								AddDefaultDetails(evt);
								break;
							}
					}
				}
			}
		}

		public void Close()
		{
			CloseAction?.Invoke();
		}

		/// <summary>
		/// Checks are exact, case-sensitive matches tried in order: an "unquarantined" action wins
		/// over any source, then the source picks the branch. An unknown source, or an rtp event
		/// that fits none of the inner cases, keeps DefaultQuarantined. For example, source "rtp",
		/// action "blocked" and threat "PUP.Example" gives PupBlocked.
		/// </summary>
		private Enums.MalwareEventType GetEventType(BribeTro.Payloads.RealtimeEventData rtpEvent)
		{
			Enums.MalwareEventType eventType = Enums.MalwareEventType.DefaultQuarantined;
			if (rtpEvent.ActionTaken == "unquarantined")
			{
				eventType = Enums.MalwareEventType.Unquarantined;
			}
			else if (rtpEvent.Source == "mwac")
			{
				eventType = Enums.MalwareEventType.WebsiteBlocked;
			}
			else if (rtpEvent.Source == "ae")
			{
				eventType = Enums.MalwareEventType.ExploitBlocked;
			}
			else if (rtpEvent.Source == "arw")
			{
				if (rtpEvent.Status == "quarantine")
				{
					eventType = Enums.MalwareEventType.RansomwareQuarantined;
				}
				else
				{
					eventType = Enums.MalwareEventType.RansomwareStopped;
				}
			}
			else if (rtpEvent.Source == "rtp")
			{
				if (!string.IsNullOrEmpty(rtpEvent.ActionTaken) && rtpEvent.ActionTaken == "blocked")
				{
					// For rtp events ThreatName is dereferenced, so it must be non-null on this
					// branch.
					if (rtpEvent.ThreatName.StartsWith("PUP."))
					{
						eventType = Enums.MalwareEventType.PupBlocked;
					}
					else
					{
						eventType = Enums.MalwareEventType.MalwareBlocked;
					}
				}
				else
				{
					if (rtpEvent.ThreatName.StartsWith("PUP."))
					{
						eventType = Enums.MalwareEventType.PupQuarantined;
					}
					else
					{
						if (!string.IsNullOrEmpty(rtpEvent.ThreatCategory) && rtpEvent.ThreatCategory == "vulnerableDriver")
                        {
                            eventType = Enums.MalwareEventType.DriverBlocked;
                        }
                        else if (!string.IsNullOrEmpty(rtpEvent.ThreatCategory) && rtpEvent.ThreatCategory == "reportOnly")
						{
							eventType = Enums.MalwareEventType.ReportOnly;
						}
					}
				}
			}

			return eventType;
		}

		/// <summary>
		/// Only AddDefaultDetails calls this, so website and exploit events never reach it. Every
		/// type not listed here, such as MalwareBlocked or ReportOnly, is labeled as malware.
		/// </summary>
		private string GetMalwareTypeText()
		{
			string malwareType = string.Empty;
			switch (EventType)
			{
				case Enums.MalwareEventType.RansomwareQuarantined:
				case Enums.MalwareEventType.RansomwareStopped:
					{
						malwareType = Properties.Resources.TYPE_RANSOMWARE;
						break;
					}
				case Enums.MalwareEventType.PupQuarantined:
				case Enums.MalwareEventType.PupBlocked:
					{
						malwareType = Properties.Resources.TYPE_PUP;
						break;
					}
				case Enums.MalwareEventType.DriverBlocked:
                    {
                        malwareType = Properties.Resources.TYPE_DRIVER;
                        break;
                    }
				default:
					{
						malwareType = Properties.Resources.TYPE_MALWARE;
						break;
					}
			}

			return malwareType;
		}

		private void AddDefaultDetails(BribeTro.Payloads.RealtimeEventData rtpEvent)
		{
			var eventDetails = new List<Data.ItemData>();

			string malwareType = GetMalwareTypeText();

			eventDetails.Add(new Data.ItemData { Label = Properties.Resources.LABEL_TYPE, Text = malwareType });
			eventDetails.Add(new Data.ItemData { Label = Properties.Resources.LABEL_MALWARE_NAME, Text = rtpEvent.ThreatName });
			eventDetails.Add(new Data.ItemData { Label = Properties.Resources.LABEL_PATH, Text = rtpEvent.Location });

			Details = eventDetails;
		}

		private void AddExploitDetails(BribeTro.Payloads.RealtimeEventData rtpEvent)
		{
			var eventDetails = new List<Data.ItemData>();
			var affectedApp = rtpEvent.AppDisplayName;
			if(string.IsNullOrWhiteSpace(affectedApp))
			{
				// When no display name is given, the file name from the event's location is used
				// instead, for example "app.exe" from a full path.
				affectedApp = System.IO.Path.GetFileName(rtpEvent.Location);
			}

			eventDetails.Add(new Data.ItemData { Label = Properties.Resources.LABEL_AFFECTED_APPLICATION, Text = affectedApp });			
			// The protection layer and technique rows are added only when the event carries
			// non-blank values for them.
			if (!string.IsNullOrWhiteSpace(rtpEvent.ProtectionLayer))
			{
				eventDetails.Add(new Data.ItemData { Label = Properties.Resources.LABEL_PROTECTION_LAYER, Text = rtpEvent.ProtectionLayer });
			}

			if (!string.IsNullOrWhiteSpace(rtpEvent.ProtectionTechnique))
            {
                eventDetails.Add(new Data.ItemData { Label = Properties.Resources.LABEL_PROTECTION_TECHNIQUE, Text = rtpEvent.ProtectionTechnique });
			}
			Details = eventDetails;
		}

		private void AddWebsiteDetails(BribeTro.Payloads.RealtimeEventData rtpEvent)
		{
			// The threat name gets ".Web" appended, and the process is shown without its directory
			// or extension, so "C:\x\browser.exe" appears as "browser".
			var eventDetails = new List<Data.ItemData>
            {
                new Data.ItemData{  Label = Properties.Resources.LABEL_THREATNAME, Text = $"{rtpEvent.ThreatName}.Web"},
                new Data.ItemData{  Label = Properties.Resources.LABEL_DOMAIN,     Text = rtpEvent.Url},
                new Data.ItemData{  Label = Properties.Resources.LABEL_IP_ADDRESS, Text = rtpEvent.Ip},
                new Data.ItemData{  Label = Properties.Resources.LABEL_PORT,       Text = rtpEvent.Port},
                new Data.ItemData{  Label = Properties.Resources.LABEL_TYPE,       Text = rtpEvent.Type},
                new Data.ItemData{  Label = Properties.Resources.LABEL_FILENAME,   Text = System.IO.Path.GetFileNameWithoutExtension(rtpEvent.ProcessName)}
            };

			Details = eventDetails;
		}

		private Enums.MalwareEventType _eventType;

		public Enums.MalwareEventType EventType
		{
			get { return _eventType; }
			set
			{
				if (_eventType != value)
				{
					_eventType = value;
					OnPropertyChanged("EventType");
					OnPropertyChanged("EventTypeString");
				}
			}
		}

		/// <summary>
		/// Types with no case of their own, including ReportOnly and Unquarantined, fall through to
		/// the quarantined-malware title.
		/// </summary>
		public string EventTypeString
		{
			get
			{
				switch (this.EventType)
				{
					case Enums.MalwareEventType.RansomwareQuarantined:
						{
							return Properties.Resources.EVENT_TYPE_QUARANTINED_RANSOMWARE;
						}
					case Enums.MalwareEventType.RansomwareStopped:
						{
							return Properties.Resources.EVENT_TYPE_STOPPED_RANSOMWARE;
						}
					case Enums.MalwareEventType.WebsiteBlocked:
						{
							return Properties.Resources.EVENT_TYPE_BLOCKED_WEBSITE;
						}
					case Enums.MalwareEventType.ExploitBlocked:
						{
							return Properties.Resources.EVENT_TYPE_BLOCKED_EXPLOIT;
						}
					case Enums.MalwareEventType.PupQuarantined:
						{
							return Properties.Resources.EVENT_TYPE_QUARANTINED_POTENTIAL_THREAT;
						}
					case Enums.MalwareEventType.MalwareBlocked:
						{
							return Properties.Resources.EVENT_TYPE_BLOCKED_MALWARE;
						}
					case Enums.MalwareEventType.DriverBlocked:
						{
							return Properties.Resources.EVENT_TYPE_BLOCKED_DRIVER;
						}
					case Enums.MalwareEventType.PupBlocked:
						{
							return Properties.Resources.EVENT_TYPE_BLOCKED_POTENTIAL_THREAT;
						}
					default:
						{
							return Properties.Resources.EVENT_TYPE_QUARANTINED_MALWARE;
						}
				}
			}
		}

		private List<Data.ItemData> _details = new List<Data.ItemData>();

		public List<Data.ItemData> Details
		{
			get
			{
				return _details;
			}

			// Unlike the other setters, this one raises PropertyChanged even when the same list is
			// assigned again.
			set
			{
				_details = value;
				OnPropertyChanged("Details");
			}
		}
	
		public Action CloseAction { get; set; }
		public Func<bool> IsVisibleFunc { get; set; }

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyChanged(string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}
	}
}
