namespace Dali.DcaApp
{
	/// <summary>
	/// Receives the log messages and the progress of a long operation.
	/// </summary>
	public interface IProgressIndicator : IMessageDisplay
	{
		void LogMessage(string theMessage);

		void ShowProgress(int thePercent, string theText);
	}
}
