using System.Windows;
using System.Windows.Data;
using Dali.DcaApp;
using Dali.DcaApp.Localization;

namespace Melvaria.Dali.DcaApp
{
	#region Class DcaAppMain
	/// <summary>
	/// The plug-in's entry point for the host: opens the UI for a device and saves its data on close.
	/// </summary>
	public class DcaAppMain
	{
		#region Attributes
		private static readonly DcaAppMain mInstance = new DcaAppMain();
		private DeviceWrapper mActiveDevice;
		#endregion Attributes

		#region Constructor
		private DcaAppMain()
		{
		}
		#endregion Constructor

		#region Properties
		/// <summary>
		/// The one instance of the process.
		/// </summary>
		public static DcaAppMain Instance
		{
			get { return mInstance; }
		}

		/// <summary>
		/// The dialog that Open returned last.
		/// </summary>
		public MainDialog ActiveUI { get; private set; }
		#endregion Properties

		#region Public methods
		/// <summary>
		/// Makes the UI for the host's device: a MainDialog whose DataContext is the device's DaliDcaVM.
		/// </summary>
		public MainDialog Open(Ets.Device theDevice)
		{
			mActiveDevice = new DeviceWrapper(theDevice);
			ActiveUI = new MainDialog { DataContext = new DaliDcaVM(mActiveDevice) };

			// Workers add and remove items of these collections while the views show them.
			BindingOperations.EnableCollectionSynchronization(mActiveDevice.DeviceECGs, mActiveDevice.DeviceECGs);
			foreach (var scene in mActiveDevice.Scenes)
			{
				BindingOperations.EnableCollectionSynchronization(scene.Items, scene.Items);
			}
			foreach (var template in mActiveDevice.Templates)
			{
				BindingOperations.EnableCollectionSynchronization(template.Commands, template.Commands);
			}

			return ActiveUI;
		}

		/// <summary>
		/// Saves the device data into the host's device (when the host closes the plug-in).
		/// </summary>
		public void Close()
		{
			if (mActiveDevice != null)
			{
				mActiveDevice.Save();
			}
		}

		/// <summary>
		/// Shows a short help on the three views.
		/// </summary>
		public void ShowAppHelp()
		{
			ActiveUI.ShowMessageBox(XmlLangDictionary.Get("HELP_TEXT",
				"Commissioning: drag the DALI devices found on the line onto the planned ECGs and the ECGs into groups; " +
				"the toolbar runs New/Post Installation, Synchronize, Restore, Easy Replace and Status.\n\n" +
				"Scenes: drag groups into a scene, set their level and colour, then download and test the scene.\n\n" +
				"Templates: add time commands (value or colour, fade time, time, weekdays), tick the member groups, then download."),
				XmlLangDictionary.Get("HELP_CAPTION", "Help"), MessageBoxButton.OK, MessageBoxImage.Information);
		}
		#endregion Public methods
	}
	#endregion Class DcaAppMain
}
