using System;
using System.Collections.Generic;

namespace Modloader
{
    /// <summary>
    /// Holds one S-record file, cut into blocks of ProgramBlocksize bytes for download, with its
    /// trailing checksum.
    /// </summary>
    class DataFile
    {
        protected ConsolelogSpace.Consolelog output;
        protected SRecord.SRecordManager fileData;

        string filePath;
        int programBlocksize;
        bool isPresent;

        uint checksumOffset;

        public string FilePath
        {
            get { return this.filePath; }
            set
            {
                this.filePath = value; 
                // Any assignment, even null, marks the file as specified.
                this.isPresent=true;
            }
        }

        public uint ChecksumOffset
        {
            get { return this.checksumOffset; }
            set { this.checksumOffset = value; }
        }

        public int ProgramBlocksize
        {
            get { return this.programBlocksize; }
            set { this.programBlocksize = value; }
        }

        public DataFile(ConsolelogSpace.Consolelog Output)
        {
            this.output = Output;
            this.isPresent=false;
            this.checksumOffset = 0;
            fileData=new SRecord.SRecordManager();
        }

        /// <summary>
        /// Returns if a file has been specified.
        /// </summary>
        /// <returns></returns>
        public bool IsPresent()
        {
            return this.isPresent;
        }

        /// <summary>
        /// Load the file identified by this.FilePath into the reprogramming tool via 
        /// the SRecord manager.
        /// </summary>
        /// <returns>Success if the file is successfully validated.</returns>
        public ExitCode loadFile()
        {
            try
            {
                fileData.Load(this.FilePath);
            }
            catch (Exception e)
            {
                output.Line(e.Message);
                return ExitCode.SRecordFileError;
            }

            // Order is checked before and after regrouping, since regrouping relies on ascending
            // addresses and must keep that order.
            if (!fileData.ValidateContinuity())
            {
                output.Line("ERROR: The new file data records are not in strictly ascending address order!");
                return ExitCode.SRecordFileError;
            }

            // Virtually rearrange the S-Records from the file to guarantee that all transmitted S-Record messages
            // have the program block size.
            List<SRecord.SRecord> newSRecords = fileData.BuildNewTransferRecords2(this.ProgramBlocksize);
            fileData.Records = newSRecords;

            if (!fileData.ValidateContinuity())
            {
                output.Line("ERROR: The new file data records are not in strictly ascending address order!");
                return ExitCode.SRecordFileError;
            }

            return ExitCode.Success;
        }

        /// <summary>
        /// Test the checksum within a loaded file.
        /// </summary>
        /// <returns>Success if the checksum in the file is valid.</returns>
        public ExitCode verifyChecksum()
        {
            if (TestChecksum())
            {
                output.LineToFile("New file checksum: okay");
                return ExitCode.Success;
            }
            else
            {
                output.Line("ERROR: New file checksum is incorrect!");
                return ExitCode.SRecordFileError;
            }
        }

        /// <summary>
        /// Return the number of valid S-records identified in a loaded file.
        /// </summary>
        /// <returns>The number of S-records in the data file.</returns>
        public int GetNumberOfRecords()
        {
            return fileData.GetNumberOfRecords();
        }

        /// <summary>
        /// Provide the Download routine with a trasmittable data record, properly
        /// formatted for transmission, from a loaded file.
        /// </summary>
        /// <param name="Index">Index number of the S-record to retrieve from the loaded file.</param>
        /// <param name="address">The base address the S-record is intended for.</param>
        /// <param name="data">Array of data to send.</param>
        public void GetRecord(int Index, out UInt32 address, out byte[] data)
        {
            fileData.GetRecord(Index, out address, out data);
        }

        /// <summary>
        /// Evaluate the checksum within the loaded file.
        /// </summary>
        /// <returns>True if the calculated checksum matches the value within the file.</returns>
        bool TestChecksum()
        {
            // The sum starts from 0xA5 and wraps at 16 bits. For example, data bytes 0x01 and 0x02
            // give 0xA8.
            UInt16 calculatedChecksum = 0xA5;
            bool success = true;

            /* Determine the index of the block containing the checksum */
            int blockIndex = (int)(this.checksumOffset) / this.programBlocksize;

            for (int i = blockIndex; i < fileData.GetNumberOfRecords(); i++)
            {
                byte[] data;
                UInt32 address;

                // Extract the data and address from the next record
                fileData.GetRecord(i, out address, out data);

                int startIndex = 0;
                int endIndex = data.Length;
                bool isFinalData = false;
                // When the data length leaves one byte in the last block, one checksum byte ends
                // the next-to-last record and the other fills the last, so summing stops here
                // without its final byte.
                if ((fileData.GetDataByteCount() % this.programBlocksize) == 1 && i == (fileData.GetNumberOfRecords() - 2))
                {
                    endIndex = data.Length - 1;
                    isFinalData = true;
                }
                else if (i == (fileData.GetNumberOfRecords() - 1))
                {
                    // Otherwise both checksum bytes are the last two bytes of the final record and
                    // are left out of the sum.
                    endIndex = data.Length - 2;
                }
                else
                {
                    endIndex = data.Length;
                }
                if (i == blockIndex)
                {
                    startIndex = (int)(this.checksumOffset % this.programBlocksize);
                }

                // Add all non-checksum bytes to the new checksum value.
                for (int j = startIndex; j < endIndex; j++)
                {
                    calculatedChecksum += data[j];
                }
                if (isFinalData)
                {
                    break;
                }
            }

            byte[] checksumBuffer;
            // The stored checksum is the 16-bit value ending at the highest address, read in host
            // byte order.
            success = fileData.GetDatabytesAt(fileData.GetHighestAddress() - 0x01, 2, out checksumBuffer);
            if (success)
            {
                UInt16 fileChecksum = BitConverter.ToUInt16(checksumBuffer, 0);
                success = fileChecksum == calculatedChecksum;
            }

            return success;
        }
    }
}
