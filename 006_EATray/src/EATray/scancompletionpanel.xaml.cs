using System;
using System.Windows;
using System.Windows.Controls;

namespace EATray
{
    public partial class ScanCompletionPanel : UserControl
    {
    public ScanCompletionPanel()
        {
            InitializeComponent();
        }

		/// <summary>
		/// Walks up the logical tree and stops at the first element that is a
		/// Window.
		/// </summary>
		private Window GetTopParent()
		{
			DependencyObject current = this.Parent;

			while (current != null && !(current is Window))
			{
				current = LogicalTreeHelper.GetParent(current);
			}

			return current as Window;
		}
        
        /// <summary>
        /// The close button shuts the hosting window.
        /// </summary>
        private void OnClose(Object sender, RoutedEventArgs e)
        {
            Window parent = GetTopParent();
            if (parent != null)
            {
			    parent.Close();
            }
		}
    }
}
