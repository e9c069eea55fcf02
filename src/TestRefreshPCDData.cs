using System;
using System.Windows.Forms;

using DD.Comm;
using RequestPriority = DD.Comm.API.RequestPriority;

namespace DDCommTestApp
{
    /// <summary>
    /// Test sequence that refreshes process data (PCD) from one node asynchronously and prints
    /// every PCD word with its age.
    /// </summary>
    class TestRefreshPCDData : TestSequence
    {
        const RequestPriority m_priority = RequestPriority.UIMask;
        const uint m_timeout = 10000;       // msec
        String m_busId;                     // bus id string
        String m_nodeAddress;               // node id string
        IntPtr m_hBus = IntPtr.Zero;   // bus handle
        IntPtr m_hNode = IntPtr.Zero;  // node handle


        public TestRefreshPCDData(string busId,
                                    string nodeAddress)
        {
            m_busId = busId;
            m_nodeAddress = nodeAddress;
        }
        
        /// <summary>
        /// Creates the bus instance, then opens the node; on node failure the bus is released and
        /// cleared.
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
        /// Closes node then bus, zeroing both handles so repeated calls are harmless. Returns the
        /// last result.
        /// </summary>
        protected uint ReleaseBusNode()
        {
            uint r = Result.NOTIF_CALLER_OK;
			// close node and bus objects
			if (m_hNode != IntPtr.Zero)
				r = NodeClose(m_hNode);
			m_hNode = IntPtr.Zero;
			if (m_hBus != IntPtr.Zero)
				r = BusRelease(m_hBus);
			m_hBus = IntPtr.Zero;
            return r;
		}

        protected override void TestProcedure(Object state)
        {
            // instantiate the node
            uint r = InstantiateBusNode();
            if (r != Result.NOTIF_CALLER_OK)
                return;                         // bus or node not instantiated

            // open the bus
            r = API.DDCommBusOpen(m_hBus);
            if (r != Result.NOTIF_CALLER_OK)
            {
                NotifyError("Error opening bus", r);
                ReleaseBusNode();       // release bus and node
                return;
            }

            // refresh PCD asynchronously; completion is handled in OnDDCommRequestComplete
            IntPtr hRequest;
            r = API.DDCommNodeRefreshPCDAsync(m_hNode,
                                            m_priority,
                                            out hRequest,
                                            System.IntPtr.Zero);
            NotifyFunctionResult("DDCommNodeRefreshPCDAsync", r);
            // Without a pending request no completion arrives, so handles are released here;
            // otherwise the completion handler releases them.
            if (!Result.IsPending(r))
            {
                ReleaseBusNode();       // release bus and node
                return;
            }
            return;
        }

        // DDCommRequestComplete callback msg handler, optionally cast by the base class OnDDCommRequestComplete method
        // this method is called when the refresh PCD async request completed
        protected override void OnDDCommRequestComplete(IntPtr hRequest, IntPtr param2)
        {
            uint completionCode;
            uint r = API.DDCommRequestGetCompletionCode(hRequest, out completionCode);
            NotifyFunctionResult("DDCommRequestGetCompletionCode", r);
            if (r == Result.NOTIF_CALLER_OK)
                NotifyFunctionResult("DDCommNodeRefreshPCDAsync has completed:", completionCode);

            // completionCode is tested even when reading it failed.
            if (completionCode == Result.NOTIF_CALLER_OK)
            {
                // retrieve and dump PCD data
                uint pcdWord, pcdAge;
                uint n = 0;
                // Reads words from index 0 upward until the first call that does not return OK,
                // which ends the list; e.g. three valid words print indices 0, 1 and 2.
                do
                {
                    r = API.DDCommNodeGetPCDWord(m_hNode, n, out pcdWord, out pcdAge);
                    if (r == Result.NOTIF_CALLER_OK)
                    {
                        NotifyFunctionResult(String.Format("DDCommNodeGetPCDWord: pcdWord[{0}]=0x{1:X}, age = {2} mSec", n, pcdWord, pcdAge), r);
                        n++;
                    }
                } while (r == Result.NOTIF_CALLER_OK);
            }
            base.OnDDCommRequestComplete(hRequest, param2);     //notify listeners (which will dump the PCD info), and close request

            // Released last, since GetPCDWord above needs the node open.
            ReleaseBusNode();       // release bus and node

        }
    }
}
