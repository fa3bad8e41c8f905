// Stand-in for the host's (ETS) bus access to a device: reads and writes the gateway's
// interface object properties, connection-oriented or connectionless.
using System;


namespace Ets
{
	#region Class DeviceAccess
	/// <summary>
	/// An open bus access to a gateway; usable until disposed or until the gateway becomes unreachable.
	/// </summary>
	public class DeviceAccess : IDisposable
	{
		#region Attributes
		private readonly DaliGateway mGateway;
		private bool mIsDisposed;
		#endregion Attributes

		#region Construction
		internal DeviceAccess(DaliGateway theGateway, bool theConnectionOriented)
		{
			mGateway = theGateway;
			IsConnectionOriented = theConnectionOriented;
		}
		#endregion Construction

		#region Properties
		/// <summary>
		/// True for a connection-oriented access, false for connectionless.
		/// </summary>
		public bool IsConnectionOriented { get; }
		#endregion Properties

		#region Public methods
		/// <summary>
		/// Reads element theIndex of property thePropertyId of the gateway.
		/// </summary>
		public byte[] ReadProperty(int thePropertyId, int theIndex)
		{
			CheckOpen();
			return mGateway.ReadProperty(thePropertyId, theIndex);
		}

		/// <summary>
		/// Writes theData to element theIndex of property thePropertyId; true when the gateway accepts it.
		/// </summary>
		public bool WriteProperty(int thePropertyId, int theIndex, byte[] theData)
		{
			CheckOpen();
			return mGateway.WriteProperty(thePropertyId, theIndex, theData);
		}

		/// <summary>
		/// Closes the access.
		/// </summary>
		public void Dispose()
		{
			mIsDisposed = true;
		}
		#endregion Public methods

		#region Private methods
		private void CheckOpen()
		{
			if (mIsDisposed)
			{
				throw new InvalidOperationException("The device access is closed.");
			}
			if (!mGateway.IsReachable)
			{
				throw new InvalidOperationException("The device is not reachable.");
			}
		}
		#endregion Private methods
	}
	#endregion Class DeviceAccess
}
