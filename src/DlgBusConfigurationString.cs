namespace DDCommTestApp
{
	/// <summary>
	/// Asks for a whole bus configuration string.
	/// </summary>
	public class DlgBusConfigurationString : TextFieldsDialog
	{
		public DlgBusConfigurationString()
			: base("Set bus configuration string", "&Configuration (attribute=value;attribute=value):")
		{
		}

		public string ConfigurationString
		{
			get { return m_fields[0].Text; }
			set { m_fields[0].Text = value; }
		}
	}
}
