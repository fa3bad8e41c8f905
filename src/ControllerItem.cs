using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dali.DcaApp
{
	/// <summary>
	/// Base of the items the views show: planned ECGs, device ECGs and groups.
	/// </summary>
	public abstract class ControllerItem : INotifyPropertyChanged
	{
		protected ControllerItem(int theIndex)
		{
			Index = theIndex;
		}

		#region Properties
		public int Index { get; }
		#endregion Properties

		#region INotifyPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;

		protected void NotifyPropertyChanged([CallerMemberName] string thePropertyName = "")
		{
			if (PropertyChanged != null && !String.IsNullOrEmpty(thePropertyName))
			{
				PropertyChanged(this, new PropertyChangedEventArgs(thePropertyName));
			}
		}
		#endregion INotifyPropertyChanged
	}
}
