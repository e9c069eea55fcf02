using System;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using DD.Comm;
using static DDCommTestApp.TestSequence;

namespace DDCommTestApp
{
	/// <summary>
	/// Class to expose functionality of an underlying TreeView, 
	/// acting as container for buses and their drive nodes
	/// </summary>
	class BusTree : DDCommResultEmitter
	{
		/// <summary>
		/// enumerating constants, to be used to 
		/// control blocking / non blocking calls
		/// </summary>
		public enum Blocking
		{
			No = 0,
			Yes
		}

		#region instance variables
		TreeView m_view;
		#endregion // instance variables

		#region methods
		/// <summary>
		/// Constructor - note that passed in view has to be initialized already...
		/// 
		/// </summary>
		/// <param name="view"></param>
		public BusTree(TreeView view)
		{
			m_view = view;
			// Reading Handle forces the native window to exist now, so InvokeRequired and
			// BeginInvoke work from worker threads even before the view is shown.
			IntPtr handle = m_view.Handle; // to have handle created
		}

		/// <summary>
		/// This method removes all child nodes from the Tree View and then
		/// puts the top-level network node in the tree.
		/// </summary>
		public void ResetView()
		{
			// this is OS operation  - might take some time - lets do it async
			if (m_view.InvokeRequired)
				m_view.BeginInvoke(new MethodInvoker(m_view.Nodes.Clear), null);
			else
				m_view.Nodes.Clear();
			// must provide top-level node
			AddChildNode(m_view, "Network");
		}

		/// <summary>
		/// This method removes all child nodes from the Tree View and then
		/// enumerates all buses in the system and puts a corresponding node 
		/// in the tree.
		/// </summary>
		public void RefreshBuses(Blocking isBlocking)
		{
			// this might take some time - lets do it async
			// no WaitHandle exposed from TreeView
			ResetView();
			// With Blocking.No the scan runs on a pool thread and this returns before any bus
			// appears; tree changes are posted back through BeginInvoke.
			if (isBlocking == Blocking.No)
				ThreadPool.QueueUserWorkItem(new WaitCallback(InternalRefreshBuses), null);
			else
				InternalRefreshBuses(null);
		}

		/// <summary>
		/// This method crawls the nodes of the Tree View and enumerates
		/// all nodes. 
		/// </summary>
		public void RefreshNodes()
		{
			// Off the UI thread this does nothing, because it changes nodes directly.
			if (m_view.InvokeRequired)
				return;
			string msg;

			// First level - should be all buses, we need to add
			TreeNode networkNode = m_view.Nodes[0];
			foreach (TreeNode busNode in networkNode.Nodes)
			{
				busNode.Nodes.Clear(); // get rid of previous drives

				IntPtr handle;
				uint ret;
				ret = API.DDCommBusGetHandle(busNode.Text, out handle);
				if (ret != 0) { OnDDCommError(ret); break; }

				// we will need number of drives - just in case
				uint nodeCount;
				ret = API.DDCommBusGetNodeCount(handle, out nodeCount);
				if (ret != 0)
				{
					API.DDCommBusReleaseHandle(handle);
					OnDDCommError(ret);
					// break ends the whole bus loop, so buses after a failing one are not
					// enumerated either.
					break;
				}

				// prepare name holder
				StringBuilder nodeName = new StringBuilder(32);
				for (uint i = 0; i < nodeCount; i++) // and drive enumerator
				{
					ret = API.DDCommBusEnumerateNodes(handle, i, nodeName);
					if (ret != 0) { OnDDCommError(ret); break; }
					busNode.Nodes.Add(nodeName.ToString());
				}
				API.DDCommBusReleaseHandle(handle);
				msg = String.Format("Bus {0} has no nodes", busNode.Text);
				new TestNotificationEventArgs(TestNotificationEventArgs.NotificationCode.Completion, msg);
			}
		}

		/// <summary>
		/// This method returns network name of a selected Bus Node or an empty string, if none is selected.
		/// </summary>
		public string GetSelectedBusId()
		{
			if (m_view.InvokeRequired)
				return "";

			TreeNode selNode = m_view.SelectedNode;
			if (selNode == null)
				return "";

			string fullpath = selNode.FullPath;

			// FullPath joins node texts with the view's path separator, a backslash unless
			// changed. Index 0 is the network node and 1 the bus, so "Network\Bus1\N3" gives
			// "Bus1".
			string[] split = fullpath.Split(new char[] { '\\' });
			if (split.Length > 1)
				return split[1];
			else
				return "";
		}

		/// <summary>
		/// This method returns address of a selected drive node or an empty string, if none is selected.
		/// </summary>
		public string GetSelectedNodeAddress()
		{
			if (m_view.InvokeRequired)
				return "";

			TreeNode selNode = m_view.SelectedNode;
			if (selNode == null)
				return "";

			string fullpath = selNode.FullPath;

			string[] split = fullpath.Split(new char[] { '\\' });
			// Index 2 is the drive; with the network or a bus selected there is none and "" is
			// returned.
			if (split.Length > 2)
				return split[2];
			else
				return "";
		}

		/// <summary>
		/// private delegate for BeginInvoke
		/// </summary>
		private delegate TreeNode AddNodeDelegate(string name);

		/// <summary>
		/// Helper to simplify working with invocations while
		/// adding nodes to the tree
		/// </summary>
		/// <param name="nodeName"></param>
		protected void AddChildNode(TreeNode parent, string nodeName)
		{
			// Off the UI thread the add is only posted, so the node does not exist yet when this
			// returns.
			if (m_view.InvokeRequired)
				m_view.BeginInvoke(new AddNodeDelegate(parent.Nodes.Add), new object[] { nodeName });
			else
				parent.Nodes.Add(nodeName);
		}


		/// <summary>
		/// Helper to simplify working with invocations while
		/// adding nodes to the tree
		/// </summary>
		/// <param name="nodeName"></param>
		protected void AddChildNode(TreeView parent, string nodeName)
		{
			if (m_view.InvokeRequired)
				m_view.BeginInvoke(new AddNodeDelegate(parent.Nodes.Add), new object[] { nodeName });
			else
				parent.Nodes.Add(nodeName);
		}

		/// <summary>
		/// Invalidate and repaint the view
		/// </summary>
		public void RedrawView()
		{
			m_view.Invalidate();
			m_view.Refresh();
		}

		/// <summary>
		/// Helper to enumerate all buses and add them to the network node
		/// </summary>
		/// <param name="state"></param>
		protected void InternalRefreshBuses(object state)
		{
			// The network node must already be at index 0, as ResetView provides. Off the UI thread
			// ResetView only posts its clear and add, so the node is read through Invoke, which runs
			// after them.
			TreeNode network = m_view.InvokeRequired ? (TreeNode)m_view.Invoke(new Func<TreeNode>(() => m_view.Nodes[0])) : m_view.Nodes[0];

            uint busCount = 0;
            uint ret = API.DDCommGetBusCount(ref busCount);
            if (ret != 0)
            {
                OnDDCommError(ret);
                return;
            }

			StringBuilder name = new StringBuilder(260);
			for (uint i = 0; i < busCount; i++)
			{
				ret = API.DDCommEnumerateBuses(i, name);
				if (ret == 0)
				{
					string nodeName = name.ToString();
					// add each bus
					AddChildNode(network, nodeName);
				}
				else
					OnDDCommError(ret);
			}
			// Posted after the adds queued by AddChildNode, so the repaint runs once all buses are
			// in the tree.
			m_view.BeginInvoke(new MethodInvoker(RedrawView), null);
			// Only the last result decides success; earlier failures were already reported. With
			// no buses ret is still 0 from the count call.
			if (ret == 0)
				OnDDCommSuccess();
		}
		#endregion // methods
	}
}
