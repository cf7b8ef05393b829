/*
 * Keeps a read-only attached flag that tells whether a TextBlock's text is currently cut off by
 * trimming. A class-wide handler is registered once for every TextBlock. It recomputes the flag
 * each time the mouse enters a block, measuring the full text with FormattedText against the
 * block's arranged size. The value is refreshed only on mouse enter, so it can lag behind size or
 * text changes until the next hover.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxleRel.WPF.Helpers
{
    public class TextBlockService
    {
        /// <summary>
        /// Only this class can set the value, through the key; others read IsTextTrimmedProperty,
        /// which defaults to false.
        /// </summary>
        public static readonly DependencyPropertyKey IsTextTrimmedKey =
            DependencyProperty.RegisterAttachedReadOnly(
                "IsTextTrimmed",
                typeof(bool),
                typeof(TextBlockService),
                new PropertyMetadata(false));

        public static readonly DependencyProperty IsTextTrimmedProperty =
            IsTextTrimmedKey.DependencyProperty;

        static TextBlockService()
        {
            // The final true makes the handler run even for MouseEnter events already marked as
            // handled.
            EventManager.RegisterClassHandler(
                typeof(TextBlock),
                TextBlock.MouseEnterEvent,
                new RoutedEventHandler(OnTextBlockMouseEnter),
                true);
        }

        [AttachedPropertyBrowsableForType(typeof(TextBlock))]
        public static bool GetIsTextTrimmed(TextBlock target)
        {
            return (bool)target.GetValue(IsTextTrimmedProperty);
        }

        private static void OnTextBlockMouseEnter(object sender, EventArgs e)
        {
            TextBlock textBlock = sender as TextBlock;
            if (textBlock == null) return;

            // Without trimming nothing is cut off, so the flag is reset without measuring.
            if (textBlock.TextTrimming == TextTrimming.None)
            {
                textBlock.SetValue(IsTextTrimmedKey, false);
                return;
            }

            // Invoke runs the measurement synchronously on the element's dispatcher thread and
            // returns its result.
            bool isTextTrimmed = textBlock.Dispatcher.Invoke(() => CalculateIsTextTrimmed(textBlock));
            textBlock.SetValue(IsTextTrimmedKey, isTextTrimmed);
        }

        private static bool CalculateIsTextTrimmed(TextBlock textBlock)
        {
            // Until layout has arranged the block, ActualWidth and ActualHeight are not settled,
            // so the previous flag value is kept.
            if (!textBlock.IsArrangeValid) return GetIsTextTrimmed(textBlock);

            Typeface typeface = new Typeface(
                textBlock.FontFamily,
                textBlock.FontStyle,
                textBlock.FontWeight,
                textBlock.FontStretch);

            // FormattedText is used to measure the whole width of the text held up by TextBlock container
            FormattedText formattedText = new FormattedText(
                textBlock.Text,
                Thread.CurrentThread.CurrentUICulture,
                textBlock.FlowDirection,
                typeface,
                textBlock.FontSize,
                textBlock.Foreground,
                VisualTreeHelper.GetDpi(textBlock).PixelsPerDip)
            {
                MaxTextWidth = textBlock.ActualWidth
            };
            // Counts as trimmed when the wrapped text is taller than the block or its widest
            // unbreakable run is wider than the available width. Convert.ToInt32 rounds to the
            // nearest integer, so heights of 20.4 and 20.0 both become 20 and do not count as
            // overflow.
            return Convert.ToInt32(formattedText.Height) > Convert.ToInt32(textBlock.ActualHeight) || Convert.ToInt32(formattedText.MinWidth) > Convert.ToInt32(formattedText.MaxTextWidth);
        }
    }
}
