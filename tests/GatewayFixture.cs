using System.ComponentModel;
using Ets;

namespace Dali.DcaApp.Tests
{
	/// <summary>
	/// A device opened the way DcaAppMain.Open builds it, on a simulated gateway.
	/// </summary>
	internal class GatewayFixture
	{
		public GatewayFixture(params bool[] theColorCapable)
		{
			Gateway = new DaliGateway();
			for (int i = 0; i < theColorCapable.Length; i++)
			{
				Gateway.AddBallast(i, theColorCapable[i]);
			}
			BaseDevice = new Device("DALI Gateway", Gateway);
			Device = new DeviceWrapper(BaseDevice);
			ViewModel = new DaliDcaVM(Device);
		}

		public DaliGateway Gateway { get; }
		public Device BaseDevice { get; }
		public DeviceWrapper Device { get; }
		public DaliDcaVM ViewModel { get; }

		/// <summary>
		/// Runs a view's worker body on a ProgressTask built on the view model, as the views do.
		/// </summary>
		public ProgressTask Task(DoWorkEventHandler theWork)
		{
			ProgressTask task = new ProgressTask(ViewModel);
			task.DoWork += theWork;
			return task;
		}

		/// <summary>
		/// Brings the device ECGs of the line into the device, as the Synchronize step does.
		/// </summary>
		public void Synchronize()
		{
			using (DeviceConnection connection = Device.LConnection)
			{
				Device.Synchronize(connection, ViewModel);
			}
		}
	}
}
