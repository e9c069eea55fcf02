// Stand-in for the outside fieldbus library DD.Comm (see README.md): the drives (nodes) of the simulated network,
// their parameters, parameter information, files and process data (PCD).
namespace DD.Comm
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text;

	public static partial class API
	{
		class NodeHandle
		{
			public readonly BusHandle Bus;
			public readonly Node Node;

			public NodeHandle(BusHandle bus, Node node)
			{
				Bus = bus;
				Node = node;
			}
		}

		/// <summary>
		/// A parameter's type, id and value; the value is text in the form that DDCommParamGetValue gives.
		/// </summary>
		class ParamObject
		{
			public Param.Type Type;
			public ushort Number, Index;
			public string Value = "";
		}

		class ParamInfoObject
		{
			/// <summary>
			/// Null until the request that reads it completes.
			/// </summary>
			public ParamRow Row;
			public ushort Elements;
		}

		/// <summary>
		/// Accepts an address present on the bus now.
		/// </summary>
		public static uint DDCommNodeOpen(IntPtr hBus, string nodeAddress, out IntPtr hNode)
		{
			lock (sync)
			{
				hNode = IntPtr.Zero;
				BusHandle b;
				uint r = Find(hBus, out b);
				Node node = r == 0 ? b.Bus.NodeAt(nodeAddress) : null;
				if (r == 0 && node == null)
					r = Result.NotFound;
				if (r == 0)
					hNode = Add(new NodeHandle(b, node));
				return Answer(r);
			}
		}

		public static uint DDCommNodeClose(IntPtr hNode)
		{
			lock (sync)
			{
				NodeHandle n;
				uint r = Find(hNode, out n);
				if (r == 0)
					handles.Remove((long)hNode);
				return Answer(r);
			}
		}

		public static uint DDCommParamAllocate(Param.Type type, out IntPtr hParam)
		{
			lock (sync)
			{
				uint r = Ready();
				hParam = r == 0 ? Add(new ParamObject { Type = type }) : IntPtr.Zero;
				return Answer(r);
			}
		}

		public static uint DDCommParamSetId(IntPtr hParam, ushort number, ushort index)
		{
			lock (sync)
			{
				ParamObject p;
				uint r = Find(hParam, out p);
				if (r == 0)
				{
					p.Number = number;
					p.Index = index;
				}
				return Answer(r);
			}
		}

		public static uint DDCommParamGetValue(IntPtr hParam, out string value)
		{
			lock (sync)
			{
				ParamObject p;
				uint r = Find(hParam, out p);
				value = r == 0 ? p.Value : "";
				return Answer(r);
			}
		}

		/// <summary>
		/// Null text (a date or time that does not exist) is out of range.
		/// </summary>
		static uint SetValue(IntPtr hParam, string text, [System.Runtime.CompilerServices.CallerMemberName] string call = null)
		{
			lock (sync)
			{
				ParamObject p;
				uint r = Find(hParam, out p);
				if (r == 0 && text == null)
					r = Result.OutOfRange;
				if (r == 0)
					p.Value = text;
				return Answer(r, call);
			}
		}

		public static uint DDCommParamSetValueText(IntPtr hParam, string value) { return SetValue(hParam, value); }
		public static uint DDCommParamSetValueBool(IntPtr hParam, bool value) { return SetValue(hParam, value.ToString()); }
		public static uint DDCommParamSetValueInt8(IntPtr hParam, sbyte value) { return SetValue(hParam, value.ToString()); }
		public static uint DDCommParamSetValueInt16(IntPtr hParam, short value) { return SetValue(hParam, value.ToString()); }
		public static uint DDCommParamSetValueInt32(IntPtr hParam, int value) { return SetValue(hParam, value.ToString()); }
		public static uint DDCommParamSetValueUInt8(IntPtr hParam, byte value) { return SetValue(hParam, value.ToString()); }
		public static uint DDCommParamSetValueUInt16(IntPtr hParam, ushort value) { return SetValue(hParam, value.ToString()); }
		public static uint DDCommParamSetValueUInt32(IntPtr hParam, uint value) { return SetValue(hParam, value.ToString()); }
		public static uint DDCommParamSetValueFloat(IntPtr hParam, float value) { return SetValue(hParam, value.ToString()); }
		public static uint DDCommParamSetValueN2(IntPtr hParam, ushort value) { return SetValue(hParam, value.ToString()); }
		public static uint DDCommParamSetValueN4(IntPtr hParam, uint value) { return SetValue(hParam, value.ToString()); }
		public static uint DDCommParamSetValueV2(IntPtr hParam, ushort value) { return SetValue(hParam, value.ToString()); }
		public static uint DDCommParamSetValueByte(IntPtr hParam, byte value) { return SetValue(hParam, value.ToString()); }
		public static uint DDCommParamSetValueWord(IntPtr hParam, ushort value) { return SetValue(hParam, value.ToString()); }
		public static uint DDCommParamSetValueDWord(IntPtr hParam, uint value) { return SetValue(hParam, value.ToString()); }

		/// <summary>
		/// Written as hex bytes with spaces between, e.g. "1F 2A".
		/// </summary>
		public static uint DDCommParamSetValueBytes(IntPtr hParam, byte[] value)
		{
			return SetValue(hParam, BitConverter.ToString(value).Replace('-', ' '));
		}

		public static uint DDCommParamSetValueDateTime(IntPtr hParam, ref DateTimeStruct value)
		{
			return SetValue(hParam, DateText(value.date, value.time));
		}

		public static uint DDCommParamSetValueTime(IntPtr hParam, ref Time time, ref Date date)
		{
			return SetValue(hParam, DateText(date, time));
		}

		/// <summary>
		/// A time of day, written hours:minutes:seconds:milliseconds.
		/// </summary>
		public static uint DDCommParamSetValueTime(IntPtr hParam, ref Time time)
		{
			return SetValue(hParam, String.Format("{0:00}:{1:00}:{2:00}:{3:000}", time.hour, time.minute, time.second, time.millisecond));
		}

		/// <summary>
		/// Written hours, a space, milliseconds.
		/// </summary>
		public static uint DDCommParamSetValueTimeDiff(IntPtr hParam, uint msecs, ushort hours)
		{
			return SetValue(hParam, hours + " " + msecs);
		}

		/// <summary>
		/// Text that DateTime.Parse reads back; null for a date or time that does not exist.
		/// </summary>
		static string DateText(Date date, Time time)
		{
			try
			{
				return new DateTime(date.year, date.month, date.day, time.hour, time.minute, time.second, time.millisecond)
					.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
			}
			catch (ArgumentOutOfRangeException)
			{
				return null;
			}
		}

		/// <summary>
		/// The row of the param's id, if its type is the param's.
		/// </summary>
		static uint FindRow(Node node, ParamObject p, out ParamRow row)
		{
			row = node.Sim.Params.Find(x => x.Number == p.Number && x.Index == p.Index);
			if (row == null)
				return Result.NotFound;
			return row.Type == p.Type ? Result.Success : Result.TypeMismatch;
		}

		/// <summary>
		/// Copies the node's value into the param object.
		/// </summary>
		public static uint DDCommNodeReadParamWait(IntPtr hNode, RequestPriority priority, ref IntPtr hParam, uint count, uint timeout)
		{
			return ParamWait(hNode, hParam, (node, p) =>
			{
				ParamRow row;
				uint r = FindRow(node, p, out row);
				if (r == 0)
					p.Value = node.Values[row];
				return r;
			});
		}

		/// <summary>
		/// Stores the param object's value in the node, if it lies within the row's limits.
		/// </summary>
		public static uint DDCommNodeWriteParamWait(IntPtr hNode, RequestPriority priority, ref IntPtr hParam, uint count, uint timeout)
		{
			return ParamWait(hNode, hParam, (node, p) =>
			{
				ParamRow row;
				uint r = FindRow(node, p, out row);
				if (r == 0 && !row.InLimits(p.Value))
					r = Result.OutOfRange;
				if (r == 0)
					node.Values[row] = p.Value;
				return r;
			});
		}

		static uint ParamWait(IntPtr hNode, IntPtr hParam, Func<Node, ParamObject, uint> work, [System.Runtime.CompilerServices.CallerMemberName] string call = null)
		{
			NodeHandle n;
			ParamObject p;
			uint r = FindUnlocked(hNode, out n);
			uint rParam = FindUnlocked(hParam, out p);
			if (r == 0)
				r = rParam;
			if (r == 0)
				r = RunWait(n.Bus, request =>
				{
					lock (sync)
						return work(n.Node, p);
				});
			return Answer(r, call);
		}

		/// <summary>
		/// Gives the param info handle at once, as hResult; the request fills it in and reports in its arguments
		/// which of the asked attributes the row has.
		/// </summary>
		public static uint DDCommNodeReadParamInfoAsync2(IntPtr hNode, RequestPriority priority, ushort number, ushort index,
			ParamInfoAttributeMask attributes, out IntPtr hResult, out IntPtr hRequest, IntPtr context)
		{
			NodeHandle n;
			ParamInfoObject info = new ParamInfoObject();
			hResult = hRequest = IntPtr.Zero;
			lock (sync)
			{
				uint r = Find(hNode, out n);
				if (r != 0)
					return Answer(r);
				hResult = Add(info);
			}
			IntPtr hInfo = hResult;
			return Answer(RunAsync(n.Bus, request =>
			{
				lock (sync)
				{
					info.Row = n.Node.Sim.Params.Find(x => x.Number == number && x.Index == index);
					if (info.Row == null)
						return Result.NotFound;
					info.Elements = (ushort)n.Node.Sim.Params.Count(x => x.Number == number);
					request.Args.paramAttributeMaskObtained = attributes & info.Row.Attributes;
					request.Args.hParamInfo = hInfo;
					return Result.Success;
				}
			}, out hRequest));
		}

		static uint FindInfo(IntPtr hParamInfo, out ParamInfoObject info)
		{
			lock (sync)
			{
				uint r = Find(hParamInfo, out info);
				return r == 0 && info.Row == null ? Result.WrongState : r;
			}
		}

		public static uint DDCommParamInfoGetBasicInfo(IntPtr hParamInfo, out Param.Type type, out ushort flags)
		{
			ParamInfoObject info;
			uint r = FindInfo(hParamInfo, out info);
			type = r == 0 ? info.Row.Type : Param.Type.String;
			flags = r == 0 ? info.Row.Flags : (ushort)0;
			return Answer(r);
		}

		public static uint DDCommParamInfoGetNoOfElements(IntPtr hParamInfo, out ushort elements)
		{
			ParamInfoObject info;
			uint r = FindInfo(hParamInfo, out info);
			elements = r == 0 ? info.Elements : (ushort)0;
			return Answer(r);
		}

		/// <summary>
		/// The size in bytes of the row's default value.
		/// </summary>
		public static uint DDCommParamInfoGetSizeAndUnits(IntPtr hParamInfo, out sbyte size, out Param.PhysicalSize units)
		{
			ParamInfoObject info;
			uint r = FindInfo(hParamInfo, out info);
			size = r == 0 ? (sbyte)Simulation.ValueBytes(info.Row.Type, info.Row.Default).Length : (sbyte)0;
			units = r == 0 ? info.Row.Units : Param.PhysicalSize.None;
			return Answer(r);
		}

		public static uint DDCommParamInfoGetName(IntPtr hParamInfo, StringBuilder name)
		{
			ParamInfoObject info;
			uint r = FindInfo(hParamInfo, out info);
			return Answer(r == 0 ? Write(name, info.Row.Name ?? "") : r);
		}

		public static uint DDCommParamInfoGetDescription(IntPtr hParamInfo, StringBuilder description)
		{
			ParamInfoObject info;
			uint r = FindInfo(hParamInfo, out info);
			return Answer(r == 0 ? Write(description, info.Row.Description ?? "") : r);
		}

		public static uint DDCommParamInfoGetLowerLimit(IntPtr hParamInfo, out uint limit)
		{
			ParamInfoObject info;
			uint r = FindInfo(hParamInfo, out info);
			limit = r == 0 ? (uint)(info.Row.Lower ?? 0) : 0;
			return Answer(r);
		}

		public static uint DDCommParamInfoGetUpperLimit(IntPtr hParamInfo, out uint limit)
		{
			ParamInfoObject info;
			uint r = FindInfo(hParamInfo, out info);
			limit = r == 0 ? (uint)(info.Row.Upper ?? 0) : 0;
			return Answer(r);
		}

		public static uint DDCommParamInfoGetExtraInfo(IntPtr hParamInfo, out uint extraInfo)
		{
			ParamInfoObject info;
			uint r = FindInfo(hParamInfo, out info);
			extraInfo = r == 0 ? info.Row.ExtraInfo ?? 0 : 0;
			return Answer(r);
		}

		public static uint DDCommParamInfoGetDefaultValue(IntPtr hParamInfo, byte[] buffer, uint size, out uint actualSize)
		{
			ParamInfoObject info;
			uint r = FindInfo(hParamInfo, out info);
			byte[] value = r == 0 ? Simulation.ValueBytes(info.Row.Type, info.Row.Default) : new byte[0];
			actualSize = (uint)value.Length;
			if (r == 0 && value.Length > size)
				r = Result.BufferTooSmall;
			if (r == 0)
				value.CopyTo(buffer, 0);
			return Answer(r);
		}

		public static uint DDCommParamInfoRelease(IntPtr hParamInfo)
		{
			lock (sync)
			{
				ParamInfoObject info;
				uint r = Find(hParamInfo, out info);
				if (r == 0)
					handles.Remove((long)hParamInfo);
				return Answer(r);
			}
		}

		/// <summary>
		/// Copies the node's file to the local path given, in chunks with progress. File "0" is the directory.
		/// </summary>
		public static uint DDCommNodeReadFileAsyncW(IntPtr hNode, RequestPriority priority, string fileName, string localPath,
			uint flags, out IntPtr hRequest, IntPtr context, NotificationFlags notificationFlags)
		{
			const int chunk = 256;
			NodeHandle n;
			hRequest = IntPtr.Zero;
			uint r = FindUnlocked(hNode, out n);
			if (r != 0)
				return Answer(r);
			return Answer(RunAsync(n.Bus, request =>
			{
				byte[] data;
				lock (sync)
					data = n.Node.Sim.FileData(fileName);
				if (data == null)
					return Result.NotFound;
				try
				{
					using (FileStream file = File.Create(localPath))
					{
						for (int done = 0; done < data.Length; )
						{
							int length = Math.Min(chunk, data.Length - done);
							file.Write(data, done, length);
							done += length;
							lock (sync)
								request.Progress = (uint)(2000000L * done / data.Length);
							Notify(request, NotificationCode.ProgressPercentage);
						}
					}
				}
				catch (Exception ex)
				{
					Trace(LogLevel.Errors, ex.Message);
					return Result.InvalidArgument;
				}
				return Result.Success;
			}, out hRequest));
		}

		/// <summary>
		/// Copies the current values of the PCD parameters into the node's PCD buffer as 32-bit words.
		/// </summary>
		public static uint DDCommNodeRefreshPCDAsync(IntPtr hNode, RequestPriority priority, out IntPtr hRequest, IntPtr context)
		{
			NodeHandle n;
			hRequest = IntPtr.Zero;
			uint r = FindUnlocked(hNode, out n);
			if (r != 0)
				return Answer(r);
			return Answer(RunAsync(n.Bus, request =>
			{
				lock (sync)
				{
					Node node = n.Node;
					node.Pcd = node.Sim.Pcd.Select(row => Simulation.ValueBytes(row.Type, node.Values[row])
						.Take(4).Aggregate(0u, (word, b) => word << 8 | b)).ToArray();
					node.PcdTime = DateTime.UtcNow;
				}
				return Result.Success;
			}, out hRequest));
		}

		/// <summary>
		/// Word i of the last refresh and its age; wrong state before a refresh, out of range past the last word.
		/// </summary>
		public static uint DDCommNodeGetPCDWord(IntPtr hNode, uint index, out uint word, out uint ageInMsecs)
		{
			lock (sync)
			{
				word = ageInMsecs = 0;
				NodeHandle n;
				uint r = Find(hNode, out n);
				if (r == 0 && n.Node.Pcd == null)
					r = Result.WrongState;
				else if (r == 0 && index >= n.Node.Pcd.Length)
					r = Result.OutOfRange;
				if (r == 0)
				{
					word = n.Node.Pcd[index];
					ageInMsecs = (uint)(DateTime.UtcNow - n.Node.PcdTime).TotalMilliseconds;
				}
				return Answer(r);
			}
		}
	}
}
