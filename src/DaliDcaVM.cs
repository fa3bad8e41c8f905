using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Dali.DcaApp
{
	#region Class DaliDcaVM
	/// <summary>
	/// The view model of MainDialog: the active device, and the status and progress its footer shows.
	/// </summary>
	public class DaliDcaVM : IProgressIndicator, INotifyPropertyChanged
	{
		#region Attributes
		private string mStatusText = string.Empty;
		private string mProgressText = string.Empty;
		private int mProgressValue;
		#endregion Attributes

		#region Constructor
		/// <summary>
		/// Makes the view model of the given device.
		/// </summary>
		public DaliDcaVM(DeviceWrapper theDevice)
		{
			ActiveDevice = theDevice;
		}
		#endregion Constructor

		#region Properties
		/// <summary>
		/// The device the views show.
		/// </summary>
		public DeviceWrapper ActiveDevice { get; private set; }

		/// <summary>
		/// The last logged message (footer status text).
		/// </summary>
		public string StatusText
		{
			get { return mStatusText; }
			private set { mStatusText = value; NotifyPropertyChanged(); }
		}

		/// <summary>
		/// The text of the current progress (footer progress info); empty when none.
		/// </summary>
		public string ProgressText
		{
			get { return mProgressText; }
			private set { mProgressText = value; NotifyPropertyChanged(); }
		}

		/// <summary>
		/// The percentage of the current progress (footer progress bar).
		/// </summary>
		public int ProgressValue
		{
			get { return mProgressValue; }
			private set { mProgressValue = value; NotifyPropertyChanged(); }
		}
		#endregion Properties

		#region IProgressIndicator
		/// <summary>
		/// Shows the message in the footer's status text.
		/// </summary>
		public void LogMessage(string theMessage)
		{
			StatusText = theMessage;
		}

		/// <summary>
		/// Shows the percentage and text in the footer; a null text clears the progress text.
		/// </summary>
		public void ShowProgress(int thePercent, string theText)
		{
			ProgressValue = thePercent;
			ProgressText = theText ?? string.Empty;
		}

		/// <summary>
		/// Shows a message box through the plug-in's active UI.
		/// </summary>
		public MessageBoxResult ShowMessageBox(string theMessage,
			string theCaption = null,
			MessageBoxButton theButtons = MessageBoxButton.OK,
			MessageBoxImage theIcon = MessageBoxImage.None)
		{
			return Melvaria.Dali.DcaApp.DcaAppMain.Instance.ActiveUI.ShowMessageBox(theMessage, theCaption, theButtons, theIcon);
		}
		#endregion IProgressIndicator

		#region INotifyPropertyChanged
		/// <summary>
		/// Raised when a property changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged([CallerMemberName] string thePropertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(thePropertyName));
		}
		#endregion INotifyPropertyChanged
	}
	#endregion Class DaliDcaVM
}
