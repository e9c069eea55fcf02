// Stand-in for the outside fieldbus library DD.Comm (see README.md): the drives (nodes) of the simulated network,
// their parameters, parameter information, files and process data (PCD).
namespace DD.Comm
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Runtime.CompilerServices;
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

		/// <summary>
		/// What a parameter information request read: the row, and how many rows have its number.
		/// </summary>
		class ParamInfoObject
		{
			public readonly ParamRow Row;
			public readonly ushort Elements;

			public ParamInfoObject(ParamRow row, ushort elements)
			{
				Row = row;
				Elements = elements;
			}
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
			return With<NodeHandle>(hNode, n => Drop(hNode));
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

		public static uint DDCommParamFree(IntPtr hParam)
		{
			return With<ParamObject>(hParam, p => Drop(hParam));
		}

		public static uint DDCommParamSetId(IntPtr hParam, ushort number, ushort index)
		{
			return With<ParamObject>(hParam, p =>
			{
				p.Number = number;
				p.Index = index;
				return Result.Success;
			});
		}

		public static uint DDCommParamGetValue(IntPtr hParam, out string value)
		{
			return Get(hParam, (ParamObject p) => p.Value, out value);
		}

		/// <summary>
		/// Null text (a date or time that does not exist) is out of range.
		/// </summary>
		static uint SetValue(IntPtr hParam, string text, [CallerMemberName] string call = null)
		{
			return With<ParamObject>(hParam, p =>
			{
				if (text == null)
					return Result.OutOfRange;
				p.Value = text;
				return Result.Success;
			}, call);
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
		/// A ...Wait call on a param object: the step runs once the node has a row of the param's id and the row's
		/// type is the param's.
		/// </summary>
		static uint ParamWait(IntPtr hNode, IntPtr hParam, Func<Node, ParamObject, ParamRow, uint> step, [CallerMemberName] string call = null)
		{
			return Wait<NodeHandle>(hNode, n =>
			{
				ParamObject p;
				uint r = Find(hParam, out p);
				if (r != 0)
					return r;
				ParamRow row = n.Node.Sim.Params.Find(x => x.Number == p.Number && x.Index == p.Index);
				if (row == null)
					return Result.NotFound;
				return row.Type == p.Type ? step(n.Node, p, row) : Result.TypeMismatch;
			}, call);
		}

		/// <summary>
		/// Copies the node's value into the param object.
		/// </summary>
		public static uint DDCommNodeReadParamWait(IntPtr hNode, RequestPriority priority, ref IntPtr hParam, uint count, uint timeout)
		{
			return ParamWait(hNode, hParam, (node, p, row) =>
			{
				p.Value = node.Values[row];
				return Result.Success;
			});
		}

		/// <summary>
		/// Stores the param object's value in the node, if it lies within the row's limits.
		/// </summary>
		public static uint DDCommNodeWriteParamWait(IntPtr hNode, RequestPriority priority, ref IntPtr hParam, uint count, uint timeout)
		{
			return ParamWait(hNode, hParam, (node, p, row) =>
			{
				if (!row.InLimits(p.Value))
					return Result.OutOfRange;
				node.Values[row] = p.Value;
				return Result.Success;
			});
		}

		/// <summary>
		/// The request reports in its arguments which of the asked attributes the row has, and the param info handle
		/// that holds them; hResult is not used.
		/// </summary>
		public static uint DDCommNodeReadParamInfoAsync2(IntPtr hNode, RequestPriority priority, ushort number, ushort index,
			ParamInfoAttributeMask attributes, out IntPtr hResult, out IntPtr hRequest, IntPtr context)
		{
			hResult = IntPtr.Zero;
			return Async(hNode, (node, request) =>
			{
				lock (sync)
				{
					ParamRow row = node.Sim.Params.Find(x => x.Number == number && x.Index == index);
					if (row == null)
						return Result.NotFound;
					request.Args.paramAttributeMaskObtained = attributes & row.Attributes;
					request.Args.hParamInfo = Add(new ParamInfoObject(row, (ushort)node.Sim.Params.Count(x => x.Number == number)));
					return Result.Success;
				}
			}, out hRequest);
		}

		public static uint DDCommParamInfoGetBasicInfo(IntPtr hParamInfo, out Param.Type type, out ushort flags)
		{
			ParamRow row;
			uint r = Get(hParamInfo, (ParamInfoObject i) => i.Row, out row);
			type = r == 0 ? row.Type : Param.Type.String;
			flags = r == 0 ? row.Flags : (ushort)0;
			return r;
		}

		public static uint DDCommParamInfoGetNoOfElements(IntPtr hParamInfo, out ushort elements)
		{
			return Get(hParamInfo, (ParamInfoObject i) => i.Elements, out elements);
		}

		/// <summary>
		/// The size in bytes of the row's default value.
		/// </summary>
		public static uint DDCommParamInfoGetSizeAndUnits(IntPtr hParamInfo, out sbyte size, out Param.PhysicalSize units)
		{
			ParamRow row;
			uint r = Get(hParamInfo, (ParamInfoObject i) => i.Row, out row);
			size = r == 0 ? (sbyte)Simulation.ValueBytes(row.Type, row.Default).Length : (sbyte)0;
			units = r == 0 ? row.Units : Param.PhysicalSize.None;
			return r;
		}

		public static uint DDCommParamInfoGetName(IntPtr hParamInfo, StringBuilder name)
		{
			return With<ParamInfoObject>(hParamInfo, i => Write(name, i.Row.Name ?? ""));
		}

		public static uint DDCommParamInfoGetDescription(IntPtr hParamInfo, StringBuilder description)
		{
			return With<ParamInfoObject>(hParamInfo, i => Write(description, i.Row.Description ?? ""));
		}

		public static uint DDCommParamInfoGetLowerLimit(IntPtr hParamInfo, out uint limit)
		{
			return Get(hParamInfo, (ParamInfoObject i) => (uint)(i.Row.Lower ?? 0), out limit);
		}

		public static uint DDCommParamInfoGetUpperLimit(IntPtr hParamInfo, out uint limit)
		{
			return Get(hParamInfo, (ParamInfoObject i) => (uint)(i.Row.Upper ?? 0), out limit);
		}

		public static uint DDCommParamInfoGetExtraInfo(IntPtr hParamInfo, out uint extraInfo)
		{
			return Get(hParamInfo, (ParamInfoObject i) => i.Row.ExtraInfo ?? 0, out extraInfo);
		}

		public static uint DDCommParamInfoGetDefaultValue(IntPtr hParamInfo, byte[] buffer, uint size, out uint actualSize)
		{
			uint n = 0;
			uint r = With<ParamInfoObject>(hParamInfo, i =>
			{
				byte[] value = Simulation.ValueBytes(i.Row.Type, i.Row.Default);
				n = (uint)value.Length;
				if (value.Length > size)
					return Result.BufferTooSmall;
				value.CopyTo(buffer, 0);
				return Result.Success;
			});
			actualSize = n;
			return r;
		}

		public static uint DDCommParamInfoRelease(IntPtr hParamInfo)
		{
			return With<ParamInfoObject>(hParamInfo, i => Drop(hParamInfo));
		}

		/// <summary>
		/// Copies the node's file to the local path given, in chunks with progress. File "0" is the directory.
		/// </summary>
		public static uint DDCommNodeReadFileAsyncW(IntPtr hNode, RequestPriority priority, string fileName, string localPath,
			uint flags, out IntPtr hRequest, IntPtr context, NotificationFlags notificationFlags)
		{
			const int chunk = 256;
			return Async(hNode, (node, request) =>
			{
				byte[] data;
				lock (sync)
					data = node.Sim.FileData(fileName);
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
			}, out hRequest);
		}

		/// <summary>
		/// Copies the current values of the PCD parameters into the node's PCD buffer as 32-bit words.
		/// </summary>
		public static uint DDCommNodeRefreshPCDAsync(IntPtr hNode, RequestPriority priority, out IntPtr hRequest, IntPtr context)
		{
			return Async(hNode, (node, request) =>
			{
				lock (sync)
				{
					node.Pcd = node.Sim.Pcd.Select(row => Simulation.ValueBytes(row.Type, node.Values[row])
						.Take(4).Aggregate(0u, (word, b) => word << 8 | b)).ToArray();
					node.PcdTime = DateTime.UtcNow;
				}
				return Result.Success;
			}, out hRequest);
		}

		/// <summary>
		/// Word i of the last refresh and its age; wrong state before a refresh, out of range past the last word.
		/// </summary>
		public static uint DDCommNodeGetPCDWord(IntPtr hNode, uint index, out uint word, out uint ageInMsecs)
		{
			uint value = 0, age = 0;
			uint r = With<NodeHandle>(hNode, n =>
			{
				if (n.Node.Pcd == null)
					return Result.WrongState;
				if (index >= n.Node.Pcd.Length)
					return Result.OutOfRange;
				value = n.Node.Pcd[index];
				age = (uint)(DateTime.UtcNow - n.Node.PcdTime).TotalMilliseconds;
				return Result.Success;
			});
			word = value;
			ageInMsecs = age;
			return r;
		}
	}
}
