using System;
using System.Windows.Forms;

namespace DDCommTestApp
{
	/// <summary>
	/// The log: a read-only text box that lines are appended to.
	/// </summary>
	class LogWindow : TextBox
	{
		public LogWindow()
		{
			Multiline = true;
			ReadOnly = true;
			ScrollBars = ScrollBars.Both;
			WordWrap = false;
			// No limit on the length of the log.
			MaxLength = 0;
		}

		public void AppendLine(string line)
		{
			AppendText(line + Environment.NewLine);
		}

		public void AppendSeparator()
		{
			AppendLine(new string('-', 60));
		}
	}
}
