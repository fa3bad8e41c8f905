// Stand-in for the gateway: a simulated DALI line of ballasts behind the KNX-DALI gateway's
// interface object. It executes the gateway protocol's commands and properties on its ballasts.
using System;
using System.Collections.Generic;
using System.Linq;


namespace Ets
{
	#region Class DaliGateway
	/// <summary>
	/// Simulated KNX-DALI gateway: a line of ballasts and the properties that act on them.
	/// </summary>
	public class DaliGateway
	{
		#region Constants
		// Property ids
		private const int PROP_COMMAND = 101, PROP_COMMAND_EXT = 102, PROP_ANSWER = 103, PROP_ECG_INFO = 104,
		                  PROP_ECG_CONFIG = 105, PROP_SCENE = 106, PROP_TEMPLATE = 107;

		// COMMAND_EXT functions (DeviceExtCommand / TplFunc; SyncColour = 2 is refused) and targets
		private const byte EXT_SET_VALUE = 0, EXT_SET_COLOUR = 1;
		private const byte TARGET_GROUP_MASK = 0, TARGET_GROUP = 2;

		// Blink parameter, ANSWER states, ECG_INFO status bits, scene SettingFlags
		private const byte BLINK_ALL = 0xFF, BLINK_STOP = 0x80, BLINK_ADDRESS = 0x40;
		private const byte STATE_DONE = 0, STATE_FAILED = 2;
		private const byte STATUS_LAMP_FAILURE = 0x01, STATUS_ECG_FAILURE = 0x02;
		private const byte FLAG_KEEP_VALUE = 1, FLAG_KEEP_COLOR = 2;

		private const int MAX_ADDRESSES = 64, MAX_GROUPS = 16, MAX_SCENES = 16, MAX_TEMPLATES = 16, SCENE_ITEM_SIZE = 6;

		/// <summary>The COMMAND codes (DeviceCommand).</summary>
		private enum Command : byte
		{
			SetEcgValue = 1, SetGroupValue = 2, SetAllEcg = 3, Blink = 4, NewInstallation = 5, PostInstallation = 6,
			RemoveShortAdr = 7, EasyReplace = 8, ConverterInhibit = 9, SceneSync = 10, ColorSync = 11, TestScene = 12
		}
		#endregion Constants

		#region Attributes
		private readonly object mLock = new object();
		private readonly byte[][] mPendingScenes = new byte[MAX_SCENES][];
		private readonly byte[][] mPendingTemplates = new byte[MAX_TEMPLATES][];
		private readonly byte[][] mEcgConfig = new byte[MAX_ADDRESSES][];
		private byte[] mAnswer = { STATE_DONE, 0, 0 };
		#endregion Attributes

		#region Properties
		/// <summary>False makes every bus access fail.</summary>
		public bool IsReachable { get; set; } = true;

		/// <summary>False simulates a DALI line without bus power.</summary>
		public bool HasBusPower { get; set; } = true;

		/// <summary>True after the ConverterInhibit command.</summary>
		public bool IsInhibited { get; private set; }

		/// <summary>The ballasts of the line, in line order.</summary>
		public List<Ballast> Ballasts { get; } = new List<Ballast>();

		/// <summary>The 16 programmed scenes (SCENE data), null where none was programmed.</summary>
		public byte[][] Scenes { get; } = new byte[MAX_SCENES][];

		/// <summary>The 16 programmed templates (TEMPLATE data), null where none was programmed.</summary>
		public byte[][] Templates { get; } = new byte[MAX_TEMPLATES][];
		#endregion Properties

		#region Public methods
		/// <summary>Adds a ballast at the end of the line and returns it.</summary>
		public Ballast AddBallast(int theShortAddress = Ballast.NO_ADDRESS, bool theIsColorCapable = false)
		{
			var ballast = new Ballast { ShortAddress = theShortAddress, IsColorCapable = theIsColorCapable };
			lock (mLock)
			{
				Ballasts.Add(ballast);
			}
			return ballast;
		}

		/// <summary>Reads ANSWER (index 0) or ECG_INFO (index = short address); null for anything else.</summary>
		public byte[] ReadProperty(int thePropertyId, int theIndex)
		{
			lock (mLock)
			{
				if (thePropertyId == PROP_ANSWER && theIndex == 0)
				{
					return (byte[])mAnswer.Clone();
				}
				if (thePropertyId == PROP_ECG_INFO && theIndex >= 0 && theIndex < MAX_ADDRESSES)
				{
					return EcgInfo(theIndex);
				}
				return null;
			}
		}

		/// <summary>Writes a property; true when the gateway accepts the data.</summary>
		public bool WriteProperty(int thePropertyId, int theIndex, byte[] theData)
		{
			lock (mLock)
			{
				switch (thePropertyId)
				{
					case PROP_COMMAND:
						return theIndex == 0 && theData.Length >= 3 && ExecuteCommand((Command)theData[0], theData[1], theData[2]);
					case PROP_COMMAND_EXT:
						return theIndex == 0 && theData.Length >= 8 && HasBusPower && ExecuteExtCommand(theData);
					case PROP_ECG_CONFIG:
						return Store(mEcgConfig, theIndex, theData, 2);
					case PROP_SCENE:
						return Store(mPendingScenes, theIndex, theData, 1);
					case PROP_TEMPLATE:
						return Store(mPendingTemplates, theIndex, theData, 3);
					default:
						return false;
				}
			}
		}
		#endregion Public methods

		#region Commands
		private bool ExecuteCommand(Command theCommand, byte theParam1, byte theParam2)
		{
			if (!HasBusPower)
			{
				// Without DALI bus power only the long commands are accepted, and they fail.
				bool isLong = theCommand == Command.NewInstallation || theCommand == Command.PostInstallation ||
				              theCommand == Command.EasyReplace || theCommand == Command.SceneSync || theCommand == Command.ColorSync;
				if (isLong)
				{
					mAnswer = new byte[] { STATE_FAILED, 0, 0 };
				}
				return isLong;
			}
			switch (theCommand)
			{
				case Command.SetEcgValue:
					return SetLevel(Present(AtAddress(theParam1)), theParam2);
				case Command.SetGroupValue:
					SetLevel(Present(InGroup(theParam1)), theParam2);
					return true;
				case Command.SetAllEcg:
					SetLevel(Present(Ballasts), theParam1);
					return true;
				case Command.Blink:
					return Blink(theParam1);
				case Command.NewInstallation:
					return Answer(NewInstallation(), 0);
				case Command.PostInstallation:
					return PostInstallation();
				case Command.RemoveShortAdr:
					var holders = AtAddress(theParam1).ToList();
					holders.ForEach(Unaddress);
					return holders.Count > 0;
				case Command.EasyReplace:
					return Answer(EasyReplace(), 0);
				case Command.ConverterInhibit:
					IsInhibited = true;
					return true;
				case Command.SceneSync:
					return Answer(Program(mPendingScenes, Scenes), 0);
				case Command.ColorSync:
					return Answer(Program(mPendingTemplates, Templates), 0);
				case Command.TestScene:
					return TestScene(theParam1);
				default:
					return false;
			}
		}

		private bool ExecuteExtCommand(byte[] theData)
		{
			uint value = (uint)theData[2] << 24 | (uint)theData[3] << 16 | (uint)theData[4] << 8 | theData[5];
			if (theData[1] != TARGET_GROUP_MASK && theData[1] != TARGET_GROUP)
			{
				return false;
			}
			// Bit g of the mask selects group g.
			int mask = theData[1] == TARGET_GROUP_MASK ? theData[6] | theData[7] << 8
			         : theData[6] < MAX_GROUPS ? 1 << theData[6] : 0;
			var members = Present(Enumerable.Range(0, MAX_GROUPS).Where(g => (mask & 1 << g) != 0).SelectMany(InGroup));
			switch (theData[0])
			{
				case EXT_SET_VALUE:
					SetLevel(members, (byte)(Math.Min(value, 100u) * 255 / 100));
					return true;
				case EXT_SET_COLOUR:
					SetColour(members, value & 0xFFFFFF);
					return true;
				default:
					return false;
			}
		}

		private bool Blink(byte theParam)
		{
			if (theParam == BLINK_ALL)
			{
				Present(Ballasts).ForEach(b => b.IsBlinking = true);
			}
			else if ((theParam & BLINK_STOP) != 0)
			{
				Ballasts.ForEach(b => b.IsBlinking = false);
			}
			else
			{
				bool isAddress = (theParam & BLINK_ADDRESS) != 0;
				var ballasts = Present(isAddress ? AtAddress(theParam & 0x3F) : InGroup(theParam));
				ballasts.ForEach(b => b.IsBlinking = true);
				return !isAddress || ballasts.Count > 0;
			}
			return true;
		}

		private int NewInstallation()
		{
			int next = 0;
			Array.Clear(mEcgConfig);
			foreach (var ballast in Ballasts)
			{
				ballast.ShortAddress = ballast.IsPresent && next < MAX_ADDRESSES ? next++ : Ballast.NO_ADDRESS;
			}
			return next;
		}

		private bool PostInstallation()
		{
			var removed = Ballasts.Where(b => !b.IsPresent && IsAddress(b.ShortAddress)).ToList();
			int found = 0;
			foreach (var ballast in Ballasts.Where(b => b.IsPresent && !IsAddress(b.ShortAddress)))
			{
				int free = Enumerable.Range(0, MAX_ADDRESSES).FirstOrDefault(a => !Ballasts.Any(b => b.ShortAddress == a), -1);
				if (free < 0)
				{
					break;
				}
				ballast.ShortAddress = free;
				found++;
			}
			removed.ForEach(Unaddress);
			return Answer(removed.Count, found);
		}

		private int EasyReplace()
		{
			var missing = Ballasts.Where(b => !b.IsPresent && IsAddress(b.ShortAddress)).ToList();
			var newcomers = Ballasts.Where(b => b.IsPresent && !IsAddress(b.ShortAddress)).ToList();
			int replaced = Math.Min(missing.Count, newcomers.Count);
			for (int i = 0; i < replaced; i++)
			{
				newcomers[i].ShortAddress = missing[i].ShortAddress;
				Unaddress(missing[i]);
			}
			return replaced;
		}

		private bool TestScene(byte theScene)
		{
			if (theScene >= MAX_SCENES || Scenes[theScene] == null)
			{
				return false;
			}
			var data = Scenes[theScene];
			for (int i = 1; i + SCENE_ITEM_SIZE <= data.Length; i += SCENE_ITEM_SIZE)
			{
				var members = Present(InGroup(data[i]));
				byte flag = data[i + 5];
				if (flag != FLAG_KEEP_VALUE)
				{
					SetLevel(members, data[i + 1]);
				}
				if (flag != FLAG_KEEP_COLOR)
				{
					SetColour(members, (uint)data[i + 2] << 16 | (uint)data[i + 3] << 8 | data[i + 4]);
				}
			}
			return true;
		}
		#endregion Commands

		#region Private methods
		private byte[] EcgInfo(int theAddress)
		{
			var holders = AtAddress(theAddress).ToList();
			if (holders.Count == 0)
			{
				return new byte[3];
			}
			var ballast = holders.FirstOrDefault(b => b.IsPresent) ?? holders[0];
			byte status = ballast.IsPresent ? (ballast.LampFailure ? STATUS_LAMP_FAILURE : (byte)0) : STATUS_ECG_FAILURE;
			return new byte[] { (byte)(ballast.IsPresent ? 1 : 0), (byte)(ballast.IsColorCapable ? 1 : 0), status };
		}

		private static bool Store(byte[][] theSlots, int theIndex, byte[] theData, int theMinLength)
		{
			if (theIndex < 0 || theIndex >= theSlots.Length || theData.Length < theMinLength)
			{
				return false;
			}
			theSlots[theIndex] = (byte[])theData.Clone();
			return true;
		}

		private static int Program(byte[][] thePending, byte[][] theProgrammed)
		{
			int count = 0;
			for (int i = 0; i < thePending.Length; i++)
			{
				if (thePending[i] != null)
				{
					theProgrammed[i] = thePending[i];
					thePending[i] = null;
					count++;
				}
			}
			return count;
		}

		private bool Answer(int theA0, int theA1)
		{
			mAnswer = new byte[] { STATE_DONE, (byte)theA0, (byte)theA1 };
			return true;
		}

		private static bool IsAddress(int theAddress) => theAddress >= 0 && theAddress < MAX_ADDRESSES;

		private static bool IsGroup(int theGroup) => theGroup >= 0 && theGroup < MAX_GROUPS;

		private IEnumerable<Ballast> AtAddress(int theAddress) => Ballasts.Where(b => IsAddress(theAddress) && b.ShortAddress == theAddress);

		/// <summary>The ballasts that an ECG entry names, with that entry's group.</summary>
		private IEnumerable<Ballast> InGroup(int theGroup) =>
			mEcgConfig.Where(e => e != null && e[1] == theGroup && IsGroup(theGroup)).SelectMany(e => AtAddress(e[0])).Distinct();

		private static List<Ballast> Present(IEnumerable<Ballast> theBallasts) => theBallasts.Where(b => b.IsPresent).ToList();

		private static void Unaddress(Ballast theBallast)
		{
			theBallast.ShortAddress = Ballast.NO_ADDRESS;
		}

		private static bool SetLevel(List<Ballast> theBallasts, byte theLevel)
		{
			theBallasts.ForEach(b => b.Level = theLevel);
			return theBallasts.Count > 0;
		}

		private static void SetColour(List<Ballast> theBallasts, uint theColour)
		{
			theBallasts.Where(b => b.IsColorCapable).ToList().ForEach(b => b.Colour = theColour);
		}
		#endregion Private methods
	}
	#endregion Class DaliGateway
}
