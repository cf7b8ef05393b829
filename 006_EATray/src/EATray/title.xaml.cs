/*
 * Code-behind for the Title user control; construction only loads its markup.
 */
using System.Diagnostics.CodeAnalysis;
using System.Timers;
using System.Windows;

using System.Windows.Controls;

namespace EATray
{
	public partial class Title : UserControl
	{
		public Title()
		{
			InitializeComponent();
		}
	}
}
