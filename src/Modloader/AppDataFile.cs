/*
 * Reads an application signature and version number from fixed addresses in a loaded S-record
 * image and reports them through the shared log. verifyApp needs DataFile's loadFile to have run
 * first. It reads the signature, then the version, and returns SRecordFileError at the first read
 * that fails.
 */
using System;

namespace Modloader
{
    class AppDataFile : DataFile
    {
        public VersionInfo fileAppVersion;
        public UInt16 FileAppSignature
        {
            get { return this.fileAppSignature;  }
            set { this.fileAppSignature = value; }
        }
        UInt16 fileAppSignature;

        public AppDataFile(ConsolelogSpace.Consolelog output)
            : base(output)
        {
            this.fileAppVersion.Major = 0;
            this.fileAppVersion.Minor = 0;
            this.fileAppVersion.Revision = 0;
        }

        public ExitCode verifyApp()
        {
            // Cleared first, so a failed read leaves 0 rather than a value from an earlier call.
            this.FileAppSignature = 0;
            if (GetAppfileSignature())
            {
                output.LineToFile("New file signature: " + this.FileAppSignature.ToString("X"));
            }
            else
            {
                output.Line("ERROR: Can't read file signature!");
                return ExitCode.SRecordFileError;
            }


            if (GetAppfileVersionInfo())
            {
                output.LineToFile("New file version: " + FormatAppVersionString(
                    this.fileAppVersion.Major, this.fileAppVersion.Minor, 
                    this.fileAppVersion.Revision, this.fileAppVersion.Build));
	        }
            else
            {
                output.Line("ERROR: Can't read file version info!");
                return ExitCode.SRecordFileError;
            }

            return ExitCode.Success;
        }

        public string FormatAppVersionString(int Major, int Minor, int Revision, int Build)
        {
            return "" + Major + "." + Minor.ToString("00") + "." + Revision.ToString("00") + "." + Build.ToString("00");
        }

        bool GetAppfileSignature()
        {
            byte[] buffer;
            bool success = fileData.GetDatabytesAt(0x00000100, 2, out buffer);
            if (success)
            {
                this.FileAppSignature = BitConverter.ToUInt16(buffer, 0);
            }
            return success;
        }

        bool GetAppfileVersionInfo()
        {
            byte[] buffer;
            // The eight bytes after the signature hold four 16-bit fields, Major, Minor, Revision
            // and Build, which BitConverter decodes in the machine's byte order.
            bool success = fileData.GetDatabytesAt(0x00000102, 8, out buffer);
            if (success)
            {
                this.fileAppVersion.Major = BitConverter.ToUInt16(buffer, 0);
                this.fileAppVersion.Minor = BitConverter.ToUInt16(buffer, 2);
                this.fileAppVersion.Revision = BitConverter.ToUInt16(buffer, 4);
                this.fileAppVersion.Build = BitConverter.ToUInt16(buffer, 6);
            }
            return success;
        }
    }
}
