/*
 * Header user control code-behind; construction only loads its markup.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace EATray
{
	public partial class Header : UserControl
	{
		public Header()
		{
			InitializeComponent();
		}
	}
}
