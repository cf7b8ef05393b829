/*
 * Multi-value converter that picks the foreground brush for a scan phase label from application
 * resources. values[0] is the scan status, values[1] is the current phase, and the parameter is
 * the label's phase. The label of the current phase gets the accent brush while the scan is in
 * progress and the subtle brush otherwise; labels of phases already passed get the default brush.
 * Every other case, including wrong types or fewer than two values (the index exception is caught
 * and logged), ends with the subtle brush.
 */
using EATray.Logging;
using BribeTro;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace EATray
{
	public class ScanPhaseTextConverter : MarkupExtension, IMultiValueConverter
	{
		private const string Default = "EA.Brushes.Foreground.Default";
		private const string Accent = "EA.Brushes.Accent.Default";
		private const string Subtle = "EA.Brushes.Foreground.Subtle";
		private static readonly ILogger _log = LoggerFactoryExtensions.CreateLogger<ScanPhaseTextConverter>(EATray.Logging.AppLog.LoggerFactory);

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				if (values[0] is ScanStatus scanStatus && values[1] is ScanPhaseEnum phase && parameter is ScanPhaseEnum phaseParameter)
				{
					if (phase == phaseParameter)
					{
						return scanStatus == ScanStatus.InProgress ? (Brush)Application.Current.Resources[Accent] : (Brush)Application.Current.Resources[Subtle];
					}
					else if (phase > phaseParameter)
					{
						return (Brush)Application.Current.Resources[Default];
					}
				}
			}
			catch (Exception ex)
			{
                AppLog.Error(_log, ex);
            }

			// This fallback is outside the try block, so a missing resource key here is not
			// caught.
			return (Brush)Application.Current.Resources[Subtle];
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => null;
		
		public override object ProvideValue(IServiceProvider serviceProvider) => this;
	}
}
