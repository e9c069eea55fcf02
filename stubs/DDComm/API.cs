// Stand-in for the outside fieldbus library DD.Comm (see README.md): the API's types, its handles and requests,
// and its library-level calls. Buses and nodes are in API.Bus.cs and API.Node.cs; behind them is a simulated
// network (Simulation.cs).
namespace DD.Comm
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Threading;
	using System.Windows.Forms;

	public static partial class API
	{
		public struct VersionInfo
		{
			public ushort vMajor;
			public ushort vMinor;
			public ushort vRevision;
			public ushort vBuild;
		}

		public struct BusPluginDesc
		{
			public string busTypeName;
			public string busTypeDesc;
			public string copyright;
			public string protocol;
			public string bus;
			public string provider;
			public VersionInfo version;
			public uint capabilities;

			public override string ToString()
			{
				return busTypeName;
			}
		}

		public enum GlobalPolicy { None }
		public enum LogLevel { Fatal, Errors, Warnings, Information, Debug }
		public enum UIFlags { None }
		public enum UIResult { OK, Cancel }
		public enum RequestPriority { VeryHigh, UIMask, Normal }
		public enum NotificationFlags { Default }
		public enum NotificationCode { ProgressPercentage, RequestCompletion, StatusChanged }

		[Flags]
		public enum ParamInfoAttributeMask
		{
			ParamType = 0x1,
			NoOfArrElems = 0x2,
			Size = 0x4,
			Name = 0x8,
			Description = 0x10,
			LowerLimit = 0x20,
			UpperLimit = 0x40,
			ExtraInfo = 0x80,
			DefaultValue = 0x100,
			All = 0x1FF
		}

		public static class RequestArgs
		{
			/// <summary>
			/// What a parameter information request obtained.
			/// </summary>
			public struct ParamInfo
			{
				public ParamInfoAttributeMask paramAttributeMaskObtained;
				public IntPtr hParamInfo;
			}
		}

		/// <summary>
		/// param1 points at a 32-bit copy of the request handle; context is the subscriber's own.
		/// </summary>
		public delegate void DDCommNotificationFn(NotificationCode notificationCode, IntPtr param1, IntPtr param2, IntPtr context);

		static readonly object sync = new object();
		/// <summary>
		/// Null while the library is not initialized.
		/// </summary>
		static Simulation sim;
		static readonly Dictionary<long, object> handles = new Dictionary<long, object>();
		/// <summary>
		/// Every request since initialization, released or not, so that DDCommRequestWait still answers.
		/// </summary>
		static readonly Dictionary<long, Request> requests = new Dictionary<long, Request>();
		static long lastHandle;
		static LogLevel logLevel = LogLevel.Errors;

		internal static VersionInfo OwnVersion
		{
			get
			{
				// Written a.b.c.d in the order vMajor, vMinor, vRevision, vBuild, as the assembly version reads.
				Version v = typeof(API).Assembly.GetName().Version;
				return new VersionInfo { vMajor = (ushort)v.Major, vMinor = (ushort)v.Minor, vRevision = (ushort)v.Build, vBuild = (ushort)v.Revision };
			}
		}

		internal static string OwnCopyright
		{
			get { return typeof(API).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright; }
		}

		/// <summary>
		/// The handles given out and not yet released, closed or freed: what a caller's leak leaves behind.
		/// </summary>
		internal static int HandlesHeld
		{
			get { lock (sync) return handles.Count; }
		}

		class BusHandle
		{
			public readonly Bus Bus;
			public bool Open;
			public readonly List<Tuple<DDCommNotificationFn, IntPtr>> Subscribers = new List<Tuple<DDCommNotificationFn, IntPtr>>();
			/// <summary>
			/// The bytes that the simulated device echoes; null outside passthrough mode.
			/// </summary>
			public Queue<byte> Passthrough;

			public BusHandle(Bus bus)
			{
				Bus = bus;
			}
		}

		class Request
		{
			public readonly BusHandle Owner;
			public IntPtr Handle;
			public Status Status = Status.Queued;
			public uint Code = Result.Pending;
			public uint Progress;
			public RequestArgs.ParamInfo Args;
			public readonly ManualResetEvent Done = new ManualResetEvent(false);

			public Request(BusHandle owner)
			{
				Owner = owner;
			}
		}

		static IntPtr Add(object item)
		{
			handles[++lastHandle] = item;
			return (IntPtr)lastHandle;
		}

		static uint Drop(IntPtr handle)
		{
			handles.Remove((long)handle);
			return Result.Success;
		}

		static uint Ready()
		{
			return sim == null ? Result.NotInitialized : Result.Success;
		}

		/// <summary>
		/// Call under the lock.
		/// </summary>
		static uint Find<T>(IntPtr handle, out T item) where T : class
		{
			object found;
			item = null;
			if (sim == null)
				return Result.NotInitialized;
			if (handles.TryGetValue((long)handle, out found))
				item = found as T;
			return item == null ? Result.InvalidHandle : Result.Success;
		}

		/// <summary>
		/// For a call that must notify with no lock held.
		/// </summary>
		static uint FindUnlocked<T>(IntPtr handle, out T item) where T : class
		{
			lock (sync)
				return Find(handle, out item);
		}

		/// <summary>
		/// A call on the handle's object that needs no request: the step runs under the lock.
		/// </summary>
		static uint With<T>(IntPtr handle, Func<T, uint> step, [CallerMemberName] string call = null) where T : class
		{
			lock (sync)
			{
				T item;
				uint r = Find(handle, out item);
				return Answer(r == 0 ? step(item) : r, call);
			}
		}

		/// <summary>
		/// A call that reads one value of the handle's object; the value is the default when the call is refused.
		/// </summary>
		static uint Get<T, V>(IntPtr handle, Func<T, V> read, out V value, [CallerMemberName] string call = null) where T : class
		{
			V found = default(V);
			uint r = With<T>(handle, item => { found = read(item); return Result.Success; }, call);
			value = found;
			return r;
		}

		/// <summary>
		/// Every call answers through here, so that a refused call is traced.
		/// </summary>
		static uint Answer(uint result, [CallerMemberName] string call = null)
		{
			if (Result.Failed(result))
				Trace(LogLevel.Errors, String.Format("{0} refused: 0x{1:X}", call, result));
			return result;
		}

		static void Trace(LogLevel level, string text)
		{
			if (level <= logLevel)
				Console.Error.WriteLine("DD.Comm stand-in [{0}]: {1}", level, text);
		}

		static uint Write(StringBuilder buffer, string text)
		{
			return Write(buffer, text, (uint)buffer.Capacity);
		}

		static uint Write(StringBuilder buffer, string text, uint size)
		{
			if (text.Length >= size)
				return Result.BufferTooSmall;
			buffer.Clear().Append(text);
			return Result.Success;
		}

		static Request NewRequest(BusHandle owner)
		{
			lock (sync)
			{
				Request request = new Request(owner);
				request.Handle = Add(request);
				requests[(long)request.Handle] = request;
				return request;
			}
		}

		/// <summary>
		/// A ...Wait call on the handle's bus or node: the work runs under the lock, and it and every notification
		/// happen on the calling thread before the call returns.
		/// </summary>
		static uint Wait<T>(IntPtr handle, Func<T, uint> work, [CallerMemberName] string call = null) where T : class
		{
			T item;
			uint r = FindUnlocked(handle, out item);
			if (r == 0)
				r = Run(NewRequest(item as BusHandle ?? (item as NodeHandle).Bus), request =>
				{
					lock (sync)
						return work(item);
				});
			return Answer(r, call);
		}

		/// <summary>
		/// An ...Async call on a node: answers pending at once; a worker thread does the work, which takes the lock
		/// itself where it needs it.
		/// </summary>
		static uint Async(IntPtr hNode, Func<Node, Request, uint> work, out IntPtr hRequest, [CallerMemberName] string call = null)
		{
			NodeHandle n;
			hRequest = IntPtr.Zero;
			uint r = FindUnlocked(hNode, out n);
			if (r == 0)
			{
				Request request = NewRequest(n.Bus);
				hRequest = request.Handle;
				ThreadPool.QueueUserWorkItem(delegate { Run(request, q => work(n.Node, q)); });
				r = Result.Pending;
			}
			return Answer(r, call);
		}

		static uint Run(Request request, Func<Request, uint> work)
		{
			SetStatus(request, Status.Running);
			uint code = work(request);
			lock (sync)
				request.Code = code;
			SetStatus(request, Status.Completed);
			request.Done.Set();
			Trace(LogLevel.Information, String.Format("request 0x{0:X} completed with 0x{1:X}", request.Handle, code));
			Notify(request, NotificationCode.RequestCompletion);
			return code;
		}

		static void SetStatus(Request request, Status status)
		{
			lock (sync)
				request.Status = status;
			Notify(request, NotificationCode.StatusChanged);
		}

		/// <summary>
		/// Calls the subscribers of the request's bus handle with no lock held, over a copy of the list, so that a
		/// subscriber may unsubscribe and release its handles from within.
		/// </summary>
		static void Notify(Request request, NotificationCode code)
		{
			List<Tuple<DDCommNotificationFn, IntPtr>> subscribers;
			lock (sync)
				subscribers = request.Owner.Subscribers.ToList();
			IntPtr handleCopy = Marshal.AllocHGlobal(4);
			try
			{
				Marshal.WriteInt32(handleCopy, (int)request.Handle);
				foreach (var subscriber in subscribers)
					subscriber.Item1(code, handleCopy, IntPtr.Zero, subscriber.Item2);
			}
			finally
			{
				Marshal.FreeHGlobal(handleCopy);
			}
		}

		/// <summary>
		/// Reads the data file; an error leaves the network as it was.
		/// </summary>
		static uint Load()
		{
			string path = Simulation.FilePath;
			try
			{
				sim = Simulation.Load(path);
				Trace(LogLevel.Information, "read " + path);
				return Result.Success;
			}
			catch (Exception ex)
			{
				Trace(LogLevel.Errors, ex.Message);
				return ex is System.IO.IOException ? Result.NotFound : Result.InvalidArgument;
			}
		}

		public static uint DDCommInitializeEx(GlobalPolicy policy)
		{
			lock (sync)
				return Answer(sim == null ? Load() : Result.Success);
		}

		/// <summary>
		/// Drops every handle and request.
		/// </summary>
		public static uint DDCommTerminate()
		{
			lock (sync)
			{
				uint r = Ready();
				sim = null;
				handles.Clear();
				requests.Clear();
				return Answer(r);
			}
		}

		public static uint DDCommGetVersionInfo(out VersionInfo versionInfo)
		{
			versionInfo = OwnVersion;
			return Result.Success;
		}

		public static uint DDCommGetCopyrightInfo(StringBuilder buffer)
		{
			return Answer(Write(buffer, OwnCopyright));
		}

		public static LogLevel DDCommLogGetLevel()
		{
			return logLevel;
		}

		public static uint DDCommLogSetLevel(LogLevel level)
		{
			logLevel = level;
			return Result.Success;
		}

		/// <summary>
		/// A modal dialog over the given window that shows each bus with its configuration.
		/// </summary>
		public static uint DDCommShowConfigurationUI(IntPtr hwndParent, UIFlags flags, out UIResult result)
		{
			result = UIResult.Cancel;
			string text;
			lock (sync)
			{
				if (sim == null)
					return Answer(Result.NotInitialized);
				text = String.Join(Environment.NewLine, sim.Buses.Select(b => b.Id + ": " + Bus.FormatConfiguration(b.Configuration)));
			}
			using (Form dialog = new Form())
			{
				TextBox buses = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = text, Bounds = new Rectangle(12, 12, 360, 120) };
				Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(216, 144, 75, 23) };
				Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(297, 144, 75, 23) };
				dialog.Controls.AddRange(new Control[] { buses, ok, cancel });
				dialog.Text = "DD.Comm configuration";
				dialog.ClientSize = new Size(384, 179);
				dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
				dialog.StartPosition = FormStartPosition.CenterParent;
				dialog.AcceptButton = ok;
				dialog.CancelButton = cancel;
				if (dialog.ShowDialog(Control.FromHandle(hwndParent)) == DialogResult.OK)
					result = UIResult.OK;
			}
			return Result.Success;
		}

		public static uint DDCommGetPluginCount(out uint count)
		{
			lock (sync)
			{
				count = sim == null ? 0 : (uint)sim.Plugins.Count;
				return Answer(Ready());
			}
		}

		public static uint DDCommEnumeratePlugins(uint index, ref BusPluginDesc desc)
		{
			lock (sync)
			{
				uint r = Ready();
				if (r == 0 && index >= sim.Plugins.Count)
					r = Result.NotFound;
				if (r == 0)
					desc = sim.Plugins[(int)index];
				return Answer(r);
			}
		}

		/// <summary>
		/// Re-reads the data file: its plugins and the network behind them.
		/// </summary>
		public static uint DDCommRefreshPluginList()
		{
			lock (sync)
				return Answer(sim == null ? Result.NotInitialized : Load());
		}

		public static uint DDCommRequestGetStatus(IntPtr hRequest, out Status status)
		{
			return Get(hRequest, (Request q) => q.Status, out status);
		}

		public static uint DDCommRequestGetCompletionCode(IntPtr hRequest, out uint code)
		{
			return Get(hRequest, (Request q) => q.Code, out code);
		}

		/// <summary>
		/// 2,000,000 is 100%.
		/// </summary>
		public static uint DDCommRequestGetProgressStatus(IntPtr hRequest, out uint progress)
		{
			return Get(hRequest, (Request q) => q.Progress, out progress);
		}

		public static uint DDCommRequestGetArgs(IntPtr hRequest, out RequestArgs.ParamInfo args)
		{
			return Get(hRequest, (Request q) => q.Args, out args);
		}

		public static uint DDCommRequestRelease(IntPtr hRequest)
		{
			return With<Request>(hRequest, q => Drop(hRequest));
		}

		/// <summary>
		/// Answers the completion code, also for a request that completed and was released already.
		/// </summary>
		public static uint DDCommRequestWait(IntPtr hRequest, uint timeout)
		{
			Request request = null;
			lock (sync)
			{
				uint r = Ready();
				if (r == 0 && !requests.TryGetValue((long)hRequest, out request))
					r = Result.InvalidHandle;
				if (r != 0)
					return Answer(r);
			}
			return Answer(request.Done.WaitOne((int)timeout) ? request.Code : Result.Timeout);
		}
	}
}
