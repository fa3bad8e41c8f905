// The host's part: opens the plug-in for a stand-in device with a simulated gateway in a window, as the host does (runs on Windows).
using System;
using System.Windows;
using Ets;
using Melvaria.Dali.DcaApp;

namespace Example
{
	#region Class Program
	/// <summary>
	/// Starts the plug-in for a stand-in gateway device.
	/// </summary>
	public static class Program
	{
		#region Public methods
		/// <summary>
		/// Makes the device and its DALI line, shows the plug-in in a window and saves its data when the window closes.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			var gateway = new DaliGateway();
			gateway.AddBallast(0);
			gateway.AddBallast(1);
			gateway.AddBallast(2, true);
			gateway.AddBallast(3, true);
			gateway.AddBallast();
			gateway.AddBallast(Ballast.NO_ADDRESS, true);
			var device = new Device("DALI Gateway", gateway);

			var application = new Application();
			var window = new Window { Title = device.Name, Width = 1024, Height = 720 };
			window.Content = DcaAppMain.Instance.Open(device);
			window.Closed += (theSender, theArgs) => DcaAppMain.Instance.Close();
			application.Run(window);
		}
		#endregion Public methods
	}
	#endregion Class Program
}
