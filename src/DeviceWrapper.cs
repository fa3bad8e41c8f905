using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml;
using ColorPicker.Base;
using Dali.DcaApp.Localization;
using Dali.DcaApp.Scenes;
using Dali.DcaApp.Templates;

namespace Dali.DcaApp
{
	/// <summary>
	/// The gateway device as the plug-in sees it: planned ECGs, groups, the device ECGs found on
	/// the DALI line, scenes and templates, and the operations that exchange them with the gateway.
	/// </summary>
	public class DeviceWrapper : INotifyPropertyChanged
	{
		#region Constants
		/// <summary>
		/// Name of the host's binary data that keeps the plug-in's data between sessions.
		/// </summary>
		public const string BACKUP_STORE = "DaliDcaBackup";
		public const int MAX_TPL_COMMANDS = 128;
		public const int ECG_COUNT = 64;
		public const int GROUP_COUNT = 16;
		public const int SCENE_COUNT = 16;
		public const int TEMPLATE_COUNT = 16;
		private const int ANSWER_POLL_MS = 200;
		#endregion Constants

		#region Attributes
		private Scene mActiveScene;
		private Tpl mActiveTemplate;
		private bool mHasDirtyScene;
		private int mTplCmdCount;
		private int mOpenConnections;
		#endregion Attributes

		public DeviceWrapper(Ets.Device theDevice)
		{
			BaseDevice = theDevice;
			ECGs = new ObservableCollection<ECG>(Enumerable.Range(0, ECG_COUNT).Select(theIndex => new ECG(theIndex)));
			Groups = new ObservableCollection<Group>(Enumerable.Range(0, GROUP_COUNT).Select(theIndex => new Group(theIndex, ECGs)));
			DeviceECGs = new ObservableCollection<DevECG>();
			Scenes = new ObservableCollection<Scene>(Enumerable.Range(0, SCENE_COUNT).Select(theIndex => new Scene(theIndex)));
			foreach (Scene scene in Scenes)
			{
				scene.PropertyChanged += (theSender, theArgs) => HasDirtyScene = true;
			}
			Templates = new ObservableCollection<Tpl>(Enumerable.Range(0, TEMPLATE_COUNT).Select(theIndex => new Tpl(theIndex)));
			mActiveScene = Scenes[0];
			mActiveTemplate = Templates[0];
		}

		#region Properties
		public Ets.Device BaseDevice { get; }

		/// <summary>
		/// The 64 planned ECGs.
		/// </summary>
		public ObservableCollection<ECG> ECGs { get; }

		/// <summary>
		/// The 16 DALI groups; a group's index is its position.
		/// </summary>
		public ObservableCollection<Group> Groups { get; }

		/// <summary>
		/// The device ECGs found on the line and not assigned to a planned ECG, by address.
		/// </summary>
		public ObservableCollection<DevECG> DeviceECGs { get; }

		public ObservableCollection<Scene> Scenes { get; }

		public Scene ActiveScene
		{
			get { return mActiveScene; }
			set { mActiveScene = value; NotifyPropertyChanged(); }
		}

		/// <summary>
		/// True once a scene changed since the last download.
		/// </summary>
		public bool HasDirtyScene
		{
			get { return mHasDirtyScene; }
			set { mHasDirtyScene = value; NotifyPropertyChanged(); }
		}

		public ObservableCollection<Tpl> Templates { get; }

		public Tpl ActiveTemplate
		{
			get { return mActiveTemplate; }
			set { mActiveTemplate = value; NotifyPropertyChanged(); }
		}

		/// <summary>
		/// True while a template changed since the last download; setting it sets every template.
		/// </summary>
		public bool HasDirtyTemplate
		{
			get
			{
				return Templates.Any(theTpl => theTpl.IsDirty);
			}

			set
			{
				foreach (Tpl tpl in Templates)
				{
					tpl.IsDirty = value;
				}
				NotifyPropertyChanged();
			}
		}

		/// <summary>
		/// The number of template commands of all templates, which the gateway limits.
		/// </summary>
		public int TplCmdCount { get { return mTplCmdCount; } }

		/// <summary>
		/// True while a connection to the gateway is open.
		/// </summary>
		public bool IsBusy { get { return mOpenConnections > 0; } }

		public bool IsConnectionAvailable { get { return BaseDevice.IsReachable; } }

		/// <summary>
		/// A new connection-oriented access, for downloads.
		/// </summary>
		public DeviceConnection Connection { get { return new DeviceConnection(this, true); } }

		/// <summary>
		/// A new connectionless access, for commands.
		/// </summary>
		public DeviceConnection LConnection { get { return new DeviceConnection(this, false); } }
		#endregion Properties

		#region Connection
		internal void ConnectionOpened()
		{
			Interlocked.Increment(ref mOpenConnections);
		}

		internal void ConnectionClosed()
		{
			Interlocked.Decrement(ref mOpenConnections);
		}

		/// <summary>
		/// Sends a command over a connection of its own; true when the gateway accepted it.
		/// </summary>
		public bool SendCommand(ETSParameters.CommandProp theCommand)
		{
			using (DeviceConnection connection = LConnection)
			{
				return SendCommand(theCommand, connection);
			}
		}

		public bool SendCommand(ETSParameters.CommandProp theCommand, DeviceConnection theConnection)
		{
			return theConnection.WriteProperty(ETSParameters.PID_COMMAND, 0, new byte[] { (byte)theCommand.Cmd, theCommand.Param1, theCommand.Param2 });
		}

		public bool SendCommand(ETSParameters.CommandExtProp theCommand, DeviceConnection theConnection)
		{
			byte[] data = new byte[] { (byte)theCommand.CmdFunc, theCommand.Target, 0, 0, 0, 0, theCommand.Index, theCommand.MembersHi };
			PutUInt(data, 2, theCommand.ColorVal);
			return theConnection.WriteProperty(ETSParameters.PID_COMMAND_EXT, 0, data);
		}

		/// <summary>
		/// Polls the answer of the last long command until it is done, failed or the seconds run
		/// out, showing theFormat with the answer's two counts. True when done.
		/// </summary>
		public bool WaitForAnswer(DeviceConnection theConnection, int theSeconds, IProgressIndicator theProgress, string theFormat)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (true)
			{
				byte[] answer = theConnection.ReadProperty(ETSParameters.PID_ANSWER, 0);
				int percent = answer[0] == ETSParameters.ANSWER_BUSY ? (int)Math.Min(99, watch.ElapsedMilliseconds / (10 * theSeconds)) : 100;
				theProgress.ShowProgress(percent, String.Format(theFormat, answer[1], answer[2]));
				if (answer[0] != ETSParameters.ANSWER_BUSY)
				{
					return answer[0] == ETSParameters.ANSWER_DONE;
				}
				if (watch.Elapsed.TotalSeconds >= theSeconds)
				{
					return false;
				}
				Thread.Sleep(ANSWER_POLL_MS);
			}
		}
		#endregion Connection

		#region ECGs
		/// <summary>
		/// Forgets every device ECG, before a new installation gives all ballasts new addresses.
		/// </summary>
		public void InitEcgs()
		{
			foreach (ECG ecg in ECGs)
			{
				ecg.DeviceEcg = null;
			}
			lock (DeviceECGs)
			{
				DeviceECGs.Clear();
			}
		}

		/// <summary>
		/// Reads ECG_INFO for all addresses: keeps the device ECGs still present, adds new ones to
		/// DeviceECGs and drops the vanished ones, unassigning their ECGs.
		/// </summary>
		public void Synchronize(DeviceConnection theConnection, IProgressIndicator theProgress)
		{
			string text = XmlLangDictionary.Get("PROGRESS_SYNC", "Synchronizing...");
			List<DevECG> before = AllDeviceEcgs();
			for (int address = 0; address < ECG_COUNT; address++)
			{
				byte[] info = theConnection.ReadProperty(ETSParameters.PID_ECG_INFO, address);
				DevECG known = before.FirstOrDefault(theDeviceEcg => theDeviceEcg.Index == address);
				if (info[0] != 0)
				{
					if (known == null)
					{
						known = new DevECG(address, false);
						InsertDeviceEcg(known);
					}
					known.IsColorCapable = info[1] != 0;
					known.SetStatus(info[2]);
				}
				else if (known != null)
				{
					DeleteDeviceECG(known);
				}
				theProgress.ShowProgress((address + 1) * 100 / ECG_COUNT, text);
			}
		}

		/// <summary>
		/// Writes the assignments and groups of all planned ECGs to the gateway, then synchronizes.
		/// </summary>
		public void Commissioning(DeviceConnection theConnection, IProgressIndicator theProgress)
		{
			string text = XmlLangDictionary.Get("PROGRESS_COMMISSIONING", "Commissioning...");
			foreach (ECG ecg in ECGs)
			{
				byte address = ecg.IsAssigned ? (byte)ecg.DeviceEcg.Index : ETSParameters.NONE;
				byte group = ecg.HasGroup ? (byte)ecg.Group.Index : ETSParameters.NONE;
				theConnection.WriteProperty(ETSParameters.PID_ECG_CONFIG, ecg.Index, new byte[] { address, group });
				theProgress.ShowProgress((ecg.Index + 1) * 100 / ECG_COUNT, text);
			}
			Synchronize(theConnection, theProgress);
		}

		/// <summary>
		/// Writes all device data to the gateway over one connection and has it program the
		/// scenes and templates.
		/// </summary>
		public void Restore(IProgressIndicator theProgress)
		{
			using (DeviceConnection connection = Connection)
			{
				Commissioning(connection, theProgress);
				WriteScenes(connection, theProgress, true);
				WriteTemplates(connection, theProgress);
				if (SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.SceneSync }, connection))
				{
					WaitForAnswer(connection, 180, theProgress, XmlLangDictionary.Get("PROGRESS_PROGSCENE", "Programming scene...{0}"));
				}
				if (SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.ColorSync }, connection))
				{
					WaitForAnswer(connection, 180, theProgress, XmlLangDictionary.Get("PROGRESS_PROGTPL", "Programming template...{0}"));
				}
			}
		}

		/// <summary>
		/// Lets present unaddressed ballasts take the addresses of missing ones, then synchronizes.
		/// </summary>
		public void EasyReplace(IProgressIndicator theProgress)
		{
			using (DeviceConnection connection = LConnection)
			{
				if (SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.EasyReplace }, connection) &&
					WaitForAnswer(connection, 300, theProgress, XmlLangDictionary.Get("PROGRESS_REPLACEDECG", "Replaced ECGs...({0})")))
				{
					Synchronize(connection, theProgress);
				}
			}
		}

		/// <summary>
		/// Reads the lamp and ECG failure status of every known device ECG.
		/// </summary>
		public void UpdateStatusData(DeviceConnection theConnection, IProgressIndicator theProgress)
		{
			List<DevECG> known = AllDeviceEcgs();
			string text = XmlLangDictionary.Get("PROGRESS_STATUS", "Reading status...");
			for (int i = 0; i < known.Count; i++)
			{
				known[i].SetStatus(theConnection.ReadProperty(ETSParameters.PID_ECG_INFO, known[i].Index)[2]);
				theProgress.ShowProgress((i + 1) * 100 / known.Count, text);
			}
		}

		/// <summary>
		/// Assigns the device ECG to the planned ECG; a device ECG it had before goes back to
		/// DeviceECGs.
		/// </summary>
		public void AssignEcg(ECG theEcg, DevECG theDeviceEcg)
		{
			UnassignEcg(theEcg);
			lock (DeviceECGs)
			{
				DeviceECGs.Remove(theDeviceEcg);
			}
			theEcg.DeviceEcg = theDeviceEcg;
		}

		/// <summary>
		/// Gives the ECG's device ECG back to DeviceECGs.
		/// </summary>
		public void UnassignEcg(ECG theEcg)
		{
			if (theEcg.IsAssigned)
			{
				InsertDeviceEcg(theEcg.DeviceEcg);
				theEcg.DeviceEcg = null;
			}
		}

		public void UnlinkGroup(ECG theEcg)
		{
			theEcg.Group = null;
		}

		/// <summary>
		/// Forgets a device ECG, unassigning the ECG that had it.
		/// </summary>
		public void DeleteDeviceECG(DevECG theDeviceEcg)
		{
			foreach (ECG ecg in ECGs.Where(theEcg => theEcg.DeviceEcg == theDeviceEcg))
			{
				ecg.DeviceEcg = null;
			}
			lock (DeviceECGs)
			{
				DeviceECGs.Remove(theDeviceEcg);
			}
		}

		private List<DevECG> AllDeviceEcgs()
		{
			lock (DeviceECGs)
			{
				return DeviceECGs.Concat(ECGs.Where(theEcg => theEcg.IsAssigned).Select(theEcg => theEcg.DeviceEcg)).ToList();
			}
		}

		/// <summary>
		/// Adds a device ECG to DeviceECGs, kept in address order.
		/// </summary>
		private void InsertDeviceEcg(DevECG theDeviceEcg)
		{
			lock (DeviceECGs)
			{
				int position = 0;
				while (position < DeviceECGs.Count && DeviceECGs[position].Index < theDeviceEcg.Index)
				{
					position++;
				}
				DeviceECGs.Insert(position, theDeviceEcg);
			}
		}
		#endregion ECGs

		#region Scenes and templates
		/// <summary>
		/// Writes the scenes to the gateway; without theAll only the scenes that have items.
		/// </summary>
		public void WriteScenes(DeviceConnection theConnection, IProgressIndicator theProgress, bool theAll)
		{
			string text = XmlLangDictionary.Get("PROGRESS_WRITESCENE", "Writing scenes...");
			foreach (Scene scene in Scenes.Where(theScene => theAll || theScene.CanExecute))
			{
				List<byte> data = new List<byte> { (byte)scene.FadeTime };
				foreach (SceneItem item in scene.Items)
				{
					bool isRgb = item.ColorValue.CurrentType == ColorValueType.RGB;
					data.Add((byte)item.ItemIndex);
					data.Add(item.Value);
					data.Add(isRgb ? item.ColorValue.R : (byte)0);
					data.Add(isRgb ? item.ColorValue.G : (byte)0);
					data.Add(isRgb ? item.ColorValue.B : (byte)0);
					data.Add((byte)item.SettingFlag);
				}
				theConnection.WriteProperty(ETSParameters.PID_SCENE, scene.Index, data.ToArray());
				theProgress.ShowProgress((scene.Index + 1) * 100 / SCENE_COUNT, text);
			}
		}

		/// <summary>
		/// Writes all templates to the gateway.
		/// </summary>
		public void WriteTemplates(DeviceConnection theConnection, IProgressIndicator theProgress)
		{
			string text = XmlLangDictionary.Get("PROGRESS_WRITETPL", "Writing templates...");
			foreach (Tpl tpl in Templates)
			{
				List<byte> data = new List<byte> { (byte)tpl.Mode };
				data.AddRange(tpl.getMemberBytes());
				foreach (TplCmd cmd in tpl.Commands)
				{
					byte[] cmdData = new byte[10];
					cmdData[0] = (byte)cmd.CmdFunc;
					cmdData[1] = (byte)cmd.CmdTime.Hours;
					cmdData[2] = (byte)cmd.CmdTime.Minutes;
					cmdData[3] = (byte)cmd.CmdWeekdays;
					PutUInt(cmdData, 4, Utils.ColorToProperty(cmd.CmdValue));
					cmdData[8] = (byte)cmd.CmdFadeTime.VFadeTime;
					cmdData[9] = (byte)cmd.CmdFadeTime.CFadeTime;
					data.AddRange(cmdData);
				}
				theConnection.WriteProperty(ETSParameters.PID_TEMPLATE, tpl.Index, data.ToArray());
				theProgress.ShowProgress((tpl.Index + 1) * 100 / TEMPLATE_COUNT, text);
			}
		}

		public void UpdateTplCmdCount(int theDelta, bool theAbsolute)
		{
			mTplCmdCount = theAbsolute ? theDelta : mTplCmdCount + theDelta;
			NotifyPropertyChanged(nameof(TplCmdCount));
		}

		/// <summary>
		/// A colour function needs a colour-capable device ECG in the group or, with no group, in
		/// one of the active template's member groups.
		/// </summary>
		public bool ValidateTplFunc4Group(TplCmd theCommand, Group theGroup)
		{
			if (!theCommand.IsColorFunc)
			{
				return true;
			}
			IEnumerable<Group> groups = theGroup != null
				? new[] { theGroup }
				: Groups.Where(theMember => (ActiveTemplate.Members & (1 << theMember.Index)) != 0);
			return groups.Any(theMember => theMember.ECGs.Any(theEcg => theEcg.IsAssigned && theEcg.DeviceEcg.IsColorCapable));
		}
		#endregion Scenes and templates

		#region Saving
		/// <summary>
		/// The device data as XML: ECGs with their device ECG and group, free device ECGs, scenes
		/// and templates.
		/// </summary>
		public XmlDocument Serialize()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("DaliGateway");
			doc.AppendChild(root);
			XmlElement ecgs = AppendElement(root, "ECGs");
			foreach (ECG ecg in ECGs.Where(theEcg => theEcg.IsAssigned || theEcg.HasGroup))
			{
				XmlElement ecgElement = AppendElement(ecgs, "ECG");
				ecgElement.SetAttribute("Index", ToText(ecg.Index));
				if (ecg.HasGroup)
				{
					ecgElement.SetAttribute("Group", ToText(ecg.Group.Index));
				}
				if (ecg.IsAssigned)
				{
					AppendDeviceEcg(ecgElement, ecg.DeviceEcg);
				}
			}
			XmlElement deviceEcgs = AppendElement(root, "DeviceECGs");
			lock (DeviceECGs)
			{
				foreach (DevECG deviceEcg in DeviceECGs)
				{
					AppendDeviceEcg(deviceEcgs, deviceEcg);
				}
			}
			XmlElement scenes = AppendElement(root, "Scenes");
			foreach (Scene scene in Scenes)
			{
				scenes.AppendChild(scene.ToXml(doc));
			}
			XmlElement templates = AppendElement(root, "Templates");
			foreach (Tpl tpl in Templates)
			{
				templates.AppendChild(tpl.ToXml(this, doc));
			}
			return doc;
		}

		/// <summary>
		/// Replaces the device data with what Serialize wrote.
		/// </summary>
		public void Initialize(XmlElement theRoot, IProgressIndicator theProgress)
		{
			foreach (ECG ecg in ECGs)
			{
				ecg.DeviceEcg = null;
				ecg.Group = null;
			}
			lock (DeviceECGs)
			{
				DeviceECGs.Clear();
			}
			foreach (XmlElement ecgElement in theRoot.SelectNodes("ECGs/ECG"))
			{
				ECG ecg = ECGs[ToNumber(ecgElement.GetAttribute("Index"))];
				if (ecgElement.HasAttribute("Group"))
				{
					Groups[ToNumber(ecgElement.GetAttribute("Group"))].AddECG(ecg);
				}
				if (ecgElement["DevECG"] != null)
				{
					ecg.DeviceEcg = ReadDeviceEcg(ecgElement["DevECG"]);
				}
			}
			foreach (XmlElement deviceEcgElement in theRoot.SelectNodes("DeviceECGs/DevECG"))
			{
				InsertDeviceEcg(ReadDeviceEcg(deviceEcgElement));
			}
			theProgress.ShowProgress(40, null);
			foreach (XmlElement sceneElement in theRoot.SelectNodes("Scenes/Scene"))
			{
				Scene scene = Scenes[ToNumber(sceneElement.GetAttribute("Index"))];
				lock (scene.Items)
				{
					scene.InitWithXml(this, sceneElement);
				}
			}
			theProgress.ShowProgress(70, null);
			XmlNodeList tplElements = theRoot.SelectNodes("Templates/Tpl");
			for (int i = 0; i < tplElements.Count && i < TEMPLATE_COUNT; i++)
			{
				lock (Templates[i].Commands)
				{
					Templates[i].InitWithXml(this, (XmlElement)tplElements[i]);
				}
			}
			theProgress.ShowProgress(100, null);
		}

		/// <summary>
		/// Keeps the device data in the host's binary data (UTF-16 XML).
		/// </summary>
		public void Save()
		{
			BaseDevice.BinaryDatas[BACKUP_STORE] = new Ets.BinaryData(BACKUP_STORE, Encoding.Unicode.GetBytes(Serialize().OuterXml));
		}

		private static XmlElement AppendElement(XmlElement theParent, string theName)
		{
			XmlElement element = theParent.OwnerDocument.CreateElement(theName);
			theParent.AppendChild(element);
			return element;
		}

		private static void AppendDeviceEcg(XmlElement theParent, DevECG theDeviceEcg)
		{
			XmlElement element = AppendElement(theParent, "DevECG");
			element.SetAttribute("Index", ToText(theDeviceEcg.Index));
			element.SetAttribute("IsColorCapable", theDeviceEcg.IsColorCapable ? "1" : "0");
		}

		private static DevECG ReadDeviceEcg(XmlElement theElement)
		{
			return new DevECG(ToNumber(theElement.GetAttribute("Index")), theElement.GetAttribute("IsColorCapable") == "1");
		}

		private static string ToText(int theNumber)
		{
			return theNumber.ToString(CultureInfo.InvariantCulture);
		}

		private static int ToNumber(string theText)
		{
			return Int32.Parse(theText, CultureInfo.InvariantCulture);
		}
		#endregion Saving

		/// <summary>
		/// Puts a 32-bit value into four bytes, most significant first.
		/// </summary>
		private static void PutUInt(byte[] theData, int theOffset, uint theValue)
		{
			for (int i = 0; i < 4; i++)
			{
				theData[theOffset + i] = (byte)(theValue >> (24 - 8 * i));
			}
		}

		#region INotifyPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;

		protected void NotifyPropertyChanged([CallerMemberName] string thePropertyName = "")
		{
			if (PropertyChanged != null && !String.IsNullOrEmpty(thePropertyName))
			{
				PropertyChanged(this, new PropertyChangedEventArgs(thePropertyName));
			}
		}
		#endregion INotifyPropertyChanged
	}
}
