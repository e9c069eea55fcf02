using System;

using DD.Comm;
using RequestPriority = DD.Comm.API.RequestPriority;
using Param = DD.Comm.Param;

namespace DDCommTestApp
{
    /// <summary>
    /// Test sequence that reads one parameter, identified by number and index, with the given type,
    /// and reports its value as a string.
    /// </summary>
    class TestReadParameter : TestSequence
    {
        const RequestPriority m_priority = RequestPriority.UIMask;
        const uint m_timeout = 10000;       // msec
        String m_busId;                     // bus id string
        String m_nodeAddress;               // node id string
        UInt16 m_paramNumber;
        UInt16 m_paramIndex;
        Param.Type m_paramType;
        IntPtr m_hBus = IntPtr.Zero;   // bus handle
        IntPtr m_hNode = IntPtr.Zero;  // node handle
        IntPtr m_hParam = IntPtr.Zero;   // param handle
        

        public TestReadParameter(string busId, string nodeAddress, UInt16 paramNumber, UInt16 paramIndex, Param.Type paramType)
        {
            m_busId = busId;
            m_nodeAddress = nodeAddress;
            m_paramNumber = paramNumber;
            m_paramIndex = paramIndex;
            m_paramType = paramType;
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
        /// Frees the param object, then closes node then bus; the handles are zeroed whether or not
        /// they were set, so calling twice is harmless.
        /// </summary>
        protected uint ReleaseBusNode()
        {
            uint r = Result.NOTIF_CALLER_OK;
            if (m_hParam != IntPtr.Zero)
                API.DDCommParamFree(m_hParam);
            m_hParam = IntPtr.Zero;
			// close node and bus objects
			if (m_hNode != IntPtr.Zero)
				r = NodeClose(m_hNode);
			m_hNode = IntPtr.Zero;
			if (m_hBus != IntPtr.Zero)
				r = BusRelease(m_hBus);
			m_hBus = IntPtr.Zero;
            return r;
		}

        /// <summary>
        /// Opens the bus, allocates a param object of m_paramType, sets its id, then reads it
        /// synchronously with a 10000 ms timeout.
        /// </summary>
        protected override void TestProcedure(Object state)
        {
            // instantiate the node
            uint r = InstantiateBusNode();
            if (r != Result.NOTIF_CALLER_OK)
                return;                         // no bus/node instance

            // open the bus
            r = API.DDCommBusOpen(m_hBus);
            NotifyFunctionResult("DDCommBusOpen", r);
            if (r != Result.NOTIF_CALLER_OK)
            {
                ReleaseBusNode();       // release bus and node
                return;
            }

            // allocate a param object
            r = API.DDCommParamAllocate(m_paramType, out m_hParam);
            NotifyFunctionResult("DDCommParamAllocate", r);
            if (r != Result.NOTIF_CALLER_OK)
            {
                ReleaseBusNode();       // release bus and node
                return;
            }
            // The SetId result is only reported; the read runs regardless.
            r = API.DDCommParamSetId(m_hParam, m_paramNumber, m_paramIndex);
            NotifyFunctionResult("DDCommParamSetId", r);

            // read param from drive
            r = API.DDCommNodeReadParamWait(m_hNode,
                                            m_priority,
                                            ref m_hParam,
                                            1,
                                            m_timeout);
            NotifyFunctionResult("DDCommNodeReadParamWait", r);
            // Returns without releasing the bus and node; that is left to the completion handler.
            return;
        }

        // DDCommRequestComplete callback msg handler, optionally cast by the base class OnDDCommRequestComplete method
        // this method is called when the read param request completed
        protected override void OnDDCommRequestComplete(IntPtr hRequest, IntPtr param2)
        {
            NotifyMessage("Callback DDCommRequestComplete");

			String paramValue;

			//read param value (convert it to string)
			uint r = API.DDCommParamGetValue (m_hParam, out paramValue);
            NotifyFunctionResult("DDCommParamGetValue", r);
			NotifyMessage(String.Format("Parameter {0}[{1}] = {2}", m_paramNumber, m_paramIndex, paramValue));

            base.OnDDCommRequestComplete(hRequest, param2);     //notify listeners, and close request
            ReleaseBusNode();       // release param, bus and node
        }
    }
}
