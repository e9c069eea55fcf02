using System;

namespace DDCommTestApp
{
	/// <summary>
	/// Asks for the number of the parameter whose information is read.
	/// </summary>
	public class DlgParamDescription : TextFieldsDialog
	{
		public DlgParamDescription()
			: base("Read parameter information", "Parameter &number:")
		{
			m_fields[0].Validating += new System.ComponentModel.CancelEventHandler(this.TextNumber_Validating);
		}

		public ushort ParamNumber
		{
			// Throws FormatException for empty or non-numeric text and OverflowException outside 0 to 65535.
			get { return Convert.ToUInt16(m_fields[0].Text); }
			set { m_fields[0].Text = value.ToString(); }
		}

		/// <summary>
		/// Cancelling keeps focus in the box until the text parses as 0 to 65535, as in ParameterForm.
		/// </summary>
		private void TextNumber_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				Convert.ToUInt16(m_fields[0].Text);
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
	}
}
