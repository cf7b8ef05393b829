/*
 * A WPF text block that shows a file path shortened to fit its current size, or shows plain text
 * unchanged when the value has no directory part. After load, a change to PathOrText recomputes
 * the text through the property's change callback, while Loaded and SizeChanged recompute it
 * through UpdateTextIfNeeded. That method remembers the last measured width and height so it skips
 * work when the size has not changed. GetTrimmedPathOrText measures candidate strings with the
 * control's own font and DPI and keeps dropping characters from the end of the directory until the
 * text fits.
 */
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EATray 
{
	public class PathTrimmingTextBlock : TextBlock, INotifyPropertyChanged
	{
		public static readonly DependencyProperty PathOrTextProperty = DependencyProperty.Register("PathOrText", typeof(string), typeof(PathTrimmingTextBlock), new UIPropertyMetadata("", OnPathOrTextChanged));
		private double _lastActualHeight;
		private double _lastActualWidth;

		public PathTrimmingTextBlock() : base()
		{
			Loaded += PathTrimmingTextBlock_Loaded;
			SizeChanged += PathTrimmingTextBlock_SizeChanged;
		}

		public string PathOrText
		{
			get { return (string)GetValue(PathOrTextProperty); }
			set { SetValue(PathOrTextProperty, value); }
		}

		private static void OnPathOrTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var block = (PathTrimmingTextBlock)d;
			// Before the control is loaded the callback does nothing, and the Loaded handler
			// computes the first text instead.
			if (block.IsLoaded)
			{
				block.Text = block.GetTrimmedPathOrText(block.ActualWidth, block.ActualHeight);
			}
		}

		/// <summary>
		/// True only when GetDirectoryName returns a non-empty directory. For example, "report.txt"
		/// gives an empty directory and a drive root gives null, so both count as plain text. Any
		/// exception from path parsing is swallowed and also treated as having no path.
		/// </summary>
		private bool HasPath
		{
			get
			{
				var hasPath = false;
				if (string.IsNullOrWhiteSpace(PathOrText))
				{
					return false;
				}

				try
				{
					var dir = Path.GetDirectoryName(PathOrText);
					if (dir != null)
					{
						hasPath = dir.Length > 0;
					}
				}
				catch (Exception)
				{
				}

				return hasPath;
			}
		}

		private void PathTrimmingTextBlock_Loaded(object sender, RoutedEventArgs e)
		{
			UpdateTextIfNeeded(false);
		}

		private void PathTrimmingTextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateTextIfNeeded(true);
		}

		private void UpdateTextIfNeeded(bool checkIsLoaded)
		{
			// Loaded passes false to skip the IsLoaded test, while size changes only act once the
			// control is loaded.
			if (!checkIsLoaded || (checkIsLoaded && IsLoaded))
			{
				// PathOrText changes are recalculated by the property's change callback; here only
				// a size change or Loaded does.
				if (_lastActualWidth != ActualWidth ||
					_lastActualHeight != ActualHeight)
				{
					Text = GetTrimmedPathOrText(ActualWidth, ActualHeight);
					_lastActualWidth = ActualWidth;
					_lastActualHeight = ActualHeight;
				}
			}
		}

		private string GetTrimmedPathOrText(double width, double height)
		{
			if (!HasPath)
			{
				return PathOrText;
			}

			var dir = Path.GetDirectoryName(PathOrText);
			var file = Path.GetFileName(PathOrText);
			FormattedText formattedText;
			var fits = false;
			var trimmed = false;
			var text = string.Empty;
			// Each pass measures dir + "...\" + file. If it is wider or taller than the given
			// size, one character is dropped from the end of dir. For example, "C:\data\logs" with
			// "a.txt" tries "C:\data\logs...\a.txt", then "C:\data\log...\a.txt", and so on. Once
			// dir runs out, the result is "...\a.txt" without being measured.
			do
			{
				var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
				text = dir + @"...\" + file;
				formattedText = new FormattedText(text, System.Threading.Thread.CurrentThread.CurrentCulture, FlowDirection, typeface, FontSize, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
				formattedText.MaxTextWidth = width;
				// MinWidth is the narrowest width the text can wrap to, so the text fits only if
				// that width and the wrapped height both stay inside the control.
				fits = formattedText.MinWidth <= formattedText.MaxTextWidth && formattedText.Height <= height;

				if (!fits)
				{
					trimmed = true;
					dir = dir.Substring(0, dir.Length - 1);
					if (dir.Length == 0)
					{
						return @"...\" + file;
					}
				}
			}
			while (!fits);

			// When the first candidate already fits, the original path is returned without the
			// inserted ellipsis.
			if (!trimmed) return PathOrText;

			return text;
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private void RaisePropertyChanged(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
	}
}
