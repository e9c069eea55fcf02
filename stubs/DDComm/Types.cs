// Stand-in for the outside fieldbus library DD.Comm (see README.md): the plain types that the app uses.
namespace DD.Comm
{
	using System;

	/// <summary>
	/// Return codes: 0 is success, Pending answers an accepted asynchronous request, the rest are errors.
	/// </summary>
	public static class Result
	{
		public const uint NOTIF_CALLER_OK = 0;
		public const uint Success = 0;
		internal const uint Pending = 1;
		internal const uint NotInitialized = 0x80000001;
		internal const uint InvalidHandle = 0x80000002;
		internal const uint NotFound = 0x80000003;
		internal const uint InvalidArgument = 0x80000004;
		internal const uint BufferTooSmall = 0x80000005;
		internal const uint WrongState = 0x80000006;
		internal const uint TypeMismatch = 0x80000007;
		internal const uint OutOfRange = 0x80000008;
		internal const uint Timeout = 0x80000009;

		public static bool IsPending(uint result)
		{
			return result == Pending;
		}

		public static bool Failed(uint result)
		{
			return result != Success && result != Pending;
		}
	}

	/// <summary>
	/// Status of a request.
	/// </summary>
	public enum Status { Queued, Running, Completed }

	public static class Param
	{
		/// <summary>
		/// UnsignedInteger32 is another name of UInt32.
		/// </summary>
		public enum Type
		{
			String, Bool, Int8, Int16, Int32, UInt8, UInt16, UInt32, UnsignedInteger32 = UInt32, Float, Bytes,
			Time, DateTime, TimeOfDay, TimeDiff, TimeDiffWithDate, N2, N4, V2, Byte, Word, DWord
		}

		/// <summary>
		/// The physical quantity that a parameter's unit measures.
		/// </summary>
		public enum PhysicalSize { None, Time, Frequency, Speed, Current, Voltage, Percent }
	}

	public struct Time
	{
		public ushort hour;
		public ushort minute;
		public ushort second;
		public ushort millisecond;
	}

	public struct Date
	{
		public ushort day;
		public ushort dayOfWeek;
		public ushort month;
		public ushort year;
	}

	public struct DateTimeStruct
	{
		public Date date;
		public Time time;
	}

	/// <summary>
	/// Declared for the app's catch blocks; the stand-in answers every fault with a return code instead.
	/// </summary>
	public class DDCommException : Exception
	{
	}
}
