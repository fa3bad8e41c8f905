/*
 * Exercises the device wrapper's command and connection handling against the simulated gateway.
 * Each test builds its own GatewayFixture, whose bool arguments add one ballast apiece and say
 * whether it is colour capable. It then sends commands through SendCommand, either on its own or
 * on a DeviceConnection opened with using, and checks ballast state, gateway flags or the view
 * model's footer. Every connection is disposed inside its test, so no test leaves the device busy.
 */
using System;
using System.Linq;
using Xunit;
using static Dali.DcaApp.ETSParameters;

namespace Dali.DcaApp.Tests
{
	public class ConnectionTests
	{
		/// <summary>SendCommand: a level reaches its ballast; a refused command gives false.</summary>
		[Fact]
		public void SendCommand_LevelReachesBallast_RefusedIsFalse()
		{
			GatewayFixture fixture = new GatewayFixture(false, false);

			// This overload gets no connection. With two ballasts, Param1 1 reaches only the
			// second one, so the levels read 0 then 128.
			Assert.True(fixture.Device.SendCommand(new CommandProp { Cmd = DeviceCommand.SetEcgValue, Param1 = 1, Param2 = 128 }));
			Assert.Equal(new byte[] { 0, 128 }, fixture.Gateway.Ballasts.Select(theBallast => theBallast.Level));
			using (DeviceConnection connection = fixture.Device.LConnection)
			{
				// Address 9 matches neither ballast here; the test expects the gateway to refuse
				// the removal and SendCommand to pass that on as false rather than throw.
				Assert.False(fixture.Device.SendCommand(new CommandProp { Cmd = DeviceCommand.RemoveShortAdr, Param1 = 9 }, connection));
			}
		}

		/// <summary>An unreachable gateway: no connection available, opening throws and leaves the device free.</summary>
		[Fact]
		public void Connection_Unreachable_NotAvailableAndThrows()
		{
			GatewayFixture fixture = new GatewayFixture(false);
			// Set before any access is opened, so opening fails in Device.OpenAccess, which throws
			// InvalidOperationException.
			fixture.Gateway.IsReachable = false;

			Assert.False(fixture.Device.IsConnectionAvailable);
			Assert.Throws<InvalidOperationException>(() => fixture.Device.LConnection);
			// The failed open must not leave the device marked busy.
			Assert.False(fixture.Device.IsBusy);
		}

		/// <summary>IsBusy holds while any connection is open, nested ones included.</summary>
		[Fact]
		public void IsBusy_OnlyWhileConnectionOpen()
		{
			GatewayFixture fixture = new GatewayFixture(false);

			Assert.False(fixture.Device.IsBusy);
			using (DeviceConnection outer = fixture.Device.Connection)
			{
				// Nested inside the outer Connection; after this inner one closes, IsBusy stays
				// true until the outer one is also disposed.
				using (DeviceConnection inner = fixture.Device.LConnection)
				{
					Assert.True(fixture.Device.IsBusy);
				}
				Assert.True(fixture.Device.IsBusy);
			}
			Assert.False(fixture.Device.IsBusy);
		}

		/// <summary>WaitForAnswer shows both counts in the footer and is true when done (post-installation).</summary>
		[Fact]
		public void WaitForAnswer_Done_ShowsCountsTrue()
		{
			GatewayFixture fixture = new GatewayFixture(false, false, false);
			// Two of three ballasts vanish and one is added, so post-installation should find 1
			// and remove 2.
			fixture.Gateway.Ballasts[0].IsPresent = false;
			fixture.Gateway.Ballasts[1].IsPresent = false;
			fixture.Gateway.AddBallast();

			using (DeviceConnection connection = fixture.Device.LConnection)
			{
				Assert.True(fixture.Device.SendCommand(new CommandProp { Cmd = DeviceCommand.PostInstallation }, connection));
				// The format takes the removed count as {0} and the found count as {1}. With 2
				// removed and 1 found, it yields Found ECGs...(1)/Removed ECGs...(2).
				Assert.True(fixture.Device.WaitForAnswer(connection, 300, new ProgressTask(fixture.ViewModel), "Found ECGs...({1})/Removed ECGs...({0})"));
			}
			Assert.Equal("Found ECGs...(1)/Removed ECGs...(2)", fixture.ViewModel.ProgressText);
			Assert.Equal(100, fixture.ViewModel.ProgressValue);
		}

		/// <summary>SwitchLight: on, off, blink (0x40 | address) and stop (0x80 | address).</summary>
		[Fact]
		public void SwitchLight_OnOffBlinkStop_ReachBallast()
		{
			GatewayFixture fixture = new GatewayFixture(false, false);
			fixture.Synchronize();
			// Address of the second device ECG after synchronizing. The blink and stop codes OR it
			// with 0x40 and 0x80, so address 1 gives 0x41 and 0x81.
			byte light = (byte)fixture.Device.DeviceECGs[1].Index;
			Ets.Ballast ballast = fixture.Gateway.Ballasts[1];

			fixture.Device.SendCommand(new CommandProp { Cmd = DeviceCommand.SetEcgValue, Param1 = light, Param2 = 255 });
			Assert.Equal(255, ballast.Level);
			fixture.Device.SendCommand(new CommandProp { Cmd = DeviceCommand.SetEcgValue, Param1 = light, Param2 = 0 });
			Assert.Equal(0, ballast.Level);
			fixture.Device.SendCommand(new CommandProp { Cmd = DeviceCommand.Blink, Param1 = (byte)(light | 0x40) });
			Assert.True(ballast.IsBlinking);
			// Blink with an address must reach that ballast only.
			Assert.False(fixture.Gateway.Ballasts[0].IsBlinking);
			fixture.Device.SendCommand(new CommandProp { Cmd = DeviceCommand.Blink, Param1 = (byte)(light | 0x80) });
			Assert.False(ballast.IsBlinking);
		}

		/// <summary>SwitchGroup: a group switched on after commissioning its ECG into the group.</summary>
		[Fact]
		public void SwitchGroup_AfterCommissioning_SwitchesMembers()
		{
			GatewayFixture fixture = new GatewayFixture(false, false, false);
			DeviceWrapper device = fixture.Device;
			fixture.Synchronize();
			device.Groups[3].AddECG(device.ECGs[0]);
			// Group 3 holds ECG 0, which is assigned to the device ECG at address 2. Commissioning
			// writes that membership, so the group command lights only the third ballast.
			device.AssignEcg(device.ECGs[0], device.DeviceECGs.First(theEcg => theEcg.Index == 2));
			using (DeviceConnection connection = device.LConnection)
			{
				device.Commissioning(connection, fixture.ViewModel);
			}

			device.SendCommand(new CommandProp { Cmd = DeviceCommand.SetGroupValue, Param1 = 3, Param2 = 255 });
			Assert.Equal(new byte[] { 0, 0, 255 }, fixture.Gateway.Ballasts.Select(theBallast => theBallast.Level));
		}

		/// <summary>SwitchBroadcast: on (level in Param1), blink (255) and stop blink (128) reach every ballast.</summary>
		[Fact]
		public void SwitchBroadcast_OnBlinkStop_ReachAll()
		{
			GatewayFixture fixture = new GatewayFixture(false, true);

			// Broadcast takes its level in Param1, not Param2.
			fixture.Device.SendCommand(new CommandProp { Cmd = DeviceCommand.SetAllEcg, Param1 = 255 });
			Assert.All(fixture.Gateway.Ballasts, theBallast => Assert.Equal(255, theBallast.Level));
			fixture.Device.SendCommand(new CommandProp { Cmd = DeviceCommand.Blink, Param1 = 255 });
			Assert.All(fixture.Gateway.Ballasts, theBallast => Assert.True(theBallast.IsBlinking));
			fixture.Device.SendCommand(new CommandProp { Cmd = DeviceCommand.Blink, Param1 = 128 });
			Assert.All(fixture.Gateway.Ballasts, theBallast => Assert.False(theBallast.IsBlinking));
		}

		/// <summary>CmdConverterInhibit: the gateway inhibits its converters.</summary>
		[Fact]
		public void ConverterInhibit_InhibitsGateway()
		{
			GatewayFixture fixture = new GatewayFixture(false);

			using (DeviceConnection connection = fixture.Device.LConnection)
			{
				Assert.True(fixture.Device.SendCommand(new CommandProp { Cmd = DeviceCommand.ConverterInhibit }, connection));
			}
			// Checked after the connection is closed; the flag stays set on the gateway.
			Assert.True(fixture.Gateway.IsInhibited);
		}
	}
}
