/*
 * Multi-value converter that shows a phase's indicator only while that phase is current and the
 * scan status is InProgress. Every other case returns Hidden, which keeps the element's layout
 * space, unlike Collapsed. Type mismatches also fall through to Hidden, and exceptions such as too
 * few values are logged first.
 */
using EATray.Logging;
using BribeTro;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace EATray
{
	public class ScanPhaseVisibilityConverter : MarkupExtension, IMultiValueConverter
	{
		private static readonly ILogger _log = LoggerFactoryExtensions.CreateLogger<ScanPhaseVisibilityConverter>(EATray.Logging.AppLog.LoggerFactory);

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				if (values[0] is ScanStatus scanStatus && values[1] is ScanPhaseEnum phase && parameter is ScanPhaseEnum phaseParameter)
				{
					if (phase == phaseParameter)
					{
						return scanStatus == ScanStatus.InProgress ? Visibility.Visible : Visibility.Hidden;
					}
				}
			}
			catch (Exception ex)
			{
                AppLog.Error(_log, ex);
            }

			return Visibility.Hidden;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => null;
		
		public override object ProvideValue(IServiceProvider serviceProvider) => this;
	}
}
