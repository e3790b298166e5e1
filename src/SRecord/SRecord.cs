using System;

namespace SRecord
{
	/// <summary>
	/// One record of a Motorola S-record file: type, address, data as hex text and its bytes.
	/// </summary>
	public class SRecord
	{
		/// <summary>
		/// Record start code, always "S".
		/// </summary>
		public string StartCode { get; set; }

		/// <summary>
		/// Record type digit; a blank line gives -1, which no loop takes as a data record.
		/// </summary>
		public int RecordType { get; set; }

		public UInt32 MemoryAddress { get; set; }

		/// <summary>
		/// Number of data bytes, without address and checksum.
		/// </summary>
		public int DataByteCount { get; set; }

		/// <summary>
		/// The data as hex text, two characters a byte.
		/// </summary>
		public string Data { get; set; }

		/// <summary>
		/// The bytes of Data.
		/// </summary>
		public byte[] DataBytes { get { return Convert.FromHexString(Data); } }

		/// <summary>
		/// Index of the line or block this record came from.
		/// </summary>
		public int InputFileIndex { get; set; }

		/// <summary>
		/// Constructor - create an empty record.
		/// </summary>
		public SRecord()
		{
			StartCode = "S";
			Data = "";
		}

		/// <summary>
		/// Constructor - parse one line of an S-record file.
		/// </summary>
		/// <param name="line">The record line.</param>
		public SRecord(string line) : this()
		{
			line = line.Trim();
			if (line.Length == 0)
			{
				RecordType = -1;
				return;
			}
			if (line.Length < 4 || line[0] != 'S' || !Char.IsDigit(line[1]))
				throw new FormatException("Not an S-record: " + line);

			RecordType = line[1] - '0';
			int addressLength;
			switch (RecordType)
			{
				case 0: case 1: case 5: case 9: addressLength = 2; break;
				case 2: case 6: case 8: addressLength = 3; break;
				case 3: case 7: addressLength = 4; break;
				default: throw new FormatException("Unknown S-record type S" + RecordType + ": " + line);
			}

			byte[] bytes;
			try
			{
				bytes = Convert.FromHexString(line.Substring(2));
			}
			catch (FormatException)
			{
				throw new FormatException("S-record is not hex: " + line);
			}
			if (bytes.Length != bytes[0] + 1 || bytes[0] < addressLength + 1)
				throw new FormatException("S-record byte count does not match its length: " + line);

			byte sum = 0;
			for (int i = 0; i < bytes.Length - 1; i++)
				sum += bytes[i];
			if ((byte)~sum != bytes[bytes.Length - 1])
				throw new FormatException("S-record checksum is wrong: " + line);

			for (int i = 1; i <= addressLength; i++)
				MemoryAddress = (MemoryAddress << 8) | bytes[i];
			DataByteCount = bytes[0] - addressLength - 1;
			Data = line.Substring(2 + 2 * (1 + addressLength), 2 * DataByteCount);
		}

		/// <summary>
		/// Formats the record as one S1 line: type 1, count, two address bytes, data and checksum.
		/// </summary>
		public string MakeS1String()
		{
			byte[] bytes = Convert.FromHexString((DataByteCount + 3).ToString("X2") + ((UInt16)MemoryAddress).ToString("X4") + Data);
			byte sum = 0;
			foreach (byte b in bytes)
				sum += b;
			return StartCode + "1" + Convert.ToHexString(bytes) + ((byte)~sum).ToString("X2");
		}
	}
}
