using System;
using System.Collections.Generic;
using System.IO;

namespace SRecord
{
	/// <summary>
	/// Contains and manages a list of SRecord objects that represent motorola S-Record file contents.
	/// </summary>
	public class SRecordManager
	{
		private List<SRecord> recs;

		/// <summary>
		/// Public list of SRecord class to represent S-Record file.
		/// </summary>
		public List<SRecord> Records { get { return recs; } set { recs = value; } }

		/// <summary>
		/// Integer that represents the total number of bytes that were added to record extensions for the file
		/// to ensure continuity of addresses. Should be zero in the input file.
		/// </summary>
		private int padCount;
		public int PadCount { get { return padCount; } set { padCount = value; } }

		/// <summary>
		/// Constructor - create empty record list.
		/// </summary>
		public SRecordManager()
		{
			recs = new List<SRecord>();
		}

		/// <summary>
		/// Constructor - create a record list from a file.
		/// </summary>
		/// <param name="filePath">File path of the S-Record file.</param>
		public SRecordManager(string filePath)
		{
			recs = new List<SRecord>();
			LoadRecords(filePath);
		}

		/// <summary>
		/// Public method to load from a file.
		/// </summary>
		/// <param name="filePath"></param>
		public void Load(string filePath)
		{
			LoadRecords(filePath);
		}

		/// <summary>
		/// Public method to sort records by ascending address.
		/// </summary>
		public void Sort()
		{
			// Sorts in place by start address only, so records with equal addresses keep no
			// guaranteed order; the merge builders below expect this sort to have run first.
			recs.Sort(Comparer);
		}

		/// <summary>
		/// Compares explicitly instead of subtracting, because subtracting two UInt32 addresses
		/// would wrap and give the wrong sign.
		/// </summary>
		System.Comparison<SRecord> Comparer = delegate(SRecord r1, SRecord r2) {  return r1.MemoryAddress > r2.MemoryAddress ? 1 : r1.MemoryAddress < r2.MemoryAddress ? -1 : 0; };

		/// <summary>
		/// Output to the console the fields and contents of the S-record file.
		/// </summary>
		public void DumpRecordInfo()
		{
			foreach (SRecord rec in recs)
			{
				Console.WriteLine(String.Format("Type {0}, Address 0x{1:x}, Length {2} ", rec.RecordType, rec.MemoryAddress, rec.DataByteCount));
			}
		}

		/// <summary>
		/// Creates and writes a file containing S1 records.
		/// </summary>
		/// <param name="filepath"></param>
		public void WriteS1File(string filepath)
		{
			TextWriter FileWriter;

			// Create a new stream to write to the file.
			FileWriter = new StreamWriter(filepath);

			// Write records to the file
			foreach (SRecord rec in recs)
			{
				// Only S1, S2 and S3 data records are written; header, count and termination
				// records are dropped.
				if (rec.RecordType == 1 || rec.RecordType == 2 || rec.RecordType == 3)
				{
					string rec_string = rec.MakeS1String();
					FileWriter.WriteLine(rec_string);
				}
			}

			FileWriter.Close();
		}

		/// <summary>
		/// Public method to return the lowest address of any record in the file.
		/// </summary>
		/// <returns></returns>
		public UInt32 GetLowestAddress()
		{
			// Stays 0 when the list holds no data records, which is indistinguishable from a real
			// lowest address of 0.
			UInt32 lowest = 0;
			bool bFirstRecordAddress = false;
			foreach (SRecord rec in recs)
			{
				if (rec.RecordType == 1 || rec.RecordType == 2 || rec.RecordType == 3)
				{
					if (bFirstRecordAddress)
					{
						if (rec.MemoryAddress < lowest)
							lowest = rec.MemoryAddress;
					}
					else
					{
						lowest = rec.MemoryAddress;
						bFirstRecordAddress = true;
					}
				}
			}
			return lowest;
		}

		/// <summary>
		/// Public method to return the highest address of any record in the file.
		/// </summary>
		/// <returns></returns>
		public UInt32 GetHighestAddress()
		{
			UInt32 highest = 0;
			bool bFirstRecordAddress = false;
			foreach (SRecord rec in recs)
			{
				if (rec.RecordType == 1 || rec.RecordType == 2 || rec.RecordType == 3)
				{
					if (bFirstRecordAddress)
					{
						// The end address is inclusive: a 16 byte record at 0x1000 ends at 0x100F.
						if (rec.MemoryAddress + rec.DataByteCount - 1 > highest)
							highest = (UInt32)(rec.MemoryAddress + rec.DataByteCount - 1);
					}
					else
					{
						highest = (UInt32)(rec.MemoryAddress + rec.DataByteCount - 1);
						bFirstRecordAddress = true;
					}
				}
			}
			return highest;
		}

		public UInt32 GetDataByteCount()
		{
			UInt32 byteCount = 0;
			foreach (SRecord rec in recs)
			{
				if (rec.RecordType == 1 || rec.RecordType == 2 || rec.RecordType == 3)
				{
					byteCount += (UInt32)rec.DataByteCount;
				}
			}
			return byteCount;
		}

		public int GetNumberOfRecords()
		{
			return recs.Count;
		}

		public void GetRecord(int Index, out UInt32 address, out byte[] data)
		{
			address = recs[Index].MemoryAddress;
			data = recs[Index].DataBytes;
		}

		/// <summary>
		/// Public method to retrieve a user-specified number of bytes beginning at a selected address.
		/// </summary>
		/// <param name="address"></param>
		/// <param name="Size"></param>
		/// <param name="aData"></param>
		/// <returns></returns>
		public bool GetDatabytesAt(UInt32 address, int Size, out byte[] aData)
		{
			// Reads across consecutive records in list order, so the list must be sorted for a
			// span that crosses records to be found.
			aData = new byte[Size];
			int count = 0;
			foreach (SRecord rec in recs)
			{
				if (rec.RecordType == 1 || rec.RecordType == 2 || rec.RecordType == 3)
				{
					// A gap between records ends the copy early, and the method returns false with
					// a partly filled buffer.
					if (address >= rec.MemoryAddress && address < rec.MemoryAddress + rec.DataByteCount)
					{
						// record contains the requested start address
						int nCopyLen = Math.Min((int)(rec.MemoryAddress + rec.DataByteCount - address), Size);
						Array.Copy(rec.DataBytes, address - rec.MemoryAddress, aData, count, nCopyLen);
						address += (UInt32)nCopyLen;
						count += nCopyLen;
						Size -= nCopyLen;
						if (Size == 0)
							return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Merges contiguous records into blocks whose hex text length is at most recordSize
		/// characters, which is two characters per byte. Gaps are filled with 'F' characters, as
		/// 0xFF bytes, when the result still fits.
		/// </summary>
		public List<SRecord> BuildNewTransferRecords(int recordSize)
		{
			List<SRecord> recs2 = new List<SRecord>();
			SRecord newrec = null;
			UInt32 nrecAddress = 0;
			UInt32 nrecBaseAddress = 0;
			int nrecByteCount = 0;
			int nSearch = 1;
			string mergedRecs = "";
			int recNum = 0;
			int nPadCount = 0;
			foreach (SRecord rec in recs)
			{
				// Skip records other than data records.
				if (rec.RecordType == 1 || rec.RecordType == 2 || rec.RecordType == 3)
				{
					if (nSearch == 1)
					{
						// No sequencing active, initiate sequencing with this record
						nrecBaseAddress = rec.MemoryAddress;
						nrecAddress = rec.MemoryAddress;
						nrecByteCount = rec.DataByteCount;
						// Data holds hex text, so lengths in this method are counted in
						// characters, not bytes.
						mergedRecs = rec.Data;
						nSearch++;
					}
					else if (rec.MemoryAddress == nrecAddress + nrecByteCount)
					{
						// This record immediately follows the previous record
						if ((mergedRecs + rec.Data).Length <= recordSize)
						{
							// the data will fit.  Continue the merge.
							mergedRecs = mergedRecs + rec.Data;
							mergedRecs.Trim();
							nrecAddress = rec.MemoryAddress;
							nrecByteCount = rec.DataByteCount;
							nSearch++;
						}
						else
						{
							mergedRecs.Trim();
							newrec = new SRecord();
							newrec.RecordType = 1;
							newrec.InputFileIndex = recNum;
							newrec.MemoryAddress = nrecBaseAddress;
							newrec.Data = mergedRecs;
							newrec.StartCode = "S";
							newrec.DataByteCount = mergedRecs.Length / 2;
							recs2.Add(newrec);
							recNum++;
							nSearch++;

							// Start a new merge
							mergedRecs = rec.Data;
							nrecBaseAddress = rec.MemoryAddress;
							nrecAddress = rec.MemoryAddress;
							nrecByteCount = rec.DataByteCount;
						}
					}
					else
					{
						// This record is not contiguous with the previous record
						nPadCount = (int)(rec.MemoryAddress - (nrecAddress + nrecByteCount));
						// A gap of 3 bytes, from 0x1010 to 0x1013, becomes 6 'F' characters.
						nPadCount *= 2;   // Padding is counted in number of nibbles for address calculations
						// padded characters to contiguous record.
						if ((mergedRecs + rec.Data).Length + nPadCount <= recordSize)
						{
							mergedRecs = PadRecord(mergedRecs, nPadCount);
							mergedRecs = mergedRecs + rec.Data;

							nrecAddress = rec.MemoryAddress;
							nrecByteCount = rec.DataByteCount;
							nSearch++;
							// Adds to the instance counter on every call, so repeated builds keep
							// accumulating.
							padCount += nPadCount;
						}
						else
						{
							mergedRecs.Trim();
							newrec = new SRecord();
							newrec.RecordType = 1;
							newrec.InputFileIndex = recNum;
							newrec.MemoryAddress = nrecBaseAddress;
							newrec.Data = mergedRecs;
							newrec.StartCode = "S";
							newrec.DataByteCount = mergedRecs.Length / 2;
							recs2.Add(newrec);
							recNum++;
							nSearch++;

							// Start a new merge
							mergedRecs = rec.Data;
							nrecBaseAddress = rec.MemoryAddress;
							nrecAddress = rec.MemoryAddress;
							nrecByteCount = rec.DataByteCount;
						}
					}
				}
			}

			// Always appends a final block, even when no data record was seen, in which case it
			// holds an empty payload at address 0.
			newrec = new SRecord();
			newrec.RecordType = 1;
			newrec.InputFileIndex = recNum;
			newrec.MemoryAddress = nrecBaseAddress;
			newrec.Data = mergedRecs;
			newrec.StartCode = "S";
			newrec.DataByteCount = (mergedRecs.Length) / 2;
			recs2.Add(newrec);
			return recs2;
		}

		/// <summary>
		/// Cuts blocks of exactly recordSize bytes, splitting a record when needed, and starts a
		/// new block at each gap without padding. recordSize is counted in bytes here.
		/// </summary>
		public List<SRecord> BuildNewTransferRecords2(int recordSize)
		{
			List<SRecord> recs2 = new List<SRecord>();
			SRecord newrec = null;
			UInt32 nrecAddress = 0;
			int nrecByteCount = 0;
			int nSearch = 1;
			string mergedRecs = "";
			int recNum = 0;
			foreach (SRecord rec in recs)
			{
				// Skip records other than data records.
				if (rec.RecordType == 1 || rec.RecordType == 2 || rec.RecordType == 3)
				{
					if (nSearch == 1)
					{
						// No sequencing active, initiate sequencing with this record
						nrecAddress = rec.MemoryAddress;
						nrecByteCount = rec.DataByteCount;
						mergedRecs = rec.Data;
						nSearch++;
					}
					else if (rec.MemoryAddress == nrecAddress + nrecByteCount)
					{
						// This record immediately follows the previous record
						if (nrecByteCount + rec.DataByteCount <= recordSize)
						{
							// the data will fit.  Continue the merge.
							mergedRecs = mergedRecs + rec.Data;
							mergedRecs.Trim();
							nrecByteCount = nrecByteCount + rec.DataByteCount;
							nSearch++;
						}
						else
						{
							// With 60 bytes already merged, recordSize 64 and an incoming 16 byte
							// record, 4 bytes (8 hex characters) fill this block and the remaining
							// 12 start the next one at the record address plus 4.
							int truncate = recordSize - nrecByteCount;
							mergedRecs = mergedRecs + rec.Data.Substring(0, truncate * 2);
							mergedRecs.Trim();
							nrecByteCount = nrecByteCount + truncate;
							nSearch++;
							newrec = new SRecord();
							newrec.RecordType = 1;
							newrec.InputFileIndex = recNum;
							newrec.MemoryAddress = nrecAddress;
							newrec.Data = mergedRecs;
							newrec.StartCode = "S";
							newrec.DataByteCount = nrecByteCount;
							recs2.Add(newrec);
							recNum++;
							nSearch++;

							// Start a new merge with current record
							mergedRecs = rec.Data.Substring(truncate * 2);
							// The remainder of a split record begins 'truncate' bytes into it.
							nrecAddress = rec.MemoryAddress + (UInt32)truncate;
							nrecByteCount = rec.DataByteCount - truncate;
						}
					}
					else
					{
						newrec = new SRecord();
						newrec.RecordType = 1;
						newrec.InputFileIndex = recNum;
						newrec.MemoryAddress = nrecAddress;
						newrec.Data = mergedRecs;
						newrec.StartCode = "S";
						newrec.DataByteCount = nrecByteCount;
						recs2.Add(newrec);
						recNum++;
						nSearch++;
						mergedRecs = rec.Data;
						nrecAddress = rec.MemoryAddress;
						nrecByteCount = rec.DataByteCount;
					}
				}
			}

			newrec = new SRecord();
			newrec.RecordType = 1;
			newrec.InputFileIndex = recNum;
			newrec.MemoryAddress = nrecAddress;
			newrec.Data = mergedRecs;
			newrec.StartCode = "S";
			// Derives the count from the text length, which matches nrecByteCount when each
			// character pair is one byte.
			newrec.DataByteCount = (mergedRecs.Length) / 2;
			recs2.Add(newrec);
			return recs2;
		}

		/// <summary>
		/// Indicates that the records, when concatenated, are monotonically increasing.
		/// I.e.  rec0.address< rec1.address < rec2.adress ... 
		/// </summary>
		/// <returns></returns>
		public bool ValidateContinuity()
		{
			UInt32 nrecAddress = 0;
			int nrecByteCount = 0;
			int nSearch = 1;
			foreach (SRecord rec in recs)
			{
				// Skip records other than data records.
				if (rec.RecordType == 1 || rec.RecordType == 2 || rec.RecordType == 3)
				{
					if (nSearch == 1)
					{
						// No sequencing active, initiate sequencing with this record
						nrecAddress = rec.MemoryAddress;
						nrecByteCount = rec.DataByteCount;
						nSearch++;
					}
					else if (rec.MemoryAddress >= nrecAddress + nrecByteCount)
					{
						// This record starts at or after the end of the previous record
						nrecAddress = rec.MemoryAddress;
						nrecByteCount = rec.DataByteCount;
					}
					else
					{
						return false;
					}
				}
			}
			return true;
		}

		private void LoadRecords(string filePath)
		{
			FileStream fstr = null;
			StreamReader sr = null;
			SRecord rec = null;
			int recordIndex = 0;

			try
			{
				// Wipe out any previous file load before loading new file
				if (recs != null)
					recs = null;
				// A failed load leaves the list holding only the lines read before the failure.
				recs = new List<SRecord>();

				fstr = File.OpenRead(filePath);
				sr = new StreamReader(fstr);

				// Read until EOF and add all S-Records into the Records list
				while (!sr.EndOfStream)
				{
					// Each line becomes one record, so a blank line is also passed to the record
					// parser.
					rec = new SRecord(sr.ReadLine());
					rec.InputFileIndex = recordIndex;
					recs.Add(rec);
					++recordIndex;
				}
				fstr.Close();
				fstr = null;
				sr.Close();
				sr = null;
			}
			catch (Exception e1)
			{
				// If there were streams open, shut them down
				if (fstr != null)
				{
					fstr.Close();
					fstr = null;
				}

				if (sr != null)
				{
					sr.Close();
					sr = null;
				}
				// Wraps the error with the method name and keeps the cause as the inner exception.
				throw new Exception("SRecordManager.LoadRecords: " + e1.Message, e1);
			}
		}

		private string PadRecord(string record, int length)
		{
			for (int i = 0; i < length; ++i)
				record += "F";
			return record;
		}

	}
}
