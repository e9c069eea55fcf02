using System;
using System.Runtime.InteropServices;

using DD.Comm;
using RequestPriority = DD.Comm.API.RequestPriority;

namespace DDCommTestApp
{
    /// <summary>
    /// Test sequence that refreshes the list of nodes on one bus, waiting until the refresh
    /// finishes.
    /// </summary>
    class TestRefreshBusNodes : TestSequence
    {
        const RequestPriority m_priority = RequestPriority.UIMask;
        const uint m_timeout = 10000;       // msec
        String m_busId;                     // bus id string
        IntPtr m_hBus = IntPtr.Zero;   // bus handle


        public TestRefreshBusNodes(string busId)
        {
            m_busId = busId;
        }

        public override string TestName { get { return "TestSequence_RefreshBusNodes"; } }

        /// <summary>
        /// Creates the bus instance, subscribed to its notifications, then opens the bus and
        /// refreshes its node list synchronously.
        /// </summary>
        protected override void TestProcedure(Object state)
        {
            // create an instance of the bus object
            uint r = BusInstantiate(m_busId, out m_hBus);
            if (r != Result.NOTIF_CALLER_OK)
            {
                NotifyFunctionResult("DDCommBusInstantiate", r);
                return;
            }

            // open the bus
            r = API.DDCommBusOpen(m_hBus);
            if (r != Result.NOTIF_CALLER_OK)
            {
                NotifyFunctionResult("DDCommBusOpen", r);
                // Only the bus is used here, so releasing it is the only cleanup.
                BusRelease(m_hBus);     // release instance of bus object
                return;
            }

            // refresh bus node list

            GCHandle gch = GCHandle.Alloc(this, GCHandleType.Weak);

             // this function does a Wait, not an asynchronous call !
            r = API.DDCommBusRefreshNodeListWait(  m_hBus,
                                                m_priority,
                                                17000);
            gch.Free();

            NotifyFunctionResult("DDCommBusRefreshNodeListWait", r);
        }

        // DDCommRequestComplete callback msg handler, optionally cast by the base class OnDDCommRequestComplete method
        // this method is called when the find request completed (DDCommBusRefreshNodeListWait will generate this message when it completes)
        protected override void OnDDCommRequestComplete(IntPtr hRequest, IntPtr param2)
        {
            base.OnDDCommRequestComplete(hRequest, param2);     //notify listeners (which will dump the received find info), and close request
            // The bus is released after listeners were notified; m_hBus is not cleared afterwards.
            BusRelease(m_hBus);     // release instance of bus object
        }
    }
}
