using System;
using System.Windows.Forms;

namespace DDCommTestApp
{
	public partial class DlgLogLevel : Form
	{
		/// <summary>
		/// Get or set log level to represent this dialog's settings
		/// </summary>
		public DD.Comm.API.LogLevel LogLevel
		{
			get { return m_logLevel; }
			set {	
				m_logLevel = value;
				// Each button is checked only when its Tag equals the value, so at most one ends
				// up checked; the casts need the Tags set in the constructor.
				radioLLWarnings.Checked = ((DD.Comm.API.LogLevel)radioLLWarnings.Tag == value);
				radioLLErrors.Checked = ((DD.Comm.API.LogLevel)radioLLErrors.Tag == value);
				radioLLInformation.Checked = ((DD.Comm.API.LogLevel)radioLLInformation.Tag == value);
				radioLLDebug.Checked = ((DD.Comm.API.LogLevel)radioLLDebug.Tag == value);
				radioLLFatal.Checked = ((DD.Comm.API.LogLevel)radioLLFatal.Tag == value);
			}
		}

		/// <summary>
		/// Fatal until set; the parameterless constructor leaves every button unchecked.
		/// </summary>
		private DD.Comm.API.LogLevel m_logLevel = DD.Comm.API.LogLevel.Fatal;

		public DlgLogLevel()
		{
			InitializeComponent();

			// record proper values for logging levels
			radioLLDebug.Tag = DD.Comm.API.LogLevel.Debug;
			radioLLErrors.Tag = DD.Comm.API.LogLevel.Errors;
			radioLLFatal.Tag = DD.Comm.API.LogLevel.Fatal;
			radioLLInformation.Tag = DD.Comm.API.LogLevel.Information;
			radioLLWarnings.Tag = DD.Comm.API.LogLevel.Warnings;
		}

		public DlgLogLevel(DD.Comm.API.LogLevel logLevel)
			: this()
		{
			// : this() sets the Tags first, which the LogLevel setter reads.
			this.LogLevel = logLevel;
 		}

		/// <summary>
		/// Handles event which is fired when one of underlying radio buttons is checked.
		/// The event should be fired twice -- once for a button being unchecked and one for 
		/// the button being checked
		/// </summary>
		private void OnLoggingLevelChecked(object sender, EventArgs e)
		{
			RadioButton radio = sender as RadioButton;
			// Skips the event from the button being unchecked, so only the newly checked Tag is
			// kept.
			if (radio == null || radio.Checked == false)
				return;
			// not typechecking , need it to happen...
			DD.Comm.API.LogLevel logLevel = (DD.Comm.API.LogLevel)radio.Tag;
			m_logLevel = logLevel;
		}

	}
}
