using System;

using DD.Comm;
using RequestPriority = DD.Comm.API.RequestPriority;
using NotificationFlags = DD.Comm.API.NotificationFlags;

namespace DDCommTestApp
{
    /// <summary>
    /// Test sequence that reads file "0", the node's file directory, into a local file and lists
    /// every entry it describes.
    /// </summary>
    class TestReadNodeFileDirectory : TestSequence
    {
        const RequestPriority m_priority = RequestPriority.UIMask;
        const uint m_timeout = 10000;       // msec
        String m_busId;                     // bus id string
        String m_nodeAddress;               // node id string
        IntPtr m_hBus = IntPtr.Zero;   // bus handle
        IntPtr m_hNode = IntPtr.Zero;  // node handle

        String m_localDriveDirectoryPath = "";      // full path of drive/directory file to save to

        public TestReadNodeFileDirectory(String busId,
                                    String nodeAddress)
        {
            m_busId = busId;
            m_nodeAddress = nodeAddress;
        }

        public override string TestName { get { return "TestSequence_TestReadNodeFileDirectory"; } }

        /// <summary>
        /// Creates the bus instance, then opens the node; on node failure the bus is released and
        /// cleared so no handle is left behind.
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
        /// Closes the node first, then the bus; zeroing each handle makes repeated calls harmless.
        /// Returns the result of the last step performed.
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
        /// Starts the directory read without waiting; completion is handled in
        /// OnDDCommRequestComplete, which also releases the bus and node.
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
                ReleaseBusNode();       // release bus and node
                return;
            }

            // read the node file directory from the drive into a file on the C: drive
            m_localDriveDirectoryPath = @"C:\" + m_busId + "." + m_nodeAddress + ".directory.bin";

            // read file asynchronously from node
            // as soon as completion arrives, cast a ddCommRequestComplete event so listeners can process it
            IntPtr hRequest;
            r = API.DDCommNodeReadFileAsyncW(m_hNode,
                                           m_priority,
                                           "0",  // file 0 is the file directory
                                           m_localDriveDirectoryPath,
                                           0,  // flags
                                           out hRequest,
                                           System.IntPtr.Zero,
                                           NotificationFlags.Default);

            // A result that is not pending means no completion will arrive, so cleanup must happen
            // here.
            if (!Result.IsPending(r))
                ReleaseBusNode();       // release bus and node
            NotifyFunctionResult("DDCommNodeReadFileAsyncW", r);
        }

        // DDCommRequestComplete callback msg handler, optionally cast by the base class OnDDCommRequestComplete method
        // this method is called when the read file async request completed
        protected override void OnDDCommRequestComplete(IntPtr hRequest, IntPtr param2)
        {
            // create the drive/file directory object from the saved file
            DriveFileDirectory dfd = new DriveFileDirectory(m_localDriveDirectoryPath);

            // dump all the files names found out

            int numFiles = dfd.NumFiles;        // number of files on device
            // Each entry is fetched with GetFile three times, once per property shown.
            for(int x = 0; x < numFiles; x++)
            {
                // dump the file properties
                NotifyMessage(String.Format("{0} ({1} bytes, type={2:X})", dfd.GetFile(x).FileName,
                    dfd.GetFile(x).FileSize, dfd.GetFile(x).FileType));
            }
            // The base handler notifies listeners and closes the request before the bus and node
            // are released.
            base.OnDDCommRequestComplete(hRequest, param2);     //notify listeners (which will dump the received find info), and close request
            ReleaseBusNode();       // release bus and node
        }
    }
}
