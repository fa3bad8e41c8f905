using System.ComponentModel;
using System.Windows;

namespace Dali.DcaApp
{
	#region Class ProgressTask
	/// <summary>
	/// A background worker that reports its progress, log messages and message boxes to an indicator (the UI's DaliDcaVM).
	/// </summary>
	public class ProgressTask : BackgroundWorker, IProgressIndicator
	{
		#region Attributes
		private readonly IProgressIndicator mIndicator;
		#endregion Attributes

		#region Constructor
		/// <summary>
		/// Makes a worker that reports to the given indicator; ReportProgress(percent[, text]) reaches its ShowProgress.
		/// </summary>
		public ProgressTask(IProgressIndicator theIndicator)
		{
			mIndicator = theIndicator;
			WorkerReportsProgress = true;
			ProgressChanged += (theSender, theArgs) => mIndicator.ShowProgress(theArgs.ProgressPercentage, theArgs.UserState as string);
		}
		#endregion Constructor

		#region IProgressIndicator
		/// <summary>
		/// Forwards the message to the indicator.
		/// </summary>
		public void LogMessage(string theMessage)
		{
			mIndicator.LogMessage(theMessage);
		}

		/// <summary>
		/// Forwards the progress to the indicator.
		/// </summary>
		public void ShowProgress(int thePercent, string theText)
		{
			mIndicator.ShowProgress(thePercent, theText);
		}

		/// <summary>
		/// Forwards the message box to the indicator.
		/// </summary>
		public MessageBoxResult ShowMessageBox(string theMessage,
			string theCaption = null,
			MessageBoxButton theButtons = MessageBoxButton.OK,
			MessageBoxImage theIcon = MessageBoxImage.None)
		{
			return mIndicator.ShowMessageBox(theMessage, theCaption, theButtons, theIcon);
		}
		#endregion IProgressIndicator
	}
	#endregion Class ProgressTask
}
