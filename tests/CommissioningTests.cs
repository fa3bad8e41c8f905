using System.IO;
using System.Linq;
using System.Xml;
using Dali.DcaApp.Scenes;
using Ets;
using Xunit;
using Cmd = Dali.DcaApp.ETSParameters.DeviceCommand;

namespace Dali.DcaApp.Tests
{
	public class CommissioningTests
	{
		private static int[] Addresses(DeviceWrapper theDevice)
		{
			return theDevice.DeviceECGs.Select(theEcg => theEcg.Index).ToArray();
		}

		private static bool Send(DeviceWrapper theDevice, Cmd theCmd, byte theP1 = 0, byte theP2 = 0)
		{
			return theDevice.SendCommand(new ETSParameters.CommandProp { Cmd = theCmd, Param1 = theP1, Param2 = theP2 });
		}

		/// <summary>StartNewInstall: command, InitEcgs, wait, Synchronize (and StartPostInstall without InitEcgs).</summary>
		private static void Install(GatewayFixture theFixture, Cmd theCmd)
		{
			IProgressIndicator progress = new ProgressTask(theFixture.ViewModel);
			DeviceWrapper device = theFixture.Device;
			using (DeviceConnection cnnctn = device.LConnection)
			{
				if (device.SendCommand(new ETSParameters.CommandProp { Cmd = theCmd, Param1 = 0, Param2 = 0 }, cnnctn))
				{
					if (theCmd == Cmd.NewInstallation)
					{
						device.InitEcgs();
					}
					if (device.WaitForAnswer(cnnctn, 300, progress, "Found ECGs...({0})/({1})"))
					{
						device.Synchronize(cnnctn, progress);
					}
				}
			}
		}

		/// <summary>New Installation finds every ballast and forgets earlier assignments.</summary>
		[Fact]
		public void NewInstallation_FindsEveryBallast()
		{
			GatewayFixture f = new GatewayFixture();
			for (int i = 0; i < 3; i++)
			{
				f.Gateway.AddBallast();
			}
			Install(f, Cmd.NewInstallation);
			f.Device.AssignEcg(f.Device.ECGs[4], f.Device.DeviceECGs[0]);
			f.Gateway.AddBallast();
			Install(f, Cmd.NewInstallation);
			Assert.Equal(new[] { 0, 1, 2, 3 }, Addresses(f.Device));
			Assert.DoesNotContain(f.Device.ECGs, theEcg => theEcg.IsAssigned);
		}

		/// <summary>Post Installation on a line without gaps: the new ballast gets a fresh address, the removed one's ECG is unassigned.</summary>
		[Fact]
		public void PostInstallation_NewAndRemovedBallasts_Followed()
		{
			GatewayFixture f = new GatewayFixture(false, false, false, false);
			f.Synchronize();
			for (int i = 0; i < 4; i++)
			{
				f.Device.AssignEcg(f.Device.ECGs[i], f.Device.DeviceECGs[0]);
			}
			f.Gateway.Ballasts[2].IsPresent = false;
			f.Gateway.AddBallast();
			Install(f, Cmd.PostInstallation);
			Assert.Equal(new[] { 4 }, Addresses(f.Device));
			Assert.Equal(new[] { 0, 1, -1, 3 }, f.Device.ECGs.Take(4).Select(theEcg => theEcg.IsAssigned ? theEcg.DeviceEcg.Index : -1));
		}

		/// <summary>Drop of a device ECG on a row assigns it; a second drop on that row gives the first back.</summary>
		[Fact]
		public void AssignByDrop_SecondDeviceEcg_GivesFirstBack()
		{
			GatewayFixture f = new GatewayFixture(false, false, false);
			f.Synchronize();
			DevECG first = f.Device.DeviceECGs[0], second = f.Device.DeviceECGs[1];
			ECG ecg = f.Device.ECGs[3];
			f.Device.AssignEcg(ecg, first);
			Assert.Same(first, ecg.DeviceEcg);
			Assert.Equal(new[] { 1, 2 }, Addresses(f.Device));
			f.Device.AssignEcg(ecg, second);
			Assert.Same(second, ecg.DeviceEcg);
			Assert.Equal(new[] { 0, 2 }, Addresses(f.Device));
		}

		/// <summary>Drop of an ECG on the device tree gives its device ECG back in address order; after Synchronize its ballast leaves the group.</summary>
		[Fact]
		public void UnassignByDrop_DeviceEcgsBack_InAddressOrder()
		{
			GatewayFixture f = new GatewayFixture(false, false, false);
			f.Synchronize();
			f.Device.AssignEcg(f.Device.ECGs[3], f.Device.DeviceECGs[0]);
			f.Device.AssignEcg(f.Device.ECGs[4], f.Device.DeviceECGs[0]);
			f.Device.Groups[1].AddECG(f.Device.ECGs[3]);
			f.Device.Groups[1].AddECG(f.Device.ECGs[4]);
			for (int pass = 0; pass < 2; pass++)
			{
				using (DeviceConnection cnnctn = f.Device.LConnection)
				{
					f.Device.Commissioning(cnnctn, new ProgressTask(f.ViewModel));
				}
				f.Device.UnassignEcg(f.Device.ECGs[4]);
			}
			Send(f.Device, Cmd.SetGroupValue, 1, 255);
			Assert.Equal(new byte[] { 255, 0, 0 }, f.Gateway.Ballasts.Select(theBallast => theBallast.Level));
			f.Device.UnassignEcg(f.Device.ECGs[3]);
			Assert.Equal(new[] { 0, 1, 2 }, Addresses(f.Device));
			Assert.False(f.Device.ECGs[3].IsAssigned || f.Device.ECGs[4].IsAssigned);
		}

		/// <summary>Drop of ECGs on a group, and on an ECG of a group, puts them in that group.</summary>
		[Fact]
		public void GroupByDrop_OnGroupAndOnGroupedEcg_JoinsGroup()
		{
			GatewayFixture f = new GatewayFixture();
			f.Device.Groups[3].AddECG(f.Device.ECGs[5]);
			f.Device.Groups[2].AddECG(f.Device.ECGs[0]);
			f.Device.ECGs[0].Group.AddECG(f.Device.ECGs[5]);
			Assert.Equal(new[] { 0, 5 }, f.Device.Groups[2].ECGs.Select(theEcg => theEcg.Index));
			Assert.Empty(f.Device.Groups[3].ECGs);
		}

		/// <summary>Unlink of one ECG, then of a whole group as DataGrid_Drop iterates Group.ECGs.</summary>
		[Fact]
		public void UnlinkByDrop_SingleAndWholeGroup_AllUnlinked()
		{
			GatewayFixture f = new GatewayFixture();
			Group group = f.Device.Groups[1];
			for (int i = 0; i < 4; i++)
			{
				group.AddECG(f.Device.ECGs[i]);
			}
			f.Device.UnlinkGroup(f.Device.ECGs[2]);
			Assert.Equal(new[] { 0, 1, 3 }, group.ECGs.Select(theEcg => theEcg.Index));
			foreach (ECG ecg in group.ECGs)
			{
				f.Device.UnlinkGroup(ecg);
			}
			Assert.Empty(group.ECGs);
			Assert.DoesNotContain(f.Device.ECGs, theEcg => theEcg.HasGroup);
		}

		/// <summary>Synchronize toolbar: Commissioning writes the groups, so a group command reaches the ECG's ballast, and no more once unlinked.</summary>
		[Fact]
		public void Commissioning_GroupedThenUnlinked_GroupCommandFollows()
		{
			GatewayFixture f = new GatewayFixture(false, false);
			f.Synchronize();
			ECG ecg = f.Device.ECGs[7];
			f.Device.AssignEcg(ecg, f.Device.DeviceECGs[1]);
			f.Device.Groups[4].AddECG(ecg);
			for (int pass = 0; pass < 2; pass++)
			{
				using (DeviceConnection cnnctn = f.Device.LConnection)
				{
					f.Device.Commissioning(cnnctn, new ProgressTask(f.ViewModel));
				}
				Send(f.Device, Cmd.SetGroupValue, 4, (byte)(200 + pass));
				f.Device.UnlinkGroup(ecg);
			}
			Assert.Equal(200, f.Gateway.Ballasts[1].Level);
			Assert.Equal(0, f.Gateway.Ballasts[0].Level);
			Assert.Equal(new[] { 0 }, Addresses(f.Device));
		}

		/// <summary>Restore writes the groups and the scenes: a group command and a tested scene reach the ballast.</summary>
		[Fact]
		public void Restore_GroupsAndScenes_ReachBallasts()
		{
			GatewayFixture f = new GatewayFixture(false, false);
			f.Synchronize();
			f.Device.AssignEcg(f.Device.ECGs[2], f.Device.DeviceECGs[0]);
			f.Device.Groups[3].AddECG(f.Device.ECGs[2]);
			f.Device.Scenes[5].Items.Add(new SceneItem { Item = f.Device.Groups[3], Value = 150 });
			f.Device.Restore(new ProgressTask(f.ViewModel));
			Assert.True(Send(f.Device, Cmd.SetGroupValue, 3, 255));
			Assert.Equal(255, f.Gateway.Ballasts[0].Level);
			Assert.True(Send(f.Device, Cmd.TestScene, 5));
			Assert.Equal(150, f.Gateway.Ballasts[0].Level);
			Assert.Equal(0, f.Gateway.Ballasts[1].Level);
		}

		/// <summary>Easy Replace: the new ballast takes the missing one's address and the ECG keeps its assignment.</summary>
		[Fact]
		public void EasyReplace_MissingBallast_NewOneKeepsAssignment()
		{
			GatewayFixture f = new GatewayFixture(false, false);
			f.Synchronize();
			DevECG devEcg = f.Device.DeviceECGs[1];
			f.Device.AssignEcg(f.Device.ECGs[0], devEcg);
			f.Gateway.Ballasts[1].IsPresent = false;
			Ballast newcomer = f.Gateway.AddBallast();
			f.Device.EasyReplace(new ProgressTask(f.ViewModel));
			Assert.Equal(1, newcomer.ShortAddress);
			Assert.Same(devEcg, f.Device.ECGs[0].DeviceEcg);
			Assert.Equal(new[] { 0 }, Addresses(f.Device));
		}

		/// <summary>Delete ECG removes the device ECG and the ballast's address.</summary>
		[Fact]
		public void DeleteEcg_Accepted_DeviceEcgAndAddressGone()
		{
			GatewayFixture f = new GatewayFixture(false, false);
			f.Synchronize();
			DevECG devEcg = f.Device.DeviceECGs[1];
			using (DeviceConnection cnnctn = f.Device.LConnection)
			{
				Assert.True(f.Device.SendCommand(new ETSParameters.CommandProp { Cmd = Cmd.RemoveShortAdr, Param1 = (byte)devEcg.Index }, cnnctn));
				f.Device.DeleteDeviceECG(devEcg);
			}
			Assert.Equal(new[] { 0 }, Addresses(f.Device));
			Assert.Equal(Ballast.NO_ADDRESS, f.Gateway.Ballasts[1].ShortAddress);
		}

		/// <summary>Export then Import into a fresh device gives back assignments, groups and device ECGs.</summary>
		[Fact]
		public void ExportImport_FreshDevice_SameData()
		{
			GatewayFixture f = new GatewayFixture(false, true, false);
			f.Synchronize();
			f.Device.AssignEcg(f.Device.ECGs[10], f.Device.DeviceECGs[1]);
			f.Device.Groups[6].AddECG(f.Device.ECGs[10]);
			f.Device.Groups[6].AddECG(f.Device.ECGs[11]);
			string path = Path.GetTempFileName();
			try
			{
				f.Device.Serialize().Save(path);
				GatewayFixture other = new GatewayFixture();
				XmlDocument doc = new XmlDocument { XmlResolver = null };
				doc.Load(path);
				other.Device.Initialize(doc.DocumentElement, new ProgressTask(other.ViewModel));
				DevECG devEcg = other.Device.ECGs[10].DeviceEcg;
				Assert.True(devEcg.Index == 1 && devEcg.IsColorCapable);
				Assert.Single(other.Device.ECGs, theEcg => theEcg.IsAssigned);
				Assert.Equal(new[] { 10, 11 }, other.Device.Groups[6].ECGs.Select(theEcg => theEcg.Index));
				Assert.Equal(2, other.Device.ECGs.Count(theEcg => theEcg.HasGroup));
				Assert.Equal(new[] { 0, 2 }, Addresses(other.Device));
			}
			finally
			{
				File.Delete(path);
			}
		}

		/// <summary>A failed New Installation (no bus power) clears the device ECGs and does not synchronize.</summary>
		[Fact]
		public void NewInstallation_NoBusPower_NotSynchronized()
		{
			GatewayFixture f = new GatewayFixture(false, false);
			f.Synchronize();
			f.Gateway.HasBusPower = false;
			Install(f, Cmd.NewInstallation);
			Assert.Empty(f.Device.DeviceECGs);
			Assert.Equal(1, f.Gateway.Ballasts[1].ShortAddress);
		}

		/// <summary>Synchronize keeps the DevECG of an address still present, updates it and leaves assigned ones assigned.</summary>
		[Fact]
		public void Synchronize_KnownAddresses_KeepsObjectsAndAssignments()
		{
			GatewayFixture f = new GatewayFixture(false, false, false);
			f.Synchronize();
			DevECG free = f.Device.DeviceECGs[0], assigned = f.Device.DeviceECGs[1];
			f.Device.AssignEcg(f.Device.ECGs[0], assigned);
			f.Gateway.Ballasts[0].IsColorCapable = true;
			f.Synchronize();
			Assert.Same(free, f.Device.DeviceECGs[0]);
			Assert.True(free.IsColorCapable);
			Assert.Same(assigned, f.Device.ECGs[0].DeviceEcg);
			Assert.Equal(new[] { 0, 2 }, Addresses(f.Device));
		}

		/// <summary>Status reads assigned device ECGs too (a missing ballast shows ECG failure) and clears a mended lamp.</summary>
		[Fact]
		public void Status_AssignedAndMended_Updated()
		{
			GatewayFixture f = new GatewayFixture(false, false);
			f.Synchronize();
			DevECG lamp = f.Device.DeviceECGs[0], missing = f.Device.DeviceECGs[1];
			f.Device.AssignEcg(f.Device.ECGs[0], missing);
			f.Gateway.Ballasts[1].IsPresent = false;
			f.Gateway.Ballasts[0].LampFailure = true;
			using (DeviceConnection cnnctn = f.Device.LConnection)
			{
				f.Device.UpdateStatusData(cnnctn, f.ViewModel);
				Assert.True(missing.EcgFailure && lamp.LampFailure);
				f.Gateway.Ballasts[0].LampFailure = false;
				f.Device.UpdateStatusData(cnnctn, f.ViewModel);
			}
			Assert.False(lamp.LampFailure);
		}

		/// <summary>Import over existing data replaces it instead of adding to it.</summary>
		[Fact]
		public void Import_OverExistingData_ReplacesIt()
		{
			GatewayFixture f = new GatewayFixture(false, false);
			f.Synchronize();
			XmlDocument empty = new GatewayFixture().Device.Serialize();
			f.Device.AssignEcg(f.Device.ECGs[1], f.Device.DeviceECGs[0]);
			f.Device.Groups[2].AddECG(f.Device.ECGs[1]);
			XmlDocument saved = f.Device.Serialize();
			f.Device.Initialize(saved.DocumentElement, f.ViewModel);
			Assert.Equal(new[] { 1 }, Addresses(f.Device));
			Assert.Equal(0, f.Device.ECGs[1].DeviceEcg.Index);
			f.Device.Initialize(empty.DocumentElement, f.ViewModel);
			Assert.Empty(f.Device.DeviceECGs);
			Assert.DoesNotContain(f.Device.ECGs, theEcg => theEcg.IsAssigned || theEcg.HasGroup);
		}
	}
}
