using System;
using System.Windows.Forms;

using DD.Comm;
using RequestPriority = DD.Comm.API.RequestPriority;
using NotificationFlags = DD.Comm.API.NotificationFlags;

namespace DDCommTestApp
{
    /// <summary>
    /// Test sequence that opens a bus and a node, reads one named file from the node asynchronously
    /// and saves it to a local file built from the bus id, node address and file name.
    /// </summary>
    class TestReadNodeFile : TestSequence
    {
        const RequestPriority m_priority = RequestPriority.UIMask;
        const uint m_timeout = 10000;       // msec
        String m_busId;                     // bus id string
        String m_nodeAddress;               // node id string
        IntPtr m_hBus = IntPtr.Zero;   // bus handle
        IntPtr m_hNode = IntPtr.Zero;  // node handle
        String m_nodeFileName = "";

        String m_localFilePath = "";               // full path of the local file the node file is saved to
        String m_destinationFolder = @"C:\";
        
        public TestReadNodeFile(String busId,
                                    String nodeAddress,
                                    String fileName,
                                    String destinationFolder)
        {
            m_busId = busId;
            m_nodeAddress = nodeAddress;
            m_destinationFolder = destinationFolder;
            m_nodeFileName = fileName;
        }

        public override string TestName { get { return "TestSequence_TestReadNodeFile"; } }

        /// <summary>
        /// Creates the bus instance, then opens the node on it; on node failure the bus is released
        /// and its handle cleared, so the caller needs no cleanup when the result is not OK.
        /// </summary>
        protected uint InstantiateBusNode()
        {
            // create instances of bus and node objects
            uint r = BusInstantiate(m_busId, out m_hBus);
            if (r != Result.NOTIF_CALLER_OK)
                return r;
            r = NodeOpen(m_hBus, m_nodeAddress, out m_hNode);
            if (r != Result.NOTIF_CALLER_OK)
            {
                BusRelease(m_hBus);         // bus release also releases nodes
                m_hBus = IntPtr.Zero;
            }
            return r;
        }

        /// <summary>
        /// Closes the node before releasing the bus; each handle is zeroed after use so a second
        /// call does nothing. The returned code is that of the last close or release performed.
        /// </summary>
        protected uint ReleaseBusNode()
        {
            uint r = Result.NOTIF_CALLER_OK;
			// close node and bus objects
			if (m_hNode != IntPtr.Zero)
            {
				r = NodeClose(m_hNode);
				m_hNode = IntPtr.Zero;
			}
			if (m_hBus != IntPtr.Zero)
            {
				r = BusRelease(m_hBus);
				m_hBus = IntPtr.Zero;
			}
            return r;
		}

        /// <summary>
        /// Runs the test: instantiate, open the bus, start the async file read and wait for it.
        /// Every failure path before the wait releases the bus and node itself.
        /// </summary>
        protected override void TestProcedure(Object state)
        {
            // instantiate the node
            uint r = InstantiateBusNode();
            if (r != Result.NOTIF_CALLER_OK)
                return;                         // bus/node instance not created

            // open the bus
            r = API.DDCommBusOpen(m_hBus);
            NotifyFunctionResult("DDCommBusOpen", r);
            if (r != Result.NOTIF_CALLER_OK)
            {
                ReleaseBusNode();               // release bus and node
                return;
            }

            // build the local path the node file is saved to
            m_localFilePath = m_destinationFolder + @"\" + m_busId + "." + m_nodeAddress + "." + m_nodeFileName;

            // read file asynchronously from node, then wait for completion
            // as soon as completion arrives, cast a ddCommRequestComplete event so listeners can process it

            IntPtr hRequest;
            r = API.DDCommNodeReadFileAsyncW(m_hNode,
                                           m_priority,
                                           m_nodeFileName,
                                           m_localFilePath,
                                           0,  // flags
                                           out hRequest,
                                           System.IntPtr.Zero,
                                           NotificationFlags.Default);

            // Only a pending result means a request exists; any other result ends the test here,
            // so the handles are released immediately rather than in the completion handler.
            if (!Result.IsPending(r))
                ReleaseBusNode();       // release bus and node
            else
                r = API.DDCommRequestWait(hRequest, 120000);
            NotifyFunctionResult("DDCommNodeReadFileAsyncW", r);
        }

        // DDCommRequestComplete callback msg handler, optionally cast by the base class OnDDCommRequestComplete method
        // this method is called when the read file async request completed
        protected override void OnDDCommRequestComplete(IntPtr hRequest, IntPtr param2)
        {
            // The local path is the one built in TestProcedure, so it is valid only after a read
            // was started.
            NotifyMessage(String.Format("File received. It was saved as {0}", m_localFilePath));
            base.OnDDCommRequestComplete(hRequest, param2);     //notify listeners (which will dump the received find info)

            // Release happens after the base handler has notified listeners, so they still see an
            // open node.
            ReleaseBusNode();       // release bus and node
        }
    }
}
