/*
 * Reads a whole file into memory and splits it into length-prefixed records, each wrapped as a
 * DriveFileHeader and kept in file order for indexed access; Load appends to any headers already
 * held.
 */
using System.IO;
using System.Collections.Generic;

namespace DDCommTestApp
{
	class DriveFileDirectory
	{
		private List<DriveFileHeader> m_fileHeader;
		private string m_filePath;

		public int NumFiles
		{
			get { return m_fileHeader.Count; }
		}

		public DriveFileHeader GetFile(int index)
		{
			return m_fileHeader[index];
		}

		public string FilePath
		{
			get { return m_filePath; }
			private set { m_filePath = value; }
		}

		public DriveFileDirectory()
		{
			m_fileHeader = new List<DriveFileHeader>();
		}

		public DriveFileDirectory(string filePath)
			: this()
		{
			Load(filePath);
		}

		public void Load(string filePath)
		{
			FileStream file = File.Open(filePath, FileMode.Open, FileAccess.Read);
			byte[] data = new byte[file.Length];
			file.Read(data, 0, (int)file.Length);
			file.Close();
			FilePath = filePath;

			int i = 0;
			while (i < data.Length)
			{
				// The first byte gives the record's total length, itself included: a length of 5
				// at offset 10 covers offsets 10 to 14, and the next record starts at 15. A zero
				// byte ends parsing.
				int recordLength = data[i];
				if (recordLength == 0)
					break;
				byte[] record = new byte[recordLength];
				// A record that would run past the end is not added, and i then passes
				// data.Length, ending the loop.
				if (i + recordLength <= data.Length)
				{
					System.Array.Copy(data, i, record, 0, recordLength);
					m_fileHeader.Add(new DriveFileHeader(record));
				}
				i += recordLength;
			}
		}
	}
}
