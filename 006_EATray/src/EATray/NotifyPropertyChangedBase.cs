/*
 * Base for view models that raise PropertyChanged by name; subclasses call FirePropertyChanged
 * after changing a value, and nothing is raised when no handler is attached.
 */
using BribeTro;
using System.ComponentModel;

namespace EATray
{
	public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void FirePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
