namespace Dali.DcaApp
{
	/// <summary>
	/// A DALI device found on the gateway's line; Index is its short address.
	/// </summary>
	public class DevECG : ControllerItem
	{
		#region Attributes
		private bool mIsColorCapable;
		private byte mStatus;
		#endregion Attributes

		public DevECG(int theIndex, bool theIsColorCapable) : base(theIndex)
		{
			mIsColorCapable = theIsColorCapable;
		}

		#region Properties
		public bool IsColorCapable
		{
			get
			{
				return mIsColorCapable;
			}

			internal set
			{
				mIsColorCapable = value;
				NotifyPropertyChanged();
			}
		}

		public bool LampFailure { get { return (mStatus & ETSParameters.STATUS_LAMP_FAILURE) != 0; } }

		public bool EcgFailure { get { return (mStatus & ETSParameters.STATUS_ECG_FAILURE) != 0; } }
		#endregion Properties

		/// <summary>
		/// Takes the status bits that the gateway reports for this address.
		/// </summary>
		internal void SetStatus(byte theStatus)
		{
			mStatus = theStatus;
			NotifyPropertyChanged(nameof(LampFailure));
			NotifyPropertyChanged(nameof(EcgFailure));
		}

		public override string ToString()
		{
			return "DALI " + Index;
		}
	}
}
