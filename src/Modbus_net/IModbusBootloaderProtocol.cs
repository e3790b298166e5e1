/*
 * Builds bootloader requests that all share one Modbus function code and checks the replies. Each
 * public method writes the device address, function code 0x48 and a subcommand byte into a
 * 256-byte buffer, adding arguments for some commands. It passes the buffer to the base class's
 * ProtocolSendReceive along with the expected reply length. A SUCCESS result becomes
 * RESPONSEFORMATERROR when the reply's length is wrong or its byte at index 2 does not echo the
 * subcommand. Every method passes its final result to AdjustResultCounters before returning it,
 * and the calls share no state beyond the fixed function code field.
 */
using System;
using System.Linq;

namespace Modbus_net
{
    public abstract class IModbusBootloaderProtocol : IModbusProtocol
    {
        /// <summary>
        /// Each value goes into the third byte of a request, and the reply must echo it at index 2
        /// to be accepted.
        /// </summary>
        public enum Subcommand
        {
            RESET=0x28,
            GETINFO = 0x29, 
            SELECT = 0x2A,
            PROGRAMBLOCK = 0x2B,
            PROGRAMEND = 0x2C,
            GETVALID = 0x2D,
            STARTAPP = 0x2E
        }
        /// <summary>
        /// Sent as the second byte of every request; nothing in the class changes it.
        /// </summary>
        private byte BootloaderFunctioncode = 0x48;

        public IModbusBootloaderProtocol(ICommChannel transportChannel) : base(transportChannel) { }

        //   Bootloader commands sent with main command 48
        //  28      Reset
        //  29		Get info;  +per invocation info 
        //  2A      Select zone + invalidate
        //  2B      ProgramBlock
        //  2C		ProgramEnd
        //  2D		GetValid
        //  2E      JumpToApp

        //  Response identical to command.

        // Reset and get device state.
        // Requires Secure mode
        // Response ONLY if in Secure Validation mode, and is same as request.
        public IModbusProtocol.Result BootloaderReset(byte address)
        { 
            // send bootloader command: $DE, $48, 0x28, check, check
            byte[] buffer = new byte[256];
            // buflen is both the next write index and the request length handed to the send call;
            // here it ends at 3.
            int buflen = 0;
            buffer[buflen++] = address;
            buffer[buflen++] = BootloaderFunctioncode;
            buffer[buflen++] = (byte)Subcommand.RESET;
            byte[] response;
            // Passed to ProtocolSendReceive as the expected reply length and reused in the check
            // below.
            int resplen = 3;
            IModbusProtocol.Result result = this.ProtocolSendReceive(buffer, buflen, out response, resplen);
            if (result == Result.SUCCESS)
            {
                // Requires an exact match: a 3-byte reply with 0x28 at index 2 passes, while 2 or
                // 4 bytes fails. Index 2 is read only after the length test shows three bytes
                // exist.
                if (response.Length != resplen || response[2]!=buffer[2])
                    result = Result.RESPONSEFORMATERROR;
            }
            // Runs for every outcome, including failures reported by the transport.
            AdjustResultCounters(result);
            return result;
        }


        // Get current info from device.
        // Response arguments do not get changed unless the responses are properly sized and from the right device.
        // So be sure to initialize the arguments - the're also used to pass cached values if needed.
        public IModbusProtocol.Result BootloaderGetInfo(byte address, ref UInt16 BootloaderSignature, ref UInt16[] BootloaderVersion, ref byte AppIsValid,ref UInt16[] AppVersion, ref byte ExternEepromIsValid)
        {
            byte[] buffer = new byte[256];
            int buflen = 0;
            buffer[buflen++] = address;
            buffer[buflen++] = BootloaderFunctioncode;
            buffer[buflen++] = (byte)Subcommand.GETINFO;
            byte[] response;
            // Unlike the other commands, only a minimum length is checked here, so a longer reply
            // is accepted and its extra bytes are ignored.
            int resplen = 22;
            IModbusProtocol.Result result = this.ProtocolSendReceive(buffer, buflen, out response, resplen);
            if (result == Result.SUCCESS)
            {
                // When this check fails, no ref argument is written, so values the caller set
                // beforehand are kept.
                if (response.Length >= resplen && response[2]==buffer[2])
                {
                    // BitConverter reads in host byte order; on a little-endian host, bytes 4 and
                    // 5 become the low and high bytes. Byte 3 is skipped.
                    BootloaderSignature = System.BitConverter.ToUInt16(response, 4);
                    // BootloaderVersion needs at least 3 elements and AppVersion at least 4. A
                    // shorter array throws partway through, after BootloaderSignature and any
                    // earlier elements have already been written.
                    BootloaderVersion[0] = System.BitConverter.ToUInt16(response, 6);
                    BootloaderVersion[1] = System.BitConverter.ToUInt16(response, 8);
                    BootloaderVersion[2] = System.BitConverter.ToUInt16(response, 10);
                    AppIsValid = response[12];
                    ExternEepromIsValid = response[13];
                    AppVersion[0] = System.BitConverter.ToUInt16(response, 14);
                    AppVersion[1] = System.BitConverter.ToUInt16(response, 16);
                    AppVersion[2] = System.BitConverter.ToUInt16(response, 18);
                    AppVersion[3] = System.BitConverter.ToUInt16(response, 20);
                }
                else
                    result = Result.RESPONSEFORMATERROR;
            }
            AdjustResultCounters(result);
            return result;
        }

        // Select flash zone and invalidate
        public IModbusProtocol.Result BootloaderSelect(byte address, byte zone, byte invalidate)
        {
            byte[] buffer = new byte[256];
            int buflen = 0;
            buffer[buflen++] = address;
            buffer[buflen++] = BootloaderFunctioncode;
            buffer[buflen++] = (byte)Subcommand.SELECT;
            buffer[buflen++] = zone;
            // Only the lowest bit of invalidate is sent: 3 becomes 1 and 2 becomes 0.
            buffer[buflen++] = (byte)(invalidate & 0x01);
            byte[] response;
            int resplen = 3;
            IModbusProtocol.Result result = this.ProtocolSendReceive(buffer, buflen, out response, resplen);
            if (result == Result.SUCCESS)
            {
                if (response.Length!=resplen || response[2]!=buffer[2])
                    result = Result.RESPONSEFORMATERROR;
            }
            AdjustResultCounters(result);
            return result;
        }

        // Program a block of bytes
        public IModbusProtocol.Result BootloaderProgramBlock(byte address, UInt32 TargetAddress, byte[] data)
        {
            byte[] buffer = new byte[256];
            int buflen = 0;
            buffer[buflen++] = address;
            buffer[buflen++] = BootloaderFunctioncode;
            buffer[buflen++] = (byte)Subcommand.PROGRAMBLOCK;
            // The address is written low byte first: 0x00012345 becomes bytes 45 23 01 00 at
            // offsets 3 to 6.
            buffer[buflen++] = (byte)(TargetAddress & 0xFF);
            buffer[buflen++] = (byte)((TargetAddress >> 8) & 0xFF);
            buffer[buflen++] = (byte)((TargetAddress >> 16) & 0xFF);
            buffer[buflen++] = (byte)((TargetAddress >> 24) & 0xFF);
            // The length byte keeps only the low 8 bits. With 8 header bytes, at most 248 data
            // bytes fit in the 256-byte buffer; a larger array makes Array.Copy throw.
            buffer[buflen++] = (byte)(data.Length);
            System.Array.Copy(data, 0, buffer, buflen, data.Length);
            buflen += data.Length;
            byte[] response;
            int resplen = 3;
            IModbusProtocol.Result result = this.ProtocolSendReceive(buffer, buflen, out response, resplen);
            if (result == Result.SUCCESS)
            {
                if (response.Length != resplen || response[2]!=buffer[2])
                    result = Result.RESPONSEFORMATERROR;
            }
            AdjustResultCounters(result);
            return result;
        }

        // Get Valid response value
        public IModbusProtocol.Result BootloaderGetValid(byte address, ref byte valid)
        {
            byte[] buffer = new byte[256];
            int buflen = 0;
            buffer[buflen++] = address;
            buffer[buflen++] = BootloaderFunctioncode;
            buffer[buflen++] = (byte)Subcommand.GETVALID;
            byte[] response;
            // The reply carries the validity flag at index 4, so at least 5 bytes are needed.
            int resplen = 5;
            IModbusProtocol.Result result = this.ProtocolSendReceive(buffer, buflen, out response, resplen);
            if (result == Result.SUCCESS)
            {
                // valid is written only when the reply passes this check; otherwise it keeps its
                // caller-supplied value.
                if (response.Length >= resplen && response[2] == buffer[2])
                    valid = response[4];
                else
                    result = Result.RESPONSEFORMATERROR;
            }
            AdjustResultCounters(result);
            return result;
        }

        // Program to the end of the programming record with no data, closing out the transaction.
        public IModbusProtocol.Result BootloaderProgramEnd(byte address)
        {
            byte[] buffer = new byte[256];
            int buflen = 0;
            buffer[buflen++] = address;
            buffer[buflen++] = BootloaderFunctioncode;
            // PROGRAMEND carries no arguments, only the three-byte header.
            buffer[buflen++] = (byte)Subcommand.PROGRAMEND;
            byte[] response;
            int resplen = 3;
            IModbusProtocol.Result result = this.ProtocolSendReceive(buffer, buflen, out response, resplen);
            if (result == Result.SUCCESS)
            {
                if (response.Length != resplen || response[2]!=buffer[2])
                    result = Result.RESPONSEFORMATERROR;
            }
            AdjustResultCounters(result);
            return result;
        }

        // Exit Bootloader and jump to the application
        public IModbusProtocol.Result BootloaderStartApp(byte address)
        {
            byte[] buffer = new byte[256];
            int buflen = 0;
            buffer[buflen++] = address;
            buffer[buflen++] = BootloaderFunctioncode;
            // Uses the same argument-free three-byte frame and exact three-byte echo check as
            // Reset.
            buffer[buflen++] = (byte)Subcommand.STARTAPP;
            byte[] response;
            int resplen = 3;
            IModbusProtocol.Result result = this.ProtocolSendReceive(buffer, buflen, out response, resplen);
            if (result == Result.SUCCESS)
            {
                if (response.Length != resplen || response[2]!=buffer[2])
                    result = Result.RESPONSEFORMATERROR;
            }
            AdjustResultCounters(result);
            return result;
        }

    }
}
