/*
 * Drives the test application through its menus and checks the lines it logs, with one test that
 * starts the real entry point instead. Each test after the first opens its own AppDriver in a
 * using block, picks menu items in a set order, and then compares filtered log lines or library
 * state. Lines keeps log lines with a given prefix in log order, so most assertions check both
 * which results appeared and their order.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DD.Comm;
using Xunit;

namespace DDCommTestApp.Tests
{
	/// <summary>
	/// The jobs of the Simple tests and Composite Tests menus, the start and the exit.
	/// </summary>
	public class LibraryJobsTests
	{
		/// <summary>
		/// Filters by prefix only, so a short prefix such as DDComm also keeps every other line
		/// that starts with it.
		/// </summary>
		static string[] Lines(AppDriver app, string start)
		{
			return app.LogLines().Where(l => l.StartsWith(start)).ToArray();
		}

		[Fact]
		public void StartOpensTheMainWindow()
		{
			string title = null, network = null;
			// A Windows Forms timer that polls every 50 ms for the main window; Invoke below does
			// not return until the entry point does, so the window has to be read and closed from
			// inside this tick.
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				MainForm form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
				if (form == null)
					return;
				// Disposed first so that no later tick runs after the window is closed.
				timer.Dispose();
				title = form.Text;
				// The first root node of the bus tree is expected to read Network.
				network = ((TreeView)form.Controls.Find("busTreeView", true)[0]).Nodes[0].Text;
				form.Close();
			};
			timer.Start();

			typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);

			Assert.Equal("DDComm Test Application", title);
			Assert.Equal("Network", network);
		}

		[Fact]
		public void InitializeSucceeds()
		{
			using (AppDriver app = new AppDriver())
			{
				app.Menu("Simple tests", "Initialize DDComm");
				Assert.Contains("DDCommInitialize succeeded (0x0)", app.Log);
			}
		}

		[Fact]
		public void LibraryCallsAnswerNotInitializedBeforeInitializeAndAfterTerminate()
		{
			using (AppDriver app = new AppDriver())
			{
				// The first enumerate comes before Initialize and the last comes after Terminate,
				// which gives two failing lines around the one success.
				app.Menu("Bus", "Enumerate buses");
				app.Menu("Simple tests", "Initialize DDComm");
				app.Menu("Bus", "Enumerate buses");
				app.Menu("Simple tests", "Terminate DDComm");
				app.Menu("Bus", "Enumerate buses");

				Assert.Equal(new string[] {
					"BusTree: DDComm call failed with return code 0x80000001",
					"BusTree: DDComm call succeeded",
					"BusTree: DDComm call failed with return code 0x80000001" }, Lines(app, "BusTree"));
			}
		}

		[Fact]
		public void TerminateSucceedsOnceAfterInitialize()
		{
			using (AppDriver app = new AppDriver())
			{
				app.Menu("Simple tests", "Initialize DDComm");
				app.Menu("Simple tests", "Terminate DDComm");
				// The second Terminate has no new Initialize before it, so it is expected to fail.
				app.Menu("Simple tests", "Terminate DDComm");

				Assert.Equal(new string[] { "DDCommTerminate succeeded (0x0)", "DDCommTerminate failed (0x80000001)" },
					Lines(app, "DDCommTerminate"));
			}
		}

		[Fact]
		public void InitAndTerminateLogsBothInOrder()
		{
			using (AppDriver app = new AppDriver())
			{
				app.Menu("Composite Tests", "Init and Terminate");
				Assert.Equal(new string[] { "DDCommInitialize succeeded (0x0)", "DDCommTerminate succeeded (0x0)" },
					Lines(app, "DDComm"));
			}
		}

		[Fact]
		public void ConfigurationUIShowsTheBusesAndReturnsTheUsersChoice()
		{
			using (AppDriver app = new AppDriver())
			{
				app.Menu("Simple tests", "Initialize DDComm");
				string shown = null;
				// Each Answer is set before the menu that opens the dialog. The first records the
				// text box and closes with Cancel. The second gives no result, and the log then
				// shows OK.
				app.Answer<Form>(d => shown = d.Controls.OfType<TextBox>().Single().Text, DialogResult.Cancel);
				app.Menu("Simple tests", "Show configuration UI");
				app.Answer<Form>(d => { });
				app.Menu("Simple tests", "Show configuration UI");

				Assert.Contains("SIM1: Port=1;Baudrate=9600;Nodes=1,2", shown);
				Assert.Contains("SIM2: Port=2;Baudrate=19200;Nodes=7", shown);
				Assert.Equal(new string[] { "DDCommShowConfigurationUI succeeded. User return code = Cancel (0x0)",
					"DDCommShowConfigurationUI succeeded. User return code = OK (0x0)" }, Lines(app, "DDCommShowConfigurationUI"));
			}
		}

		[Fact]
		public void GetAPIVersionLogsTheLibrarysAssemblyVersion()
		{
			using (AppDriver app = new AppDriver())
			{
				app.Menu("Simple tests", "Initialize DDComm");
				app.Menu("Simple tests", "Get API Version");
				app.WaitFor("DDComm API version = " + typeof(API).Assembly.GetName().Version + " (0x0)");
			}
		}

		[Fact]
		public void GetCopyrightInfoLogsTheLibrarysCopyright()
		{
			using (AppDriver app = new AppDriver())
			{
				app.Menu("Simple tests", "Initialize DDComm");
				app.Menu("Simple tests", "Get Copyright Info");
				app.WaitFor("Copyright text: " + typeof(API).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright);
			}
		}

		[Fact]
		public void SetLogLevelShowsTheCurrentLevelAndSetsTheChosenOne()
		{
			using (AppDriver app = new AppDriver())
			{
				// The level is a library-wide setting, so the test reads it first and the second
				// dialog sets it back to this value.
				API.LogLevel before = API.DDCommLogGetLevel();
				string checkedFirst = null, checkedAgain = null;
				Func<Form, RadioButton[]> radios = d => d.Controls.Find("groupBox1", false)[0].Controls.OfType<RadioButton>().ToArray();

				app.Answer<DlgLogLevel>(d => { checkedFirst = radios(d).Single(r => r.Checked).Name; radios(d).Single(r => r.Name == "radioLLDebug").Checked = true; });
				app.Menu("Simple tests", "Set log level...");
				app.Answer<DlgLogLevel>(d => { checkedAgain = radios(d).Single(r => r.Checked).Name; d.LogLevel = before; });
				app.Menu("Simple tests", "Set log level...");

				// Radio buttons are named radioLL plus the level name, so the one checked at first
				// must match the level read before.
				Assert.Equal("radioLL" + before, checkedFirst);
				Assert.Equal("radioLLDebug", checkedAgain);
				Assert.Equal(new string[] { "Log level set to Debug", "Log level set to " + before }, Lines(app, "Log level"));
				Assert.Equal(before, API.DDCommLogGetLevel());
			}
		}

		[Fact]
		public void ExitClosesTheWindowAndTerminatesTheLibrary()
		{
			using (AppDriver app = new AppDriver())
			{
				app.Menu("Simple tests", "Initialize DDComm");
				app.Menu("File", "Exit");

				Assert.False(app.Form.Visible);
				uint count;
				// After Exit the library answers NotInitialized, which shows that Exit also ran
				// Terminate.
				Assert.Equal(Result.NotInitialized, API.DDCommGetPluginCount(out count));
			}
		}
	}
}
