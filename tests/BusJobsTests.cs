/*
 * Runs the Plugins and Bus menu jobs end to end through AppDriver and checks the log lines, the
 * plugin list and the bus tree they leave behind. Most tests start from WithBuses, which has
 * initialized the library and put the buses under the Network root, and then select a tree node
 * before choosing a menu item. Scans and passthrough report from the background, so those tests
 * wait for their log line instead of asserting right away. The expected buses, node addresses and
 * configuration strings are those of the simulated network.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DD.Comm;
using Xunit;

namespace DDCommTestApp.Tests
{
	/// <summary>
	/// The jobs of the Plugins and Bus menus, over the simulated network of stubs/DDComm/simulation.txt.
	/// </summary>
	public class BusJobsTests
	{
		/// <summary>
		/// Texts of the direct children only, in tree order, so they can be compared with an
		/// ordered expected array.
		/// </summary>
		static string[] Children(TreeNode node)
		{
			return node.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
		}

		/// <summary>
		/// Initializing comes first because enumeration goes through the library. No bus has been
		/// scanned yet, so the buses have no child nodes.
		/// </summary>
		static AppDriver WithBuses()
		{
			AppDriver app = new AppDriver();
			app.Menu("Simple tests", "Initialize DDComm");
			app.Menu("Bus", "Enumerate buses");
			return app;
		}

		[Fact]
		public void RefreshFieldbusPluginsListsThemByBusTypeName()
		{
			using (AppDriver app = new AppDriver())
			{
				app.Menu("Simple tests", "Initialize DDComm");
				app.Menu("Plugins", "Refresh fieldbus plugins");
				Assert.Equal(new string[] { "SIM-RS485" }, app.Plugins.Items.Cast<object>().Select(i => i.ToString()));
			}
		}

		[Fact]
		public void ReloadFieldbusPluginsRereadsTheSimulationFile()
		{
			string file = Path.GetTempFileName();
			File.WriteAllLines(file, new string[] {
				"plugin|SIM-RS485|RS-485|P|RS-485|Test|1",
				"plugin|SIM-CAN|CAN|P|CAN|Test|1",
				"bus|SIM1|SIM-RS485|Nodes=1" });
			using (AppDriver app = WithBuses())
			{
				try
				{
					Environment.SetEnvironmentVariable("DDCOMM_SIMULATION", file);
					app.Menu("Plugins", "Reload fieldbus plugins");
					app.Menu("Plugins", "Refresh fieldbus plugins");
					// Reloading from a file that does not exist must fail. The assertions expect
					// the failure to be logged with the NotFound code and the plugin list to keep
					// the result of the successful reload.
					Environment.SetEnvironmentVariable("DDCOMM_SIMULATION", file + ".missing");
					app.Menu("Plugins", "Reload fieldbus plugins");
					app.Menu("Plugins", "Refresh fieldbus plugins");
					app.Select("SIM2");
					app.Menu("Bus", "Get configuration string");
				}
				finally
				{
					// Clearing the variable sends later tests back to the default data file. This
					// is safe only because the tests run one at a time.
					Environment.SetEnvironmentVariable("DDCOMM_SIMULATION", null);
					File.Delete(file);
				}

				Assert.Contains("PluginList: DDComm call succeeded", app.Log);
				Assert.Contains("PluginList: DDComm call failed with return code 0x80000003", app.Log);
				Assert.Equal(new string[] { "SIM-RS485", "SIM-CAN" }, app.Plugins.Items.Cast<object>().Select(i => i.ToString()));
				// The tree still shows SIM2, which the reloaded network no longer has.
				Assert.Contains("DDCommBusGetHandle returned 80000003", app.Log);
			}
		}

		[Fact]
		public void DoubleClickOnAPluginLogsItsDescription()
		{
			using (AppDriver app = new AppDriver())
			{
				app.Menu("Simple tests", "Initialize DDComm");
				app.Menu("Plugins", "Refresh fieldbus plugins");
				// The handler is private, so reflection calls it as a double click would. The
				// first call has no list item selected.
				Action doubleClick = () => typeof(MainForm).GetMethod("pluginListView_DoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(app.Form, new object[] { app.Plugins, EventArgs.Empty });
				doubleClick();
				Assert.Contains("No item selected", app.Log);

				app.Plugins.SelectedIndex = 0;
				doubleClick();
				Assert.Contains(String.Join(Environment.NewLine, "SIM-RS485", "Simulated RS-485 drive bus"), app.Log);
				Assert.Contains(String.Join(Environment.NewLine, "Version " + typeof(DD.Comm.API).Assembly.GetName().Version, "Capabilities: 3"), app.Log);
			}
		}

		[Fact]
		public void EnumerateBusesPutsEveryBusUnderNetwork()
		{
			using (AppDriver app = WithBuses())
			{
				Assert.Equal(new string[] { "SIM1", "SIM2" }, Children(app.Tree.Nodes[0]));
			}
		}

		[Fact]
		public void EnumerateBusesFromAWorkerThreadFillsTheNewNetworkNode()
		{
			using (AppDriver app = new AppDriver())
			{
				app.Menu("Simple tests", "Initialize DDComm");
				BusTree busTree = new BusTree(app.Tree);
				// RefreshBuses runs off the UI thread while this thread pumps messages, so tree
				// updates sent back to the window can complete. The loop pumps at least 20 rounds
				// and keeps going until the task ends. Wait rethrows anything the task threw.
				Task refresh = Task.Run(() => busTree.RefreshBuses(BusTree.Blocking.Yes));
				Thread.Sleep(200);
				for (int i = 0; i < 20 || !refresh.IsCompleted; i++)
				{
					Application.DoEvents();
					Thread.Sleep(10);
				}
				refresh.Wait();
				Assert.Equal("Network", app.Tree.Nodes.Cast<TreeNode>().Single().Text);
				Assert.Equal(new string[] { "SIM1", "SIM2" }, Children(app.Tree.Nodes[0]));
			}
		}

		[Fact]
		public void BusJobsWithoutASelectedBusSayNoBusSelected()
		{
			using (AppDriver app = WithBuses())
			{
				// An empty path selects the Network root, which is not a bus.
				app.Select();
				app.Menu("Bus", "Scan selected bus");
				app.Menu("Bus", "Get selected bus description");
				app.Menu("Bus", "Set configuration attribute");
				app.Menu("Bus", "Set configuration string");
				app.Menu("Bus", "Get configuration string");
				app.Menu("Bus", "Reset configuration");
				app.Menu("Bus", "Get transferable configuration");
				// Each of the seven jobs must log its own message, so seven lines are expected.
				Assert.Equal(7, app.LogLines().Count(l => l == "No bus selected"));
			}
		}

		[Fact]
		public void ScanSelectedBusRefreshesItsNodeList()
		{
			using (AppDriver app = WithBuses())
			{
				app.Select("SIM1");
				// An unchanged handle count shows that the scan releases every handle it opens.
				int held = API.HandlesHeld;
				app.Menu("Bus", "Scan selected bus");
				app.WaitFor("Function DDCommBusRefreshNodeListWait returned 0x0 (0x0)");
				Assert.Equal(held, API.HandlesHeld);
			}
		}

		[Fact]
		public void EnumerateNodesShowsWhatTheLastScanOfEachBusFound()
		{
			using (AppDriver app = WithBuses())
			{
				int held = API.HandlesHeld;
				app.Menu("Bus", "Enumerate nodes");
				Assert.Equal(held, API.HandlesHeld);
				// Enumerating before any scan gives SIM1 no children, because the nodes come from
				// what the last scan found.
				Assert.Empty(Children(app.Tree.Nodes[0].Nodes[0]));

				app.WithNodes();
				Assert.Equal(new string[] { "1", "2" }, Children(app.Tree.Nodes[0].Nodes[0]));
				Assert.Equal(new string[] { "7" }, Children(app.Tree.Nodes[0].Nodes[1]));
			}
		}

		[Fact]
		public void GetSelectedBusDescriptionLogsTheIdsAndThePlugin()
		{
			using (AppDriver app = WithBuses())
			{
				app.Select("SIM2");
				app.Menu("Bus", "Get selected bus description");
				Assert.Contains("Selected bus id: SIM2; bus id obtained from handle: SIM2", app.Log);
				Assert.Contains(String.Join(Environment.NewLine, "SIM-RS485", "Simulated RS-485 drive bus"), app.Log);
			}
		}

		[Fact]
		public void SetConfigurationAttributeSetsItOnOKOnly()
		{
			using (AppDriver app = WithBuses())
			{
				app.Select("SIM1");
				// The dialog is answered with Cancel first, so the Baudrate change must not apply;
				// the configuration read later still shows Baudrate=9600. Each Answer is armed
				// before the menu item opens its dialog.
				app.Answer<DlgBusConfigurationAttribute>(d => { d.ConfigurationParam = "Baudrate"; d.ConfigurationValue = "1200"; }, DialogResult.Cancel);
				app.Menu("Bus", "Set configuration attribute");
				app.Answer<DlgBusConfigurationAttribute>(d => { d.ConfigurationParam = "Nodes"; d.ConfigurationValue = "1,2,3"; });
				app.Menu("Bus", "Set configuration attribute");
				app.Menu("Bus", "Get configuration string");
				app.Menu("Bus", "Scan selected bus");
				app.WaitFor("Function DDCommBusRefreshNodeListWait returned 0x0");
				app.Menu("Bus", "Enumerate nodes");

				Assert.Contains("DDCommBusSetConfigurationAttribute returned 0", app.Log);
				// Overwriting Nodes keeps its position, so the string reads
				// Port=1;Baudrate=9600;Nodes=1,2,3. The rescan then finds the three addresses now
				// listed.
				Assert.Contains("Port=1;Baudrate=9600;Nodes=1,2,3", app.Log);
				Assert.Equal(new string[] { "1", "2", "3" }, Children(app.Tree.Nodes[0].Nodes[0]));
			}
		}

		[Fact]
		public void SetConfigurationStringReplacesTheConfigurationUnlessMalformed()
		{
			using (AppDriver app = WithBuses())
			{
				app.Select("SIM2");
				app.Answer<DlgBusConfigurationString>(d => d.ConfigurationString = "Port=5;Nodes=4");
				app.Menu("Bus", "Set configuration string");
				// "Port" has no '=', so the configuration cannot be parsed. The call returns
				// InvalidArgument (80000004), and the earlier Port=5;Nodes=4 stays in place.
				app.Answer<DlgBusConfigurationString>(d => d.ConfigurationString = "Port");
				app.Menu("Bus", "Set configuration string");
				app.Menu("Bus", "Get configuration string");

				Assert.Contains("DDCommBusSetConfiguration returned 0", app.Log);
				Assert.Contains("DDCommBusSetConfiguration returned 80000004", app.Log);
				Assert.Contains("SIM2 bus configuration:" + Environment.NewLine + "Port=5;Nodes=4" + Environment.NewLine, app.Log);
			}
		}

		[Fact]
		public void GetConfigurationStringShowsTheBusConfiguration()
		{
			using (AppDriver app = WithBuses())
			{
				app.Select("SIM1");
				app.Menu("Bus", "Get configuration string");
				Assert.Contains("SIM1 bus configuration:" + Environment.NewLine + "Port=1;Baudrate=9600;Nodes=1,2" + Environment.NewLine, app.Log);
			}
		}

		[Fact]
		public void ResetConfigurationRestoresTheDefault()
		{
			using (AppDriver app = WithBuses())
			{
				app.Select("SIM2");
				// "Nodes=" empties the list of drives present before the reset. Resetting must
				// bring back the whole default string, not just the nodes.
				app.Answer<DlgBusConfigurationString>(d => d.ConfigurationString = "Nodes=");
				app.Menu("Bus", "Set configuration string");
				app.Menu("Bus", "Reset configuration");
				app.Menu("Bus", "Get configuration string");
				Assert.Contains("DDCommBusResetConfiguration returned 0", app.Log);
				Assert.Contains("SIM2 bus configuration:" + Environment.NewLine + "Port=2;Baudrate=19200;Nodes=7" + Environment.NewLine, app.Log);
			}
		}

		[Fact]
		public void GetTransferableConfigurationLeavesOutTheNodesPresent()
		{
			using (AppDriver app = WithBuses())
			{
				app.Select("SIM1");
				app.Menu("Bus", "Get transferable configuration");
				// The transferable form is the configuration without its Nodes attribute.
				Assert.Contains("SIM1 bus configuration:" + Environment.NewLine + "Port=1;Baudrate=9600" + Environment.NewLine, app.Log);
			}
		}

		[Fact]
		public void PassthroughGetsTheEchoOfTheSelectedBus()
		{
			using (AppDriver app = WithBuses())
			{
				app.Select("SIM2");
				app.Menu("Bus", "Send-Receive Passthrough");
				app.WaitFor("The socket said: test");
				app.WaitFor("Function DDCommBusClose returned 0x0");

				// With the root selected, the handle lookup has no bus to find and logs NotFound.
				app.Select();
				app.Menu("Bus", "Send-Receive Passthrough");
				app.WaitFor("Function DDCommBusGetHandle returned 0x80000003");
			}
		}
	}
}
