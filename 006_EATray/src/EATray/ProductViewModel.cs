/*
 * View model for one product entry: a code, a localized display name derived from that code, and a
 * message. Each setter raises PropertyChanged only when the value actually changes.
 */
using BribeTro;

namespace EATray
{
	public class ProductViewModel : NotifyPropertyChangedBase
	{
		private ProductCodeEnum _code;
		public ProductCodeEnum Code { 
			get => _code;
			set
			{
				if (_code != value)
				{
					_code = value;
                    FirePropertyChanged(nameof(Code));
					// DisplayName has no setter and is computed from Code, so bindings refresh it
					// only through this extra notification.
					FirePropertyChanged(nameof(DisplayName));
				}
			}
		}

		public string DisplayName
		{
			get
			{
				switch (this.Code)
				{
					case ProductCodeEnum.IncidentResponse:
						{
							return Properties.Resources.PRODUCT_INCIDENT_RESPONSE;
						}
					case ProductCodeEnum.EndpointProtection:
						{
							return Properties.Resources.PRODUCT_ENDPOINT_PROTECTION;
						}
					// Any code other than the two mapped ones gets an empty display name.
					default:
						{
							return string.Empty;
						}
				}
			}
		}

		private string _message = string.Empty;
		public string Message
		{
			get => _message;
			set {
                if (_message != value)
                {
                    _message = value;
                    FirePropertyChanged(nameof(Message));
                }
			}
		}

    }
}
