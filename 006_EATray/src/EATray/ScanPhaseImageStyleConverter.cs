using BribeTro;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace EATray
{
	/// <summary>
	/// Multi-binding converter: values[0] is the element used for resource lookup, values[1] the
	/// current scan phase. The parameter is the phase this element represents. As a MarkupExtension
	/// it can be used inline in XAML, and ProvideValue hands back this same instance.
	/// </summary>
	public class ScanPhaseImageStyleConverter : MarkupExtension, IMultiValueConverter
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger("ScanPhaseImageStyleConverter");

		/// <summary>
		/// Returns the image used for this phase - Current, Completed or Pending
		/// </summary>
		public Object Convert(Object[] values, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			// Make sure we have enough to compare
			if (values == null || values.Length < 2)
			{
				return null;
			}

			// This is the object we use to lookup the various styles
			FrameworkElement fe = values[0] as FrameworkElement;

			// If we can't find this element we're done
			if (fe == null)
			{
				return null;
			}

			// This tells us what phase we're looking to get the style for
			if (parameter == null)
			{
				return null;
			}

			// Both casts require ScanPhaseEnum values. Ordering relies on the enum's numbers
			// following scan order; for example, current 3 against element 1 gives the checked-off
			// style.
			ScanPhaseEnum currentScanPhase = (ScanPhaseEnum)values[1];
			ScanPhaseEnum testAgainst = (ScanPhaseEnum)parameter;

			// Is the current scan phase the same as this elements?

			// If so then we're currently on this phase
			if (currentScanPhase == testAgainst)
			{
				// Methodcall comment - Use (Style)TryFindResource(...) rather than (Style)FindResource(...), so that on main application class cast error, we do not get a hard crash. 
				return (Style)fe.TryFindResource("ScanPhaseCurrentPhaseStyle");
			}

			// Is the current scan phase greater than - This element has been completed and we're moving on
			if ((int)currentScanPhase > (int)testAgainst)
			{
				// Methodcall comment - (Style)TryFindResource(...) rather than (Style)FindResource(...), so that on main application class cast error, we do not get a hard crash.
				return (Style)fe.TryFindResource("ScanPhaseCheckedOffStyle");
			}

			// otherwise we haven't hit this phase yet so use the Pending Style
			// Methodcall comment - (Style)TryFindResource(...) rather than (Style)FindResource(...), so that on main application class cast error, we do not get a hard crash.
			return (Style)fe.TryFindResource("ScanPhaseHourGlassStyle");
		}

		/// <summary>
		/// Only one-way binding is supported; this logs and returns null.
		/// </summary>
		public Object[] ConvertBack(Object value, Type[] targetTypes, Object parameter, CultureInfo culture)
		{
			log.Error("ConvertBack not supported");
			return null;
		}

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			return this;
		}
	}
}
