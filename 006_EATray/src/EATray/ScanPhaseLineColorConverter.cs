/*
 * Multi-value converter that picks a line style for one step of a scan-progress display. values[0]
 * is the element whose resources are searched, values[1] is the current scan phase, and the
 * converter parameter is the phase that the line belongs to. It also serves as its own markup
 * extension, so XAML can create it inline.
 */
using EATray.Logging;
using BribeTro;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace EATray
{
	public class ScanPhaseLineColorConverter : MarkupExtension, IMultiValueConverter
	{
		private static readonly ILogger log = LoggerFactoryExtensions.CreateLogger<ScanPhaseLineColorConverter>(EATray.Logging.AppLog.LoggerFactory);

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if (values == null || values.Length < 2)
			{
				return null;
			}

			if (values[0] is not FrameworkElement relayPanel)
			{
				return null;
			}

			if (parameter == null)
			{
				return null;
			}

			// These are unboxing casts, so a bound value or parameter that is not a ScanPhaseEnum
			// throws here.
			ScanPhaseEnum currentPhase = (ScanPhaseEnum)values[1];
			ScanPhaseEnum phaseParameter = (ScanPhaseEnum)parameter;
			// The comparison is strict: the line for the current phase stays inactive, and only
			// lines for phases already passed become active.
			if (currentPhase > phaseParameter)
			{
				return relayPanel.TryFindResource("ScanPhaseActiveLineStyle");
			}
			else
			{
				return relayPanel.TryFindResource("ScanPhaseInactiveLineStyle");
			}
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
            // Only one-way bindings are supported; ConvertBack logs an error and returns null.
            AppLog.Error(log, "ConvertBack not supported");
            return null;
		}

		public override object ProvideValue(IServiceProvider serviceProvider) => this;
	}
}
