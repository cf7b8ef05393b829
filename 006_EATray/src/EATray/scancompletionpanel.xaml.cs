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
		/// Walks up the logical tree and stops only at an element whose immediate base type is
		/// Window.
		/// </summary>
		private Window GetTopParent()
		{
			DependencyObject current = this.Parent;

			do
			{
				current = LogicalTreeHelper.GetParent(current);
			}
			while (current.GetType().BaseType != typeof(Window));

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
