namespace DDCommTestApp
{
	/// <summary>
	/// Asks which file of the node to get, and the folder to save it in.
	/// </summary>
	public class DlgFileName : TextFieldsDialog
	{
		public DlgFileName()
			: base("Get file", "File &number:", "&Destination folder:")
		{
		}

		public string FileNumber
		{
			get { return m_fields[0].Text; }
			set { m_fields[0].Text = value; }
		}

		public string DestinationFolder
		{
			get { return m_fields[1].Text; }
			set { m_fields[1].Text = value; }
		}
	}
}
