using System;

namespace Dali.DcaApp
{
	/// <summary>
	/// One open access to the gateway through the host. The device is busy while it is open.
	/// </summary>
	public class DeviceConnection : IDisposable
	{
		#region Attributes
		private readonly DeviceWrapper mDevice;
		private Ets.DeviceAccess mAccess;
		#endregion Attributes

		/// <summary>
		/// Opens the access; throws when the gateway can't be reached.
		/// </summary>
		internal DeviceConnection(DeviceWrapper theDevice, bool theConnectionOriented)
		{
			mAccess = theDevice.BaseDevice.OpenAccess(theConnectionOriented);
			mDevice = theDevice;
			mDevice.ConnectionOpened();
		}

		#region Public methods
		public byte[] ReadProperty(int thePropertyId, int theIndex)
		{
			return mAccess.ReadProperty(thePropertyId, theIndex);
		}

		/// <summary>
		/// Writes a property; true when the gateway accepted it.
		/// </summary>
		public bool WriteProperty(int thePropertyId, int theIndex, byte[] theData)
		{
			return mAccess.WriteProperty(thePropertyId, theIndex, theData);
		}

		public void Dispose()
		{
			if (mAccess != null)
			{
				mAccess.Dispose();
				mAccess = null;
				mDevice.ConnectionClosed();
			}
		}
		#endregion Public methods
	}
}
