// Stand-in for the host's (ETS) device object: the gateway's device in the project, with its
// stored binary data and access to the gateway's interface object over the bus.
using System;


namespace Ets
{
	#region Class Device
	/// <summary>
	/// A device of the host's project: name, stored binary data and bus access to its gateway.
	/// </summary>
	public class Device
	{
		#region Construction
		/// <summary>
		/// Makes a device named theName whose bus access reaches theGateway.
		/// </summary>
		public Device(string theName, DaliGateway theGateway)
		{
			Name = theName;
			Gateway = theGateway;
			BinaryDatas = new BinaryDataCollection();
		}
		#endregion Construction

		#region Properties
		/// <summary>
		/// The device name shown by the host.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// The simulated gateway behind the device.
		/// </summary>
		public DaliGateway Gateway { get; }

		/// <summary>
		/// Binary data the host stores with the device in its project.
		/// </summary>
		public BinaryDataCollection BinaryDatas { get; }

		/// <summary>
		/// True when the gateway answers on the bus.
		/// </summary>
		public bool IsReachable => Gateway != null && Gateway.IsReachable;
		#endregion Properties

		#region Public methods
		/// <summary>
		/// Opens a bus access to the gateway; throws InvalidOperationException when it is not reachable.
		/// </summary>
		public DeviceAccess OpenAccess(bool theConnectionOriented)
		{
			if (!IsReachable)
			{
				throw new InvalidOperationException("Device '" + Name + "' is not reachable.");
			}
			return new DeviceAccess(Gateway, theConnectionOriented);
		}
		#endregion Public methods
	}
	#endregion Class Device
}
