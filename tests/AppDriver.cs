using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The library and the windows are one per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DDCommTestApp.Tests
{
	/// <summary>
	/// Drives the program's main window as a user does: chooses menu items, answers the dialogs they open, selects
	/// in the bus tree and reads the log. Disposing it closes the window, which terminates the library.
	/// </summary>
	sealed class AppDriver : IDisposable
	{
		public readonly MainForm Form = new MainForm();

		public AppDriver()
		{
			Form.Show();
			Application.DoEvents();
		}

		Control LogWindow
		{
			get { return Form.Controls.Find("logWindow1", true)[0]; }
		}

		public string Log
		{
			get { return LogWindow.Text; }
		}

		public string[] LogLines()
		{
			return Log.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
		}

		public TreeView Tree
		{
			get { return (TreeView)Form.Controls.Find("busTreeView", true)[0]; }
		}

		public ListBox Plugins
		{
			get { return (ListBox)Form.Controls.Find("pluginListView", true)[0]; }
		}

		public void ClearLog()
		{
			LogWindow.Text = "";
		}

		/// <summary>
		/// Chooses a menu item by the texts on the way to it, e.g. "Bus", "Enumerate buses".
		/// </summary>
		public void Menu(params string[] path)
		{
			ToolStripItemCollection items = Form.MainMenuStrip.Items;
			ToolStripMenuItem item = null;
			foreach (string text in path)
			{
				item = items.OfType<ToolStripMenuItem>().Single(i => i.Text.Replace("&", "") == text);
				items = item.DropDownItems;
			}
			item.PerformClick();
		}

		/// <summary>
		/// Answers the next modal dialog of type T when it opens: fills it in, then presses its button for the result.
		/// </summary>
		public void Answer<T>(Action<T> fill, DialogResult result = DialogResult.OK) where T : Form
		{
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Modal && f.Visible);
				if (dialog == null)
					return;
				timer.Dispose();
				fill(dialog);
				dialog.Controls.OfType<Button>().First(b => b.DialogResult == result).PerformClick();
			};
			timer.Start();
		}

		/// <summary>
		/// Selects the node of the bus tree at the path under Network, e.g. "SIM1", "2".
		/// </summary>
		public void Select(params string[] path)
		{
			TreeNode node = Tree.Nodes[0];
			foreach (string text in path)
				node = node.Nodes.Cast<TreeNode>().Single(n => n.Text == text);
			Tree.SelectedNode = node;
		}

		/// <summary>
		/// Handles the window's messages until the log holds the text, as background tests report through them.
		/// </summary>
		public void WaitFor(string text)
		{
			DateTime end = DateTime.Now.AddSeconds(20);
			while (!Log.Contains(text))
			{
				Assert.True(DateTime.Now < end, "Not in the log: " + text + Environment.NewLine + Log);
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Initializes the library, enumerates the buses and scans both, so that the tree holds every node.
		/// </summary>
		public AppDriver WithNodes()
		{
			Menu("Simple tests", "Initialize DDComm");
			Menu("Bus", "Enumerate buses");
			foreach (string bus in new string[] { "SIM1", "SIM2" })
			{
				Select(bus);
				Menu("Bus", "Scan selected bus");
				WaitFor("Function DDCommBusRefreshNodeListWait returned 0x0");
				ClearLog();
			}
			Menu("Bus", "Enumerate nodes");
			return this;
		}

		public void Dispose()
		{
			if (!Form.IsDisposed)
				Form.Close();
			Form.Dispose();
		}
	}
}
