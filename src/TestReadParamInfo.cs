/*
 * Reads one parameter's metadata from a node asynchronously and logs each attribute the node sent
 * back. TestProcedure creates the bus and node handles, opens the bus and starts the request. When
 * the request is pending, OnDDCommRequestComplete later releases the bus and node, reads the
 * completion code, fetches the param info handle and decodes each attribute whose bit is set in
 * the obtained mask, then frees that handle before passing the request to the base handler. When
 * it is not pending, TestProcedure releases the handles itself. The two methods share m_hBus and
 * m_hNode.
 */
using System;
using System.Text;

using DD.Comm;
using RequestPriority = DD.Comm.API.RequestPriority;
using ParamInfoAttributeMask = DD.Comm.API.ParamInfoAttributeMask;
using Param = DD.Comm.Param;
using PhysicalSize = DD.Comm.Param.PhysicalSize;

namespace DDCommTestApp
{
    class TestReadParamInfo : TestSequence
    {
        const RequestPriority m_priority = RequestPriority.UIMask;
        const uint m_timeout = 10000;       // msec
        String m_busId;                     // bus id string
        String m_nodeAddress;               // node id string
        /// <summary>
        /// Number and index together pick the parameter whose info is requested; both go unchanged
        /// into DDCommNodeReadParamInfoAsync2.
        /// </summary>
        UInt16 m_paramNumber;
        UInt16 m_paramIndex;
        /// <summary>
        /// The completion handler tests the obtained mask returned with the result, not this
        /// requested one, to decide which attributes to decode.
        /// </summary>
        ParamInfoAttributeMask m_paramInfoAttributes;       // requested attributes of the parameter

        /// <summary>
        /// A zero handle means no object is held, and ReleaseBusNode relies on that to skip the
        /// close or release call.
        /// </summary>
        IntPtr m_hBus = IntPtr.Zero;   // bus handle
        IntPtr m_hNode = IntPtr.Zero;  // node handle


        public TestReadParamInfo(string busId, string nodeAddress, UInt16 paramNumber, UInt16 paramIndex,
                                    ParamInfoAttributeMask paramInfoAttributes)
        {
            m_busId = busId;
            m_nodeAddress = nodeAddress;
            m_paramNumber = paramNumber;
            m_paramIndex = paramIndex;
            m_paramInfoAttributes = paramInfoAttributes;
        }

        /// <summary>
        /// Creates the bus first, then the node on it, and returns the first failing code. If the
        /// node cannot be opened, the bus is released, so a failed call never leaves the bus held.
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
                // Zeroing the handle stops a later ReleaseBusNode from releasing the same bus a
                // second time.
                m_hBus = IntPtr.Zero;
            }
            return r;
        }

        /// <summary>
        /// Closes the node before the bus and zeroes both handles whether or not they were set, so
        /// a second call does nothing. The result is from the last call made: with both handles
        /// set, a failing NodeClose followed by a successful BusRelease returns success.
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

        /// <summary>
        /// Starts the param info request and returns; the completion handler releases the bus and
        /// node, or this does when no request is pending.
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
            // read param info asynchronously from drive
            IntPtr hRequest, hResult;
            // The request completes later in OnDDCommRequestComplete, where the param info handle
            // is obtained through DDCommRequestGetArgs on hRequest.
            r = API.DDCommNodeReadParamInfoAsync2(m_hNode,
                                                m_priority,
                                                m_paramNumber,
                                                m_paramIndex,
                                                m_paramInfoAttributes,
                                                out hResult,
                                                out hRequest,
                                                System.IntPtr.Zero);

            NotifyFunctionResult("DDCommNodeReadParamInfoAsync", r);
            // Only a pending result leaves the release to the completion handler; any other code,
            // success included, releases the bus and node here.
            if (!Result.IsPending(r))
                ReleaseBusNode();       // release bus and node
            return;
        }

        // DDCommRequestComplete callback msg handler, optionally cast by the base class OnDDCommRequestComplete method
        // this method is called when the read param info async request completed
        protected override void OnDDCommRequestComplete(IntPtr hRequest, IntPtr param2)
        {
            NotifyMessage("Callback DDCommRequestComplete");
            // The handles are released first because everything after this works only on hRequest
            // and the param info handle, not on the bus or node.
            ReleaseBusNode();       // release bus and node

            uint completionCode;
            // read result code from the request
            uint r = API.DDCommRequestGetCompletionCode(hRequest, out completionCode);
            NotifyFunctionResult("DDCommRequestGetCompletionCode", r);
            if (r == Result.NOTIF_CALLER_OK)
                NotifyFunctionResult("DDCommNodeReadParamInfoAsync has completed with code:", completionCode);
            // Decoding runs only when both the completion code was read and the request itself
            // succeeded; otherwise control goes straight to the base handler.
            if (r == Result.NOTIF_CALLER_OK && completionCode == Result.NOTIF_CALLER_OK)
            {
                API.RequestArgs.ParamInfo paramInfo;
                r = API.DDCommRequestGetArgs(hRequest, out paramInfo);
                NotifyFunctionResult("DDCommRequestGetArgs", r);

                if (r == Result.NOTIF_CALLER_OK)
                {
                    // decode and display the param attributes is obtained, to see them
                    // log the message in the debug window
                    if (((int)paramInfo.paramAttributeMaskObtained & (int)ParamInfoAttributeMask.ParamType) == (int)ParamInfoAttributeMask.ParamType)
                    {
                        // decode param type and flags
                        Param.Type paramType;
                        UInt16 paramFlags;
                        
                        // A failing decode is reported and the next block still runs, since r is
                        // overwritten by each call.
                        r = API.DDCommParamInfoGetBasicInfo(paramInfo.hParamInfo, out paramType, out  paramFlags);
                        if (r == Result.NOTIF_CALLER_OK)
                            NotifyMessage( String.Format("Param type = {0}, param flags = {1:X04}", paramType, paramFlags));
                        else NotifyFunctionResult("DDCommParamInfoGetBasicInfo", r);
                    }

                    if (((int)paramInfo.paramAttributeMaskObtained & (int)ParamInfoAttributeMask.NoOfArrElems) == (int)ParamInfoAttributeMask.NoOfArrElems)
                    {
                        // decode number of array elements
                        UInt16 noOfElems;
                        r = API.DDCommParamInfoGetNoOfElements(paramInfo.hParamInfo, out noOfElems);
                        if (r == Result.NOTIF_CALLER_OK)
                            NotifyMessage(String.Format("No. of array elements = {0}", noOfElems));
						else NotifyFunctionResult("DDCommParamInfoGetNoOfElements", r);
                    }

                    if (((int)paramInfo.paramAttributeMaskObtained & (int)ParamInfoAttributeMask.Size) == (int)ParamInfoAttributeMask.Size)
                    {
                        // decode param size (bytes or bits) and units
                        sbyte size;
                        PhysicalSize units;
                        r = API.DDCommParamInfoGetSizeAndUnits(paramInfo.hParamInfo, out size, out units);
                        if (r == Result.NOTIF_CALLER_OK)
                            NotifyMessage(String.Format("Size = {0}; units = {1}", size, units.ToString()));
						else NotifyFunctionResult("DDCommParamInfoGetSizeAndUnits", r);
                        
                    }

                    if (((int)paramInfo.paramAttributeMaskObtained & (int)ParamInfoAttributeMask.Name) == (int)ParamInfoAttributeMask.Name)
                    {
                        // decode param name
                        StringBuilder name = new StringBuilder(256);
                        r = API.DDCommParamInfoGetName(paramInfo.hParamInfo, name);
                        if (r == Result.NOTIF_CALLER_OK)
                            NotifyMessage(String.Format("Name = {0}", name.ToString()));
						else NotifyFunctionResult("DDCommParamInfoGetName", r);
                    }

                     if (((int)paramInfo.paramAttributeMaskObtained & (int)ParamInfoAttributeMask.Description) == (int)ParamInfoAttributeMask.Description)
                    {
                        // decode param description
                        StringBuilder description = new StringBuilder(256);
                        // Like the name, the description is limited to what the 256-capacity
                        // builder can hold.
                        r = API.DDCommParamInfoGetDescription(paramInfo.hParamInfo, description);
                        if (r == Result.NOTIF_CALLER_OK)
                            NotifyMessage(String.Format("Description = {0}", description.ToString()));
						else NotifyFunctionResult("DDCommParamInfoGetDescription", r);
                    }

                    if (((int)paramInfo.paramAttributeMaskObtained & (int)ParamInfoAttributeMask.LowerLimit) == (int)ParamInfoAttributeMask.LowerLimit)
                    {
                        // decode param lower limit
                        UInt32 limit;
                        r = API.DDCommParamInfoGetLowerLimit(paramInfo.hParamInfo, out limit);
                        if (r == Result.NOTIF_CALLER_OK)
                            NotifyMessage(String.Format("Lower limit = {0}", limit));
						else NotifyFunctionResult("DDCommParamInfoGetLowerLimit", r);
                    }

                    if (((int)paramInfo.paramAttributeMaskObtained & (int)ParamInfoAttributeMask.UpperLimit) == (int)ParamInfoAttributeMask.UpperLimit)
                    {
                        // decode param upper limit
                        UInt32 limit;
                        r = API.DDCommParamInfoGetUpperLimit(paramInfo.hParamInfo, out limit);
                        if (r == Result.NOTIF_CALLER_OK)
                            NotifyMessage(String.Format("Upper limit = {0}", limit));
						else NotifyFunctionResult("DDCommParamInfoGetUpperLimit", r);
                    }

					if (((int)paramInfo.paramAttributeMaskObtained & (int)ParamInfoAttributeMask.ExtraInfo) == (int)ParamInfoAttributeMask.ExtraInfo)
					{
						// decode param extra info
						UInt32 extraInfo;
						r = API.DDCommParamInfoGetExtraInfo(paramInfo.hParamInfo, out extraInfo);
						if (r == Result.NOTIF_CALLER_OK)
							NotifyMessage( String.Format("Extra info = {0:X04}", extraInfo));
						else NotifyFunctionResult("DDCommParamInfoGetExtraInfo", r);
					}
					
                    if (((int)paramInfo.paramAttributeMaskObtained & (int)ParamInfoAttributeMask.DefaultValue) == (int)ParamInfoAttributeMask.DefaultValue)
                    {
                        // decode default value
                        byte[] buffer = new byte[256];
                        UInt32 asize;
                        // The buffer length goes in as the limit and asize comes back as the count
                        // of bytes used, which bounds the dump loop below.
                        r = API.DDCommParamInfoGetDefaultValue(paramInfo.hParamInfo, buffer, (uint)buffer.Length, out asize);
                        if (r == Result.NOTIF_CALLER_OK)
                        {
                            StringBuilder v = new StringBuilder(1024);
                            v.Append("Def value: ");
                            // Each byte prints as two hex digits with a trailing space, so asize 2
                            // with bytes 18 and 52 gives "Def value: 0x12 0x34 ".
                            for (int x = 0; x < asize; x++)
                                v.Append(String.Format("0x{0:X02} ", buffer[x]));

                            NotifyMessage(v.ToString());
                        }
                        else NotifyFunctionResult("DDCommParamInfoGetDefaultValue", r);

                    }
					// The param info handle is freed once every obtained attribute has been
					// decoded, and only on the path where the request args were read.
					r = API.DDCommParamInfoRelease(paramInfo.hParamInfo);
                }
            }
            // The base handler runs on every path, including failed completion codes, so listeners
            // always hear that the request finished.
            base.OnDDCommRequestComplete(hRequest, param2);     //notify listeners that request completed, and close the request
        }
    }
}
