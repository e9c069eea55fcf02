// Stand-in for the outside fieldbus library DD.Comm (see README.md): buses, their configuration, the node scan
// and passthrough, over the simulated network.
namespace DD.Comm
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Text;

	public static partial class API
	{
		public static uint DDCommGetBusCount(ref uint count)
		{
			lock (sync)
			{
				uint r = Ready();
				if (r == 0)
					count = (uint)sim.Buses.Count;
				return Answer(r);
			}
		}

		public static uint DDCommEnumerateBuses(uint index, StringBuilder busId)
		{
			lock (sync)
			{
				uint r = Ready();
				if (r == 0)
					r = index < sim.Buses.Count ? Write(busId, sim.Buses[(int)index].Id) : Result.NotFound;
				return Answer(r);
			}
		}

		/// <summary>
		/// Each call gives a new handle, with its own subscriptions and passthrough mode.
		/// </summary>
		public static uint DDCommBusGetHandle(string busId, out IntPtr hBus)
		{
			lock (sync)
			{
				hBus = IntPtr.Zero;
				uint r = Ready();
				Bus bus = r == 0 ? sim.Buses.Find(b => b.Id == busId) : null;
				if (r == 0 && bus == null)
					r = Result.NotFound;
				if (r == 0)
					hBus = Add(new BusHandle(bus));
				return Answer(r);
			}
		}

		public static uint DDCommBusReleaseHandle(IntPtr hBus)
		{
			return With<BusHandle>(hBus, b => Drop(hBus));
		}

		public static uint DDCommBusOpen(IntPtr hBus)
		{
			return With<BusHandle>(hBus, b => SetOpen(b, true));
		}

		public static uint DDCommBusClose(IntPtr hBus)
		{
			return With<BusHandle>(hBus, b => SetOpen(b, false));
		}

		/// <summary>
		/// Tracks the state but refuses nothing for it: the app opens nodes before the bus, and some jobs never
		/// open the bus at all.
		/// </summary>
		static uint SetOpen(BusHandle b, bool open)
		{
			Trace(LogLevel.Debug, String.Format("bus {0} {1} (was {2})", b.Bus.Id, open ? "opened" : "closed", b.Open ? "open" : "closed"));
			b.Open = open;
			return Result.Success;
		}

		public static uint DDCommBusSubscribeNotification(IntPtr hBus, DDCommNotificationFn fn, IntPtr context)
		{
			return With<BusHandle>(hBus, b =>
			{
				b.Subscribers.Add(Tuple.Create(fn, context));
				return Result.Success;
			});
		}

		public static uint DDCommBusUnsubscribeNotification(IntPtr hBus, DDCommNotificationFn fn, IntPtr context)
		{
			return With<BusHandle>(hBus, b =>
			{
				b.Subscribers.Remove(Tuple.Create(fn, context));
				return Result.Success;
			});
		}

		/// <summary>
		/// The scan: the drives present now, as the bus's Nodes attribute lists them, become the node list.
		/// </summary>
		public static uint DDCommBusRefreshNodeListWait(IntPtr hBus, RequestPriority priority, uint timeout)
		{
			return Wait<BusHandle>(hBus, b =>
			{
				b.Bus.Scanned = b.Bus.Present.ToList();
				return Result.Success;
			});
		}

		/// <summary>
		/// The nodes that the last scan found; none before one.
		/// </summary>
		public static uint DDCommBusGetNodeCount(IntPtr hBus, out uint count)
		{
			return Get(hBus, (BusHandle b) => (uint)b.Bus.Scanned.Count, out count);
		}

		public static uint DDCommBusEnumerateNodes(IntPtr hBus, uint index, StringBuilder nodeAddress)
		{
			return With<BusHandle>(hBus, b => index < b.Bus.Scanned.Count ? Write(nodeAddress, b.Bus.Scanned[(int)index]) : Result.NotFound);
		}

		/// <summary>
		/// The owning plugin's description, and the bus id in a buffer of the given size.
		/// </summary>
		public static uint DDCommBusGetDescription(IntPtr hBus, out BusPluginDesc desc, StringBuilder busId, uint size)
		{
			BusPluginDesc plugin = new BusPluginDesc();
			uint r = With<BusHandle>(hBus, b =>
			{
				plugin = b.Bus.Plugin;
				return Write(busId, b.Bus.Id, size);
			});
			desc = plugin;
			return r;
		}

		/// <summary>
		/// Sets one attribute; an attribute or value that would not read back as one pair is an invalid argument.
		/// </summary>
		public static uint DDCommBusSetConfigurationAttribute(IntPtr hBus, string attribute, string value)
		{
			return With<BusHandle>(hBus, b =>
			{
				var pair = Bus.ParseConfiguration(attribute + "=" + value);
				if (pair == null || pair.Count != 1)
					return Result.InvalidArgument;
				b.Bus.Configuration[pair.Keys.First()] = pair.Values.First();
				return Result.Success;
			});
		}

		/// <summary>
		/// Replaces the whole configuration; a malformed string is an invalid argument and changes nothing.
		/// </summary>
		public static uint DDCommBusSetConfiguration(IntPtr hBus, string configuration)
		{
			return With<BusHandle>(hBus, b =>
			{
				var parsed = Bus.ParseConfiguration(configuration);
				if (parsed == null)
					return Result.InvalidArgument;
				b.Bus.Configuration = parsed;
				return Result.Success;
			});
		}

		public static uint DDCommBusGetConfiguration(IntPtr hBus, StringBuilder configuration)
		{
			return With<BusHandle>(hBus, b => Write(configuration, Bus.FormatConfiguration(b.Bus.Configuration)));
		}

		/// <summary>
		/// Back to the default that the data file gives.
		/// </summary>
		public static uint DDCommBusResetConfiguration(IntPtr hBus)
		{
			return With<BusHandle>(hBus, b =>
			{
				b.Bus.Configuration = Bus.ParseConfiguration(b.Bus.DefaultConfiguration);
				return Result.Success;
			});
		}

		/// <summary>
		/// The configuration to carry to another bus: every attribute but Nodes, which says what is present here.
		/// </summary>
		public static uint DDCommBusGetTransferableConfiguration(IntPtr hBus, StringBuilder configuration)
		{
			return With<BusHandle>(hBus, b => Write(configuration, Bus.FormatConfiguration(b.Bus.Configuration.Where(a => a.Key != "Nodes"))));
		}

		/// <summary>
		/// In passthrough mode the simulated device on the bus echoes what is written to it.
		/// </summary>
		public static uint DDCommBusPassthroughEnter(IntPtr hBus)
		{
			return With<BusHandle>(hBus, b =>
			{
				b.Passthrough = b.Passthrough ?? new Queue<byte>();
				return Result.Success;
			});
		}

		public static uint DDCommBusPassthroughLeave(IntPtr hBus)
		{
			return With<BusHandle>(hBus, b =>
			{
				uint r = b.Passthrough == null ? Result.WrongState : Result.Success;
				b.Passthrough = null;
				return r;
			});
		}

		/// <summary>
		/// A ...Wait call on the echo queue of a bus handle in passthrough mode; outside the mode, wrong state.
		/// </summary>
		static uint PassthroughWait(IntPtr hBus, Func<Queue<byte>, uint> step, [CallerMemberName] string call = null)
		{
			return Wait<BusHandle>(hBus, b => b.Passthrough == null ? Result.WrongState : step(b.Passthrough), call);
		}

		public static uint DDCommBusPassthroughWriteWait(IntPtr hBus, RequestPriority priority, byte[] buffer, uint count, out uint written, uint timeout)
		{
			uint n = 0;
			uint r = PassthroughWait(hBus, queue =>
			{
				foreach (byte data in buffer.Take((int)count))
					queue.Enqueue(data);
				n = count;
				return Result.Success;
			});
			written = n;
			return r;
		}

		/// <summary>
		/// Answers at once with up to count of the bytes queued.
		/// </summary>
		public static uint DDCommBusPassthroughReadWait(IntPtr hBus, RequestPriority priority, byte[] buffer, uint count, out uint read, uint timeout)
		{
			uint n = 0;
			uint r = PassthroughWait(hBus, queue =>
			{
				for (; n < count && queue.Count > 0; ++n)
					buffer[n] = queue.Dequeue();
				return Result.Success;
			});
			read = n;
			return r;
		}
	}
}
