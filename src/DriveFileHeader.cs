/*
 * Parses a raw drive file header of big-endian type, version and size fields, followed by an ASCII
 * file name.
 */
using System.Text;

namespace DDCommTestApp {
    class DriveFileHeader {
        public const int HeaderMinSize = 9;

        byte[] m_header;
        byte m_headerLen;
        int m_fileType;
        int m_fileVersion;
        uint m_fileSize;
        string m_fileName;

        public int FileType { get { return m_fileType; } }
        public int FileVersion { get { return m_fileVersion; } }
        public uint FileSize { get { return m_fileSize; } }
        public string FileName { get { return m_fileName; } }

        /// <summary>
        /// The array needs at least HeaderMinSize bytes, or the indexing throws; exactly nine bytes
        /// gives an empty name.
        /// </summary>
        public DriveFileHeader(byte[] header) {
            m_header = header;
            m_headerLen = header[0];
            m_fileType = (header[1] << 8) | header[2];
            m_fileVersion = (header[3] << 8) | header[4];
            // Big-endian: bytes 00 00 01 00 give 256.
            m_fileSize = ((uint)header[5] << 24) | ((uint)header[6] << 16) | ((uint)header[7] << 8) | header[8];
            // The name runs from byte 9 to the end of the array.
            m_fileName = Encoding.ASCII.GetString(header, HeaderMinSize, header.Length - HeaderMinSize);
        }
    }
}
