/*
 * Scan progress panel code-behind; construction only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace EATray
{
    public partial class ScanProgressPanel : UserControl
    {
		public ScanProgressPanel()
		{
			InitializeComponent();
		}
    }
}
