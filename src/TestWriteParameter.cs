/*
 * Writes one parameter value to a node on a bus as a test sequence. TestProcedure gets a bus and
 * node through InstantiateBusNode, opens the bus, and allocates a parameter handle of the
 * configured type. It then sets the parameter's number and index, has SetParamValue turn the text
 * value into that type, and issues a write that waits for completion. The three handle fields are
 * shared state that ReleaseBusNode frees in the order parameter, node, bus and then sets to zero.
 * Failure paths call it directly; after a write that goes through, it runs only from
 * OnDDCommRequestComplete.
 */
using System;
using System.Collections.Generic;
using DD;
using DD.Comm;

namespace DDCommTestApp
{
    /// <summary>
    /// Holds the target and value chosen at construction, plus the native handles that live between
    /// TestProcedure and the completion callback.
    /// </summary>
    class TestWriteParameter : TestSequence
    {
        /// <summary>
        /// Priority and timeout are fixed for every write made by this sequence.
        /// </summary>
        const API.RequestPriority m_priority = API.RequestPriority.Normal;
        const uint m_timeout = 10000; // ms - 10 seconds
        string m_busId;
        string m_nodeAddress;
        ushort m_paramNumber;
        ushort m_paramIndex;
        string m_paramValueString;
        /// <summary>
        /// Chooses both the kind of handle that is allocated and the parsing branch in
        /// SetParamValue, so the two always agree.
        /// </summary>
        Param.Type m_paramType;

        /// <summary>
        /// IntPtr.Zero means the handle is not held; ReleaseBusNode relies on this to skip handles
        /// that were never obtained.
        /// </summary>
        IntPtr m_hBus = IntPtr.Zero;
        IntPtr m_hNode = IntPtr.Zero;
        IntPtr m_hParam = IntPtr.Zero;

        /// <summary>
        /// With no type given the value is sent as text exactly as passed, without any parsing.
        /// </summary>
        public TestWriteParameter(string busId, string nodeAddress,
            ushort paramNumber, ushort paramIndex, string paramValue)
            : this(busId, nodeAddress, paramNumber, paramIndex, paramValue, Param.Type.String) { }

        public TestWriteParameter(string busId, string nodeAddress,
            ushort paramNumber, ushort paramIndex, string paramValue, Param.Type paramType)
        {
            m_busId = busId;
            m_nodeAddress = nodeAddress;
            m_paramNumber = paramNumber;
            m_paramIndex = paramIndex;
            m_paramType = paramType;
            m_paramValueString = paramValue;
        }

        protected override void TestProcedure(object state)
        {
            // On failure InstantiateBusNode has already released whatever it obtained, so a plain
            // return leaves nothing held.
            UInt32 result = InstantiateBusNode();
            if (result != Result.Success)
                return;
            // open the bus
            result = API.DDCommBusOpen(m_hBus);
            NotifyFunctionResult("DDCommBusOpen", result);
            if (result != Result.Success)
            {
                ReleaseBusNode();
                return;
            }

            // The handle is allocated with m_paramType, the same type that selects the setter
            // later on.
            result = API.DDCommParamAllocate(m_paramType, out m_hParam);
            NotifyFunctionResult("DDCommParamAllocate", result);
            if (result != Result.Success)
            {
                ReleaseBusNode();
                return;
            }
            result = API.DDCommParamSetId(m_hParam, m_paramNumber, m_paramIndex);
            NotifyFunctionResult("DDCommParamSetId", result);
            // Exceptions from value conversion (format, overflow, argument) and from the write are
            // caught here, reported, and the bus, node and parameter released.
            try
            {
                result = SetParamValue(m_hParam, m_paramValueString, m_paramType);
                if (Result.Failed(result))
                {
                    NotifyError("Error setting parameter value: ", result);
                    ReleaseBusNode();
                    return;
                }
                // Passes the single handle by reference with a count of 1 and waits up to
                // m_timeout, which is 10000 ms.
                result = API.DDCommNodeWriteParamWait(m_hNode, m_priority, ref m_hParam, 1, m_timeout);
                // Handles stay held on this path; they are released when OnDDCommRequestComplete
                // runs.
                NotifyFunctionResult("DDCommNodeWriteParamWait", result);
            }
            catch (Exception ex)
            {
                NotifyMessage(String.Format("Exception received: {0}", ex.Message));
                ReleaseBusNode();
                return;
            }
        }

        /// <summary>
        /// Parses the text with the Convert method that fits the type and calls the matching
        /// setter. Conversion exceptions are not caught here and reach the catch in TestProcedure.
        /// A type with no case throws ArgumentException.
        /// </summary>
        private uint SetParamValue(IntPtr hParam, string paramValueString, Param.Type paramType)
        {
            uint result;
            switch (paramType)
            {
                case Param.Type.String:
                    result = API.DDCommParamSetValueText(hParam, paramValueString);
                    break;
                case Param.Type.Bool:
                    // Convert.ToBoolean takes "true" or "False" in any case; "1" throws
                    // FormatException.
                    bool vBool = Convert.ToBoolean(paramValueString);
                    result = API.DDCommParamSetValueBool(hParam, vBool);
                    break;
                case Param.Type.Int8:
                    // An out-of-range value throws OverflowException, for example "200" for Int8
                    // or "-1" for any unsigned type.
                    sbyte vInt8 = Convert.ToSByte(paramValueString);
                    result = API.DDCommParamSetValueInt8(hParam, vInt8);
                    break;
                case Param.Type.Int16:
                    Int16 vInt16 = Convert.ToInt16(paramValueString);
                    result = API.DDCommParamSetValueInt16(hParam, vInt16);
                    break;
                case Param.Type.Int32:
                    Int32 vInt32 = Convert.ToInt32(paramValueString);
                    result = API.DDCommParamSetValueInt32(hParam, vInt32);
                    break;
                case Param.Type.UInt8:
                    byte vUInt8 = Convert.ToByte(paramValueString);
                    result = API.DDCommParamSetValueUInt8(hParam, vUInt8);
                    break;
                case Param.Type.UInt16:
                    UInt16 vUInt16 = Convert.ToUInt16(paramValueString);
                    result = API.DDCommParamSetValueUInt16(hParam, vUInt16);
                    break;
                case Param.Type.UInt32:
                    UInt32 vUInt32 = Convert.ToUInt32(paramValueString);
                    result = API.DDCommParamSetValueUInt32(hParam, vUInt32);
                    break;
                case Param.Type.Float:
                    // The text is parsed as a decimal and then narrowed, so "1.5" gives 1.5f.
                    // Exponent forms such as "1e3" throw FormatException, and the decimal
                    // separator follows the current culture.
                    float vFloat = (float)Convert.ToDecimal(paramValueString);
                    result = API.DDCommParamSetValueFloat(hParam, vFloat);
                    break;
                case Param.Type.Bytes:
                    // Each token is read as hex and must fit one byte, so "1A 2B" gives {0x1A,
                    // 0x2B}, while "1A2B" overflows a byte and throws.
                    char[] delimiters = { ' ', 'x' };
                    string[] tostrings = paramValueString.Split(delimiters,
                        StringSplitOptions.RemoveEmptyEntries);
                    List<byte> byteList = new List<byte>();
                    foreach (string tostring in tostrings)
                    {
                        byteList.Add(Convert.ToByte(tostring, 16));
                    }
                    result = API.DDCommParamSetValueBytes(hParam, byteList.ToArray());
                    break;
                case Param.Type.Time:
                case Param.Type.DateTime:
                    // DateTime.Parse reads the text using the current culture and throws
                    // FormatException on text it cannot read; its fields are then copied one by
                    // one into the native struct.
                    DateTimeStruct dts = new DateTimeStruct();
                    // We can use .NET for parsing here; the DD types handle
                    // dates slightly differently
                    DateTime dateval = DateTime.Parse(paramValueString);
                    // Extract the date from the DateTime.Date
                    dts.date.day = (ushort)dateval.Day;
                    // The DayOfWeek enum runs from Sunday = 0 to Saturday = 6, so a Wednesday is
                    // stored as 3.
                    dts.date.dayOfWeek = (ushort)dateval.DayOfWeek;
                    dts.date.month = (ushort)dateval.Month;
                    dts.date.year = (ushort)dateval.Year;

                    // Extract the time.
                    dts.time.hour = (ushort)dateval.Hour;
                    dts.time.minute = (ushort)dateval.Minute;
                    dts.time.second = (ushort)dateval.Second;
                    dts.time.millisecond = (ushort)dateval.Millisecond;

                    // For DateTime the whole struct is passed; Time passes its time and date parts
                    // as two separate references.
                    if (paramType == Param.Type.DateTime)
                    {
                        result = API.DDCommParamSetValueDateTime(hParam, ref dts);
                    }
                    else
                    {
                        result = API.DDCommParamSetValueTime(hParam, ref dts.time, ref dts.date);
                    }
                    break;
                case Param.Type.TimeOfDay:
                    char[] delimiters3 = { ' ', ':' };
                    // Splits into at most four parts, so "12:30:05:250" gives hour 12, minute 30,
                    // second 5 and millisecond 250. With "1:2:3:4:5" the last part is "4:5", which
                    // fails to parse.
                    string[] timeParts = paramValueString.Split(delimiters3, 4,
                        StringSplitOptions.RemoveEmptyEntries);
                    // Text with fewer than three parts, such as "12:30", throws ArgumentException,
                    // which is caught in TestProcedure.
                    if (timeParts.Length < 3)
                    {
                        throw new ArgumentException();
                    }
                    Time timeval = new Time();
                    timeval.hour = Convert.ToUInt16(timeParts[0]);
                    timeval.minute = Convert.ToUInt16(timeParts[1]);
                    timeval.second = Convert.ToUInt16(timeParts[2]);
                    // Milliseconds are optional and default to 0.
                    if (timeParts.Length > 3)
                    {
                        timeval.millisecond = Convert.ToUInt16(timeParts[3]);
                    }
                    else
                    {
                        timeval.millisecond = 0;
                    }
                    result = API.DDCommParamSetValueTime(hParam, ref timeval);
                    break;
                case Param.Type.TimeDiff:
                case Param.Type.TimeDiffWithDate:
                    char[] delimiters2 = { ' ', ':' };
                    // At most two parts: "5:250" gives 5 hours and 250 ms, and "5" gives 5 hours
                    // and 0 ms. The setter takes milliseconds before hours.
                    string[] diffs = paramValueString.Split(delimiters2, 2,
                        StringSplitOptions.RemoveEmptyEntries);
                    // The split is empty only when the text is empty or made up of spaces and
                    // colons.
                    if (diffs.Length < 1)
                    {
                        throw new ArgumentException();
                    }
                    string hours = diffs[0];
                    string msecs = diffs.Length > 1 ? diffs[1] : "0";
                    UInt16 hoursNative = Convert.ToUInt16(hours);
                    UInt32 msecsNative = Convert.ToUInt32(msecs);
                    result = API.DDCommParamSetValueTimeDiff(hParam, msecsNative, hoursNative);
                    break;
                case Param.Type.N2:
                    // Each of these types is read as a plain decimal unsigned integer, so "70000"
                    // for N2 overflows UInt16 and throws.
                    result = API.DDCommParamSetValueN2(hParam, Convert.ToUInt16(paramValueString));
                    break;
                case Param.Type.N4:
                    result = API.DDCommParamSetValueN4(hParam, Convert.ToUInt32(paramValueString));
                    break;
                case Param.Type.V2:
                    result = API.DDCommParamSetValueV2(hParam, Convert.ToUInt16(paramValueString));
                    break;
                case Param.Type.Byte:
                    result = API.DDCommParamSetValueByte(hParam, Convert.ToByte(paramValueString));
                    break;
                case Param.Type.Word:
                    result = API.DDCommParamSetValueWord(hParam, Convert.ToUInt16(paramValueString));
                    break;
                case Param.Type.DWord:
                    result = API.DDCommParamSetValueDWord(hParam, Convert.ToUInt32(paramValueString));
                    break;
                // Unlisted types end in TestProcedure's catch, which releases the bus, node and
                // parameter.
                default:
                    throw new ArgumentException();
            }
            // Reported under one generic name whichever setter ran, so the log does not show which
            // setter failed.
            NotifyFunctionResult("DDCommParamSetXxx", result);
            return result;
        }

        /// <summary>
        /// Closes the request and releases the parameter, bus and node once the request finishes.
        /// ReleaseBusNode checks its handles against zero and clears them, so it does no harm if
        /// cleanup has already run.
        /// </summary>
        protected override void OnDDCommRequestComplete(IntPtr hRequest, IntPtr param2)
        {
            NotifyMessage("Callback DDCommRequestComplete");
            base.OnDDCommRequestComplete(hRequest, param2);     //notify listeners, and close request
            ReleaseBusNode();
        }

        protected UInt32 InstantiateBusNode()
        {
            // Nothing is held yet if instantiation fails, so the result is returned at once.
            UInt32 result = BusInstantiate(m_busId, out m_hBus);
            if (result != Result.Success)
                return result;
            // open the node
            result = NodeOpen(m_hBus, m_nodeAddress, out m_hNode);
            // The bus is released and its field set to zero so that a failed node open leaves no
            // handle held.
            if (result != Result.Success)
            {
                BusRelease(m_hBus);
                m_hBus = IntPtr.Zero;
            }
            return result;
        }
        /// <summary>
        /// Frees the parameter, then closes the node before releasing the bus it belongs to. The
        /// handles are reset to zero even if closing fails. The returned result is that of the last
        /// close or release.
        /// </summary>
        protected UInt32 ReleaseBusNode()
        {
            UInt32 result = Result.Success;
            if (m_hParam != IntPtr.Zero)
                API.DDCommParamFree(m_hParam);
            m_hParam = IntPtr.Zero;
            if (m_hNode != IntPtr.Zero)
            {
                result = NodeClose(m_hNode);
            }
            m_hNode = IntPtr.Zero;
            if (m_hBus != IntPtr.Zero)
                result = BusRelease(m_hBus);
            m_hBus = IntPtr.Zero;
            return result;
        }
    }
}
