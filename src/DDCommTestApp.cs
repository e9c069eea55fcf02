/*
 * Provides a Windows Forms test harness for the DD.Comm native API. Dialogs gather parameter
 * number, index, type and value. A list box shows bus plugin descriptors. TestSequence subclasses
 * call the API and report each step through a TestNotification event. TestManager runs those
 * sequences, blocking or on the thread pool, and forwards every notification to a callback on the
 * thread that owns a given control. Native bus notifications come back through a static callback
 * that finds its sequence again through a weak GCHandle. TestManager therefore keeps background
 * sequences referenced.
 */
namespace DDCommTestApp
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Runtime.InteropServices;
	using System.Diagnostics;
	using System.Drawing;
	using System.Text;
	using System.Windows.Forms;
	using System.Threading;

	using DD.Comm;


	/// <summary>
	/// Dialog whose public properties read and write the designer controls directly, so values are
	/// only as valid as the text currently in the boxes.
	/// </summary>
	public class ParameterForm : Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label label1;
		protected System.Windows.Forms.TextBox textParamNumber;
		private System.Windows.Forms.Label label2;
		protected System.Windows.Forms.TextBox textParamIndex;
		private System.Windows.Forms.Label label3;

		public ParameterForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Must follow InitializeComponent, because cbParamType is created there.
			InitParamTypeComboBox();
		}

		/// <summary>
		/// Chains to this() so the text boxes exist before their text is set.
		/// </summary>
		public ParameterForm(int paramNum, int paramIndex):this()
		{
			textParamNumber.Text = paramNum.ToString();
			textParamIndex.Text = paramIndex.ToString();
		}

		protected System.Windows.Forms.TextBox textParamValue;
		protected System.Windows.Forms.Button btnOK;
		protected System.Windows.Forms.Button btnCancel;
		protected System.Windows.Forms.CheckBox checkEeprom;
		
		

		public DD.Comm.Param.Type ParamType 
		{
			// The combo box holds boxed enum values added by InitParamTypeComboBox, so the cast
			// unboxes the selected item.
			get { return (DD.Comm.Param.Type)cbParamType.SelectedItem; }
			set { cbParamType.SelectedItem = value; }
		}

		public ushort ParamNumber 
		{
			// Convert.ToUInt16 throws on empty text or on values outside 0..65535 (for example
			// "70000"). TextNumber_Validating rejects such text when focus leaves the box, but
			// btnCancel has CausesValidation off.
			get { return Convert.ToUInt16(textParamNumber.Text); }
			set { textParamNumber.Text = value.ToString(); }
		}

		public ushort ParamIndex 
		{
			get { return Convert.ToUInt16(textParamIndex.Text); }
			set { textParamIndex.Text = value.ToString(); }
		}

		public string ParamValue
		{
			get { return textParamValue.Text; }
			set { textParamValue.Text = value; }
		}

		public bool WriteToEeprom
		{
			get { return checkEeprom.Checked; }
			set { checkEeprom.Checked = value; }
		}

		public bool IsTextParameter
		{
			get { return checkTextParameter.Checked; }
			set { checkTextParameter.Checked = value; }
		}

		/// <summary>
		/// Fills the combo box with every value of DD.Comm.Param.Type, in the order Enum.GetValues
		/// returns them (ascending value), then preselects UnsignedInteger32.
		/// </summary>
		private void InitParamTypeComboBox()
		{
			System.Type etype = typeof(DD.Comm.Param.Type);
			string[] names = Enum.GetNames(etype);
			Array values = Enum.GetValues(etype);

			cbParamType.Items.Clear();
			int lb = values.GetLowerBound(0);
			// The array from Enum.GetValues is zero-based, so this walks indices 0..Length-1.
			for (int n = lb; n < values.Length; ++n) 
			{
				cbParamType.Items.Add(values.GetValue(n));
			}
			cbParamType.SelectedItem = DD.Comm.Param.Type.UnsignedInteger32;
		}

		/// <summary>
		/// Shared Validating handler for the number and index boxes. Setting Cancel keeps focus in
		/// the box until its text parses as a ushort. "abc" fails with FormatException, and "-1" or
		/// "65536" fail with OverflowException.
		/// </summary>
		private void TextNumber_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
			
			TextBox textbox = sender as TextBox;
			try 
			{
				Convert.ToUInt16(textbox.Text);
			}
			catch (FormatException)
			{
				e.Cancel = true;
			}
			catch (OverflowException)
			{
				e.Cancel = true;
			}
		}
		protected System.Windows.Forms.CheckBox checkTextParameter;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ComboBox cbParamType;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.textParamNumber = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.textParamIndex = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.textParamValue = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.checkEeprom = new System.Windows.Forms.CheckBox();
			this.checkTextParameter = new System.Windows.Forms.CheckBox();
			this.label4 = new System.Windows.Forms.Label();
			this.cbParamType = new System.Windows.Forms.ComboBox();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(96, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Parameter &number:";
			// 
			// textParamNumber
			// 
			this.textParamNumber.Location = new System.Drawing.Point(15, 25);
			this.textParamNumber.Name = "textParamNumber";
			this.textParamNumber.Size = new System.Drawing.Size(93, 20);
			this.textParamNumber.TabIndex = 1;
			this.textParamNumber.Validating += new System.ComponentModel.CancelEventHandler(this.TextNumber_Validating);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(111, 9);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(86, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "Parameter &index:";
			// 
			// textParamIndex
			// 
			this.textParamIndex.Location = new System.Drawing.Point(114, 25);
			this.textParamIndex.Name = "textParamIndex";
			this.textParamIndex.Size = new System.Drawing.Size(100, 20);
			this.textParamIndex.TabIndex = 3;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(12, 61);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(37, 13);
			this.label3.TabIndex = 4;
			this.label3.Text = "&Value:";
			// 
			// textParamValue
			// 
			this.textParamValue.Location = new System.Drawing.Point(12, 77);
			this.textParamValue.Name = "textParamValue";
			this.textParamValue.Size = new System.Drawing.Size(202, 20);
			this.textParamValue.TabIndex = 5;
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(235, 119);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 8;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = true;
			// 
			// btnCancel
			// 
			this.btnCancel.CausesValidation = false;
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(316, 119);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 9;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// checkEeprom
			// 
			this.checkEeprom.AutoSize = true;
			this.checkEeprom.Checked = true;
			this.checkEeprom.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkEeprom.Enabled = false;
			this.checkEeprom.Location = new System.Drawing.Point(12, 123);
			this.checkEeprom.Name = "checkEeprom";
			this.checkEeprom.Size = new System.Drawing.Size(112, 17);
			this.checkEeprom.TabIndex = 7;
			this.checkEeprom.Text = "Write to &EEPROM";
			this.checkEeprom.UseVisualStyleBackColor = true;
			// 
			// checkTextParameter
			// 
			this.checkTextParameter.AutoSize = true;
			this.checkTextParameter.Location = new System.Drawing.Point(12, 103);
			this.checkTextParameter.Name = "checkTextParameter";
			this.checkTextParameter.Size = new System.Drawing.Size(97, 17);
			this.checkTextParameter.TabIndex = 6;
			this.checkTextParameter.Text = "&Text parameter";
			this.checkTextParameter.UseVisualStyleBackColor = true;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(218, 9);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(34, 13);
			this.label4.TabIndex = 2;
			this.label4.Text = "&Type:";
			// 
			// cbParamType
			// 
			this.cbParamType.FormattingEnabled = true;
			this.cbParamType.Location = new System.Drawing.Point(221, 24);
			this.cbParamType.Name = "cbParamType";
			this.cbParamType.Size = new System.Drawing.Size(163, 21);
			this.cbParamType.TabIndex = 10;
			// 
			// ParameterForm
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(402, 155);
			this.ControlBox = false;
			this.Controls.Add(this.cbParamType);
			this.Controls.Add(this.checkTextParameter);
			this.Controls.Add(this.checkEeprom);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.textParamValue);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.textParamIndex);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.textParamNumber);
			this.Controls.Add(this.label1);
			this.Name = "ParameterForm";
			this.Text = "ParameterForm";
			this.textParamIndex.Validating += new System.ComponentModel.CancelEventHandler(this.TextNumber_Validating);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}


	/// <summary>
	/// Reuses the parameter dialog for reads: the value box is read-only and disabled, and the
	/// EEPROM flag is forced off.
	/// </summary>
	public class ReadParameterForm : ParameterForm
	{
		public ReadParameterForm()
		{
			InitControls();
		}

		/// <summary>
		/// InitControls runs after the base constructor has built the controls and filled in the
		/// number and index.
		/// </summary>
		public ReadParameterForm(int paramNum, int paramIndex):base(paramNum, paramIndex)
		{
			InitControls();
		}

		protected void InitControls()
		{
			checkEeprom.Checked = false;
			checkEeprom.Enabled = false;
			textParamValue.Enabled = false;
			textParamValue.ReadOnly = true;
		}
	}


	

	/// <summary>
	/// Binds a ListBox to the native plugin enumeration, reporting failing return codes through the
	/// inherited OnDDCommError.
	/// </summary>
	class PluginList : DDCommResultEmitter
	{
		

		private ListBox m_view;

		public PluginList(ListBox view)
		{
			m_view = view;
			// Reading Handle forces the list box's window handle to be created now; the value
			// itself is discarded.
			System.IntPtr h = view.Handle;
		}

		/// <summary>
		/// Returns the selected row index and copies that row's descriptor into provDesc. It
		/// returns -1 and leaves provDesc untouched when nothing is selected.
		/// </summary>
		public int GetCurrent(ref API.BusPluginDesc provDesc)
		{
			if (m_view.SelectedIndex >=0) 
			{
				provDesc = (API.BusPluginDesc)m_view.Items[m_view.SelectedIndex];
				return m_view.SelectedIndex;
			}
			else
				return -1;
		}


		/// <summary>
		/// Queries the count, clears the list, then enumerates indices 0..count-1. If the count
		/// query fails, the list keeps its old contents. An enumeration failure stops the loop,
		/// leaving the entries gathered so far, and returns that code. A count of 0 yields an empty
		/// list and 0.
		/// </summary>
		public uint Refresh()
		{
			uint count;
			uint retcode = API.DDCommGetPluginCount(out count);
			if (retcode!=0) 
			{
				this.OnDDCommError(retcode);
				return retcode;
			}

			m_view.Items.Clear();
			for(uint i=0; i<count; ++i) 
			{
				API.BusPluginDesc desc = new API.BusPluginDesc();
				retcode = API.DDCommEnumeratePlugins(i, ref desc);
				if (retcode!=0) 
				{
					this.OnDDCommError(retcode);
					break;
				}
				m_view.Items.Add(desc);
			}

			return retcode;
		}

		/// <summary>
		/// Only asks the native library to rebuild its plugin list and reports success or failure;
		/// the list box is repopulated by Refresh.
		/// </summary>
		public uint Reload()
		{
			uint retcode = API.DDCommRefreshPluginList();
			if (retcode!=0) 
			{
				this.OnDDCommError(retcode);
			}
			else 
			{
				this.OnDDCommSuccess();
			}
			return retcode;
		}
	}


	/// <summary>
	/// Base for test runs. Subclasses override TestProcedure and TestName and report through the
	/// Notify helpers. The bus helpers subscribe this instance to native notifications, which are
	/// dispatched to the OnDDComm virtual methods.
	/// </summary>
	public abstract class TestSequence
	{
		public enum Mode { Blocking, Background, };


		public class TestNotificationEventArgs : EventArgs
		{
			public enum NotificationCode 
			{
				Start,
				Message,
				Error,
				Completion
			};
			
			public string message;
			public NotificationCode code;
			public uint errorCode;


			public TestNotificationEventArgs(NotificationCode cd, string msg, uint err)
			{
				code = cd;
				message = msg;
				errorCode = err;
			}

			public TestNotificationEventArgs(NotificationCode cd, string msg):
				this(cd, msg, 0)
			{
			}

			public TestNotificationEventArgs(string msg):
				this(NotificationCode.Message, msg, 0)
			{
			}
		}

		public delegate void TestNotificationDelegate(object sender, TestNotificationEventArgs e);


		/// <summary>
		/// Static, so one mode is shared by all sequences; only the parameterless ExecuteTest reads
		/// it.
		/// </summary>
		private static Mode m_testMode;
		protected object m_context;
		/// <summary>
		/// Weak handle whose IntPtr is the native context; allocated in BusInstantiate and freed in
		/// BusRelease.
		/// </summary>
		protected GCHandle m_gcThis;
		/// <summary>
		/// Holds the delegate passed to native code for as long as this object lives. Without it
		/// the delegate could be collected while the library still calls it.
		/// </summary>
		protected API.DDCommNotificationFn m_notifyFn;

		public event EventHandler<TestNotificationEventArgs> TestNotification;


		public TestSequence()
		{
		}

		~TestSequence()
		{

		}


		public void ExecuteTest()
		{
			ExecuteTest(TestMode);
		}

		/// <summary>
		/// Blocking runs TestProcedure on the caller's thread. Background queues it on the thread
		/// pool, so notifications are then raised on a pool thread.
		/// </summary>
		public void ExecuteTest(Mode mode)
		{
			if (mode==Mode.Blocking) 
			{
				TestProcedure(m_context);
			}
			else 
			{
				ThreadPool.QueueUserWorkItem(new WaitCallback(_TestProcedure), this);
			}
		}

		
		/// <summary>
		/// Static WaitCallback target; the state object is the sequence itself.
		/// </summary>
		protected static void _TestProcedure(object state)
		{
			TestSequence ts = state as TestSequence;
			ts.TestProcedure(ts.m_context);
		}



		protected void NotifyStart()
		{
			string message = TestName + " started";
			OnNotification(new TestNotificationEventArgs(TestNotificationEventArgs.NotificationCode.Start, message));
		}

		protected void NotifyEnd()
		{
			string message = TestName + " terminated";
			OnNotification(new TestNotificationEventArgs(TestNotificationEventArgs.NotificationCode.Completion, message));
		}

		/// <summary>
		/// A zero code is sent as a Message and anything else as an Error carrying the code. For
		/// example, 0x1F becomes "Function X returned 0x1F".
		/// </summary>
		public void NotifyFunctionResult(string functionName, uint retcode)
		{
			string message = String.Format("Function {0} returned 0x{1:X}", functionName, retcode);
			
			if ( retcode==0 ) 
			{
				NotifyMessage(message);
			}
			else 
			{
				NotifyError(message, retcode);
			}
		}

		/// <summary>
		/// For example, ("Open", "a, b", 0) produces "Function Open(a, b) returned 0x0".
		/// </summary>
		protected void NotifyFunctionResult(string functionName, string arguments, uint retcode)
		{
			StringBuilder sb = new StringBuilder(functionName);
			sb.Append("(").Append(arguments).Append(")");
			NotifyFunctionResult(sb.ToString(), retcode);

		}

		protected void NotifyMessage(string msg)
		{
			OnNotification(new TestNotificationEventArgs(TestNotificationEventArgs.NotificationCode.Message, msg));
		}

		protected void NotifyError(string msg, uint errCode)
		{
			OnNotification(new TestNotificationEventArgs(TestNotificationEventArgs.NotificationCode.Error, msg, errCode));
		}

		/// <summary>
		/// Raised synchronously on whatever thread runs the test or delivers the native callback;
		/// TestManager marshals it to the UI thread.
		/// </summary>
		protected virtual void OnNotification(TestNotificationEventArgs e)
		{
			if (TestNotification != null)
				TestNotification(this, e);
		}


		virtual public string TestName
		{
			get 
			{
				return "Test";
			}
		}

		/// <summary>
		/// Default procedure: one numbered message per second, 0 through 19, between Start and
		/// Completion notices, about 20 seconds in all.
		/// </summary>
		protected virtual void TestProcedure(object context)
		{
			NotifyStart();
			for (int i=0; i<20; ++i) 
			{
				Thread.Sleep(1000);
				NotifyMessage(String.Format("{0}...", i));
			}
			NotifyEnd();
		}

		
		public static Mode TestMode
		{
			get { return m_testMode;}
			set { m_testMode = value;}
		}


		/// <summary>
		/// Gets the bus handle, then subscribes with a pointer to a weak handle on this object.
		/// Both the GCHandle and the delegate are created only when the handle call returns 0. Each
		/// successful call should be paired with one BusRelease.
		/// </summary>
		protected uint BusInstantiate(string busId, out IntPtr hBus)
		{
			uint ret = API.DDCommBusGetHandle(busId, out hBus);
			NotifyFunctionResult(String.Format("DDCommBusGetHandle({0})", busId), ret);
			if (ret==0) 
			{
				m_gcThis = GCHandle.Alloc(this, GCHandleType.Weak);
				m_notifyFn = new API.DDCommNotificationFn(DDCommNotificationFn);
				IntPtr ptrThis = GCHandle.ToIntPtr(m_gcThis);
				ret = API.DDCommBusSubscribeNotification(hBus, m_notifyFn, ptrThis);
				NotifyFunctionResult("DDCommBusSubscribeNotification", ptrThis.ToString(),  ret);
			}
			return ret;
		}

		protected uint NodeOpen(IntPtr hBus, string nodeAddress, out IntPtr hNode)
		{
			uint ret = API.DDCommNodeOpen(hBus, nodeAddress, out hNode);
			NotifyFunctionResult(String.Format("DDCommNodeOpen({0}, {1})", hBus, nodeAddress), ret);
			return ret;
		}


		/// <summary>
		/// Unsubscribes with the same delegate and context used to subscribe, then closes and
		/// releases the bus, and frees the GCHandle last. Only the release result is returned.
		/// m_gcThis must have been allocated by BusInstantiate, or Free throws
		/// InvalidOperationException.
		/// </summary>
		protected uint BusRelease(IntPtr hBus)
		{
			uint ret = API.DDCommBusUnsubscribeNotification(hBus, m_notifyFn, GCHandle.ToIntPtr(m_gcThis));
			NotifyFunctionResult("DDCommBusUnsubscribeNotification", ret);

			ret = API.DDCommBusClose(hBus);
			NotifyFunctionResult("DDCommBusCloseHandle", ret);
			ret = API.DDCommBusReleaseHandle(hBus);
			NotifyFunctionResult("DDCommBusReleaseHandle", ret);
			
			m_gcThis.Free();

			return ret;
		}

		protected uint NodeClose(IntPtr hNode)
		{
			uint ret = API.DDCommNodeClose(hNode);
			NotifyFunctionResult(String.Format("DDCommNodeClose({0})", hNode), ret);
			return ret;
		}



		


		/// <summary>
		/// Static because native code passes no instance; the instance is recovered from the
		/// context pointer. The handle is weak, so if the sequence was collected the target is null
		/// and the notification is dropped.
		/// </summary>
		private static void DDCommNotificationFn(
			DD.Comm.API.NotificationCode notificationCode, 
			IntPtr param1, 
			IntPtr param2, 
			IntPtr context)
		{
			GCHandle handle = GCHandle.FromIntPtr(context);
			TestSequence ts = handle.Target as TestSequence;
			if (ts==null) return;
			ts.OnDDCommNotificationFunction(notificationCode, param1, param2);
		}

		/// <summary>
		/// param1 is read as a pointer to a 32-bit request handle; param2 is passed through
		/// unchanged to the handlers.
		/// </summary>
		protected virtual void OnDDCommNotificationFunction(
			DD.Comm.API.NotificationCode notificationCode, 
			IntPtr param1, 
			IntPtr param2)
		{
			// dereference param1 to uint32
			IntPtr hRequest = dereferenceU32(param1);

			switch (notificationCode) 
			{
				case DD.Comm.API.NotificationCode.ProgressPercentage:
					this.OnDDCommRequestProgress(hRequest, param2);
					break;
				case DD.Comm.API.NotificationCode.RequestCompletion:
					this.OnDDCommRequestComplete(hRequest, param2);
					break;
				case DD.Comm.API.NotificationCode.StatusChanged:
					this.OnDDCommRequestStatusChanged(hRequest, param2);
					break;
				default:
					NotifyMessage("Unknown Fieldbus notification received. Notification code = 0x" + notificationCode.ToString("X") + "; Param1=0x" + param1 + "; Param2=0x" + param2);
					break;
			}
		}

		/// <summary>
		/// Reads four bytes at ptr and zero-extends them into an IntPtr, so 0x00001234 becomes
		/// 0x1234. ptr must point to readable memory, and the project must allow unsafe code.
		/// </summary>
		unsafe protected virtual IntPtr dereferenceU32(IntPtr ptr)
		{
			uint* pu32 = (uint*)ptr.ToPointer();
			uint value = *pu32;
			return (IntPtr)(long)value;
		}





		/// <summary>
		/// The status is fetched on each notification; only a failing query reports a function
		/// result.
		/// </summary>
		protected virtual void OnDDCommRequestStatusChanged(IntPtr hRequest, IntPtr param2)
		{
			Status status;
			uint ret = API.DDCommRequestGetStatus(hRequest, out status);
			if (ret!=0) 
			{
				this.NotifyFunctionResult("DDCommRequestGetStatus", ret);
			}
			else 
			{
				this.NotifyMessage(string.Format("Request 0x{0:X} has changed status to {1}", hRequest, status));
			}
		}

		/// <summary>
		/// Reports the completion code, then releases the request, so the handle must not be used
		/// after this returns.
		/// </summary>
		protected virtual void OnDDCommRequestComplete(IntPtr hRequest, IntPtr param2)
		{
			uint reqcode = 0xFFFFFFFF;

			uint ret = API.DDCommRequestGetCompletionCode(hRequest, out reqcode);
			this.NotifyMessage(String.Format("Request 0x{0:X} has been completed with completion code = 0x{1:X}", hRequest, reqcode));

			ret = API.DDCommRequestRelease(hRequest);
			if (ret!=0) 
			{
				this.NotifyFunctionResult("DDCommRequestFree", ret);
			}
		}

		protected virtual void OnDDCommRequestProgress(IntPtr hRequest, IntPtr param2)
		{
			uint progressValue;
			uint ret = API.DDCommRequestGetProgressStatus(hRequest, out progressValue);
			if (ret!=0) 
			{
				this.NotifyFunctionResult("DDCommRequestGetProgressStatus", ret);
			}
			else 
			{
				// 2,000,000 is treated as 100%: 500000 gives 500000/2000000*100 = 25. The float
				// result is truncated toward zero.
				uint percentComplete = (uint)(progressValue/2000000.0f * 100.0f);
				this.NotifyMessage(String.Format("Request 0x{0:X} in progress ({1}%)", hRequest, percentComplete));
			}
		}	





	}


	/// <summary>
	/// Calls DDCommGetCopyrightInfo into a 1024-capacity buffer; any exception is reported as a
	/// plain message rather than an error.
	/// </summary>
	class TestSequence_GetCopyright : TestSequence
	{
		override public string TestName
		{
			get
			{ 
				return "TestSequence_GetCopyright";
			}
		}

		protected override void TestProcedure(object state)
		{
			StringBuilder buf = new StringBuilder(1024);
			
			try 
			{
				uint retcode = API.DDCommGetCopyrightInfo(buf);
				if (retcode==0) 
				{
					string txt = String.Format("DDCommGetVersionInfo succeeded. Copyright text: {0}", buf.ToString());
					NotifyMessage(txt);
				}
				else 
				{
					NotifyError("DDCommGetVersionInfo failed", retcode);
				}
			}
			catch (Exception ex)
			{
				NotifyMessage(ex.Message);
			}

		}
	}

	/// <summary>
	/// Reports the four version fields returned by DDCommGetVersionInfo.
	/// </summary>
	class TestSequence_GetVersion : TestSequence
	{
		override public string TestName
		{
			get
			{ 
				return "TestSequence_GetVersion";
			}
		}

		protected override void TestProcedure(object state)
		{
			API.VersionInfo versionInfo;
			uint retcode = API.DDCommGetVersionInfo(out versionInfo);
			if (retcode==0) 
			{
				string txt = String.Format("DDCommGetVersionInfo succeeded. DDComm API version = {0}.{1}.{2}.{3}",
					versionInfo.vMajor, versionInfo.vMinor, versionInfo.vRevision, versionInfo.vBuild);
				
				
				NotifyMessage(txt);
			}
			else 
			{
				NotifyError("DDCommGetVersionInfo failed", retcode);
			}
		}



	}

	/// <summary>
	/// Initializes the library with GlobalPolicy.None and reports the outcome.
	/// </summary>
	class TestSequence_Init : TestSequence
	{
		override public string TestName
		{
			get
			{ 
				return "TestSequence_Init";
			}
		}

		protected override void TestProcedure(object state)
		{
			uint retcode = API.DDCommInitializeEx(API.GlobalPolicy.None);
			if (retcode==0) 
			{
				NotifyMessage("DDCommInitialize succeeded");
			}
			else 
			{
				NotifyError("DDCommInitialize failed", retcode);
			}
		}
	}



	/// <summary>
	/// Runs sequences and forwards their notifications to one callback on the thread that owns
	/// m_callbackControl.
	/// </summary>
	public class TestManager
	{
		public delegate void CallbackDelegate(object sender, TestSequence.TestNotificationEventArgs args);


		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Control m_callbackControl;
		private CallbackDelegate m_callback;
		/// <summary>
		/// Strong references keep background sequences reachable, so their weak GCHandle targets
		/// survive native callbacks. Entries stay until Clear is called.
		/// </summary>
		private List<TestSequence> m_dummyAsyncTestPool;


		public TestManager(Control callbackControl, CallbackDelegate callback)
		{
			m_callbackControl = callbackControl;
			m_callback = callback;
			m_dummyAsyncTestPool = new List<TestSequence>();
		}

		
		/// <summary>
		/// Subscribes on every call, so running the same sequence twice delivers each of its later
		/// notifications twice.
		/// </summary>
		public void ExecuteTest(TestSequence test, TestSequence.Mode mode)
		{
			if (mode==TestSequence.Mode.Background) 
			{
				// prevent garbage collection for async test
				m_dummyAsyncTestPool.Add(test);
			}
			test.TestNotification += new EventHandler<TestSequence.TestNotificationEventArgs>(
				test_TestNotification);
			test.ExecuteTest(mode);
		}

		/// <summary>
		/// Every test is added to the pool, but all run in order on the caller's thread in blocking
		/// mode, so this returns only after the last test finishes.
		/// </summary>
		public void ExecuteCompositeTests(TestSequence[] testList)
		{
			foreach (TestSequence test in testList) 
			{
				// prevent garbage collection for async test
				m_dummyAsyncTestPool.Add(test);
			}
			CompositeTestData state = new CompositeTestData(this, testList);
			_ExecuteCompositeTest(state);
		}

		public void Clear()
		{
			m_dummyAsyncTestPool.Clear();
		}


		private class CompositeTestData 
		{
			public TestSequence[] tests;
			public TestManager manager;

			public CompositeTestData(TestManager manager, TestSequence[] tests)
			{
				this.manager = manager;
				this.tests = tests;
			}
		}


		/// <summary>
		/// Takes object so it can serve as a callback; a null or foreign state returns silently.
		/// </summary>
		private static void _ExecuteCompositeTest(object state)
		{
			CompositeTestData data = state as CompositeTestData;
			if (data==null) return;
			foreach(TestSequence test in data.tests) 
			{
				test.TestNotification += new EventHandler<TestSequence.TestNotificationEventArgs>(data.manager.test_TestNotification);
				test.ExecuteTest(TestSequence.Mode.Blocking);
			}
		}


		/// <summary>
		/// Control.Invoke is synchronous: a background test thread waits here until the UI callback
		/// finishes.
		/// </summary>
		private void test_TestNotification(object sender, TestSequence.TestNotificationEventArgs e)
		{
			if (m_callbackControl.InvokeRequired) 
			{
				m_callbackControl.Invoke(m_callback, sender, e);
			}
			else 
			{
				m_callback(sender, e);
			}
		}
		
	}



	/// <summary>
	/// Sends raw bytes over a bus in passthrough mode and reports the reply.
	/// </summary>
	class TestPassthrough : TestSequence
	{
		protected string bus;

		public TestPassthrough(string bus)
		{
			this.bus = bus;
		}

		override public string TestName
		{
			get
			{ 
				return "TestSequence_Passthrough";
			}
		}

		protected override void TestProcedure(object context)
		{
			IntPtr hBus;
			uint retcode;

			// Calls the API directly rather than BusInstantiate, so there is no notification
			// subscription and no GCHandle to free.
			retcode = API.DDCommBusGetHandle(bus, out hBus);
			NotifyFunctionResult("DDCommBusGetHandle", retcode);
			if ( retcode!=0 ) return;

			retcode = API.DDCommBusPassthroughEnter(hBus);
			NotifyFunctionResult("DDCommBusPassthroughEnter", retcode);
			// Each early exit undoes the steps done so far in reverse order: leave passthrough if
			// it was entered, then release the handle. Only the success path also closes the bus.
			if ( retcode!=0 ) { API.DDCommBusReleaseHandle(hBus); return; }
			
			uint bytesWritten = 0;
			// Six bytes, the text "test", a newline and a terminating zero, all counted in the
			// length passed.
			byte[] buffer = new byte[] {(byte)'t', (byte)'e', (byte)'s', (byte)'t', (byte)'\n', (byte)'\0'};
			retcode = API.DDCommBusPassthroughWriteWait(hBus, API.RequestPriority.VeryHigh, buffer, (uint)buffer.Length, out bytesWritten, 0);
			NotifyFunctionResult("DDCommBusPassthroughWriteWait \"test\"", retcode);
			if ( retcode!=0 ) { API.DDCommBusPassthroughLeave(hBus); API.DDCommBusReleaseHandle(hBus); return; }

			byte[] buf=new byte[1024];
			uint uiCount=0;
			// Requests at most 5 bytes into the 1024-byte buffer; uiCount receives how many
			// arrived.
			retcode = API.DDCommBusPassthroughReadWait(hBus, API.RequestPriority.VeryHigh, buf, 5, out uiCount, 0);
			NotifyFunctionResult("DDCommBusPassthroughReadWait", retcode);
			if ( retcode!=0 ) { API.DDCommBusPassthroughLeave(hBus); API.DDCommBusReleaseHandle(hBus); return; }

			// Only the uiCount bytes received are decoded, so the rest of the buffer never reaches
			// the string.
			Encoding encoding=Encoding.ASCII;
			// get character count of specific encoding binary data
			int iCharCount=encoding.GetCharCount(buf, 0, (int)uiCount);

			char[] chars=new Char[iCharCount];
			// decode binary data to a char[]
			encoding.GetChars(buf, 0, (int)uiCount, chars, 0);
			// create string
			string reply=new string(chars);

			NotifyMessage("The socket said: " + reply + "\n");


			retcode =  API.DDCommBusPassthroughLeave(hBus);
			NotifyFunctionResult("DDCommBusPassthroughLeave", retcode);
			

			retcode = DD.Comm.API.DDCommBusClose(hBus);
			NotifyFunctionResult("DDCommBusClose", retcode);

			retcode = API.DDCommBusReleaseHandle(hBus);
			NotifyFunctionResult("DDCommBusReleaseHandle", retcode);
		}


	}

}
