/*
 * Collapses an element when the bound value is null, empty or not a string at all, because "as
 * string" yields null for other types; a whitespace-only string still counts as visible.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace EATray
{
	public class StringNullOrEmptyToVisibilityConverter : MarkupExtension, IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// Only one-way bindings are supported; ConvertBack returns null.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}

		public override object ProvideValue(IServiceProvider serviceProvider) => this;
	}
}
