using System;

namespace DDCommTestApp
{
	/// <summary>
	/// Carries the line that tells how a DDComm call ended.
	/// </summary>
	class DDCommResultEventArgs : EventArgs
	{
		public string errorMessage;

		public DDCommResultEventArgs(string message)
		{
			errorMessage = message;
		}
	}

	/// <summary>
	/// Base of the views that call DDComm themselves; tells its listeners how each call ended.
	/// </summary>
	class DDCommResultEmitter
	{
		public event EventHandler<DDCommResultEventArgs> DDCommError;
		public event EventHandler<DDCommResultEventArgs> DDCommSuccess;

		protected void OnDDCommError(uint retcode)
		{
			if (DDCommError != null)
				DDCommError(this, new DDCommResultEventArgs(String.Format("{0}: DDComm call failed with return code 0x{1:X}", GetType().Name, retcode)));
		}

		protected void OnDDCommSuccess()
		{
			if (DDCommSuccess != null)
				DDCommSuccess(this, new DDCommResultEventArgs(String.Format("{0}: DDComm call succeeded", GetType().Name)));
		}
	}
}
