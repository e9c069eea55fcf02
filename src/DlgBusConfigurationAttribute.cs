namespace DDCommTestApp
{
	/// <summary>
	/// Asks for one configuration attribute of the selected bus and its value.
	/// </summary>
	public class DlgBusConfigurationAttribute : TextFieldsDialog
	{
		public DlgBusConfigurationAttribute()
			: base("Set bus configuration attribute", "&Attribute:", "&Value:")
		{
		}

		public string ConfigurationParam
		{
			get { return m_fields[0].Text; }
			set { m_fields[0].Text = value; }
		}

		public string ConfigurationValue
		{
			get { return m_fields[1].Text; }
			set { m_fields[1].Text = value; }
		}
	}
}
