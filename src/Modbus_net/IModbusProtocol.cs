/*
 * Builds Modbus request messages (address, function code, then big-endian fields) for coil and
 * register reads and for register writes. It passes each one to the abstract ProtocolSendReceive,
 * which a transport-specific subclass implements, then checks the returned message's length and
 * echoed fields and unpacks the data. The protected helpers give subclasses a common path to the
 * channel: call PrepareTransportLayer first (reopen if allowed, flush, set the write timeout),
 * then write, set the read timeout and read. Each public request that gets past its argument check
 * hands its final Result to AdjustResultCounters. DetermineModbusResponseLengthFromQuery lets
 * SendQuery forward raw queries without the caller supplying a response length.
 */
using System;
using System.Linq;

namespace Modbus_net
{
    // Generic Modbus query class

    public abstract class IModbusProtocol
    {
        /// <summary>
        /// Values 1 to 11 match Modbus exception codes, so a subclass can cast the device's
        /// exception byte straight to Result. Code 9 has no member, so a device that returns it
        /// yields an unnamed value, which GetResultText reports by number. Values from 0x12C up are
        /// outcomes decided locally and sit above any single byte, which is what
        /// IsExceptionResponse relies on.
        /// </summary>
        public enum Result
        {
            /// <summary>
            /// Zero is the only success value; the request methods only unpack data when the
            /// exchange returns this.
            /// </summary>
            SUCCESS = 0,

            // Modbus protocol negative acknowledgements
            ILLEGALFUNCTION = 1,
            ILLEGALADDRESS = 2,
            ILLEGALDATAVALUE = 3,
            SLAVEDEVICEFAILURE = 4,
            ACKFORLONGDURATION = 5,
            SLAVEDEVICEBUSY = 6,
            NEGATIVEACK = 7,
            MEMORYPARITYERROR = 8,
            GATEWAYPATHUNAVAILABLE = 10,
            GATEWAYTARGETDEVICEFAILEDTORESPOND = 11,
            /// <summary>
            /// First local outcome. The TCP subclass returns it when not a single header byte
            /// arrived before the read failed.
            /// </summary>
            NORESPONSE = 0x12c,

            RESPONSEFORMATERROR = 0x12D,
            RESPONSECRCERROR = 0x12E,
            RESPONSEMBAPHEADERERROR = 0x12F,
            ONEWIREECHOERROR = 0x130,
            CHANNELNOTOPEN = 0x131,
            UNSUPPORTED = 0x132,
            INVALIDARGUMENT = 0x133,
        }


        // Transport mechanism for protocol
        
        protected ICommChannel mTransport;


        // Constructor function for the query object

        public IModbusProtocol( ICommChannel transportChannel )
        {
            // Store the transport
            mTransport = transportChannel;

            // Default the timeouts
            ConnectTimeout = 5000u;
            // The TCP subclass passes ResponseTimeout to SetReadTimeout before reading a reply,
            // and PrepareTransportLayer uses it as the write timeout.
            ResponseTimeout = 1000u;
            // Kept only as a default here; nothing in these files reads it.
            EndOfMessageTimeout = 100u;
            // The TCP subclass stops retrying once its attempt count reaches Tries, so 3 means at
            // most three sends per request.
            Tries = 3u;
        }


        /// <summary>
        /// Reads the channel's state on each call, so it shows a reopen done inside
        /// PrepareTransportLayer.
        /// </summary>
        public bool IsOpen { get { return mTransport.IsOpen; } }
        public bool OneWireEchoSuppression { get; set; }
            



        // Properties to handle timeouts

        public uint ConnectTimeout { get; set; }
        /// <summary>
        /// One value governs both directions: PrepareTransportLayer copies it to the channel's
        /// write timeout, and subclasses pass it to SetReadTimeout.
        /// </summary>
        public uint ResponseTimeout { get; set; }
        /// <summary>
        /// A value of 0 still allows one attempt in the TCP subclass, because its do-while loop
        /// sends before it tests the count.
        /// </summary>
        public uint Tries { get; set; }
        
        // Setting EndOfMessageTimeout to zero causes the protocol to start using Tx callbacks instead of just doing a flat sleep
        public uint EndOfMessageTimeout { get; set; }


        // Support automatic reopen if a connection is lost; this is useful for TCP/IP and USB

        public bool ReconnectIfConnectionLost { get; set; }
        


        // Success counter

        public uint SuccessCount { get; private set; }
        /// <summary>
        /// Each counter below changes only through AdjustResultCounters, except TcpReconnectCount,
        /// which PrepareTransportLayer raises. Being uint, they wrap past their maximum in the
        /// default unchecked context.
        /// </summary>
        public uint NoResponseCount { get; private set; }
        public uint ResponseCrcErrorCount { get; private set; }
        public uint ResponseFormatErrorCount { get; private set; }
        public uint ResponseMBAPheaderErrorCount { get; private set; }
        /// <summary>
        /// Counts reopen attempts, not successful reopens, because it is raised before Reopen is
        /// called and whether or not Reopen throws.
        /// </summary>
        public uint TcpReconnectCount { get; private set; }
        public uint OneWireEchoErrorCount { get; private set; }
        public uint IllegalFuncExceptionCount { get; private set; }
        public uint IllegalAddressExceptionCount { get; private set; }
        public uint IllegalDataExceptionCount { get; private set; }
        public uint OtherExceptionCount { get; private set; }


        // Open and close

        public void Open()
        {
            // Copied on each Open, so changing ConnectTimeout after opening only affects the next
            // Open.
            mTransport.ConnectTimeout = ConnectTimeout;
            mTransport.Open();
        }

        public void Close()
        {
            mTransport.Close();
        }

        /// <summary>
        /// Zeroes every statistics counter; timeouts, Tries and the reconnect flag keep their
        /// values.
        /// </summary>
        public void ClearCounters()
        {
            SuccessCount = 0u;
            NoResponseCount = 0u;
            ResponseCrcErrorCount = 0u;
            ResponseFormatErrorCount = 0u;
            ResponseMBAPheaderErrorCount = 0u;
            TcpReconnectCount= 0u;
            OneWireEchoErrorCount = 0u;
            IllegalFuncExceptionCount= 0u;
            IllegalAddressExceptionCount= 0u;
            IllegalDataExceptionCount= 0u;
            OtherExceptionCount= 0u;
        }


        #region Protocol Specific Overrides

        // Implemented by the protocols

        protected abstract Result ProtocolSendReceive(byte[] query, int querylength, out byte[] response, int expectedresponselength);

        /// <summary>
        /// Subclasses call this before every exchange and turn a false return into CHANNELNOTOPEN.
        /// A reopen is tried only when both the channel and this object allow it. Any exception
        /// from Reopen is swallowed, so the second IsOpen check alone decides the outcome.
        /// </summary>
        protected bool PrepareTransportLayer()
        {
            // Check if the transport channel is open
            if (!mTransport.IsOpen)
            {
                if (mTransport.UseAutoReconnect && ReconnectIfConnectionLost)
                {
                    // Try and reopen it
                    TcpReconnectCount++;
                    // An empty catch, so a failed reopen simply leaves IsOpen false and the method
                    // returns false below.
                    try { mTransport.Reopen(); }
                    catch (Exception) { }
                }
                    // Check once more
                if (!mTransport.IsOpen)
                    return false;
            }

            // Flush any existing data
            mTransport.Flush();

            // Configure the timeout
            mTransport.WriteTimeout = ResponseTimeout;


            // Success
            return true;
        }


        // Write a buffer to the transport layer
        protected void WriteBufferToTransportLayer(byte[] buffer, int length)
        {
            // Always writes from index 0, so callers must put the frame at the start of the
            // buffer.
            mTransport.Write(buffer, 0, length);
        }

        // Set the channel read timeout
        protected void SetReadTimeout(uint value)
        {
            // Kept separate from the write timeout that PrepareTransportLayer sets, so a subclass
            // can apply a different read timeout before each stage of a reply.
            mTransport.ReadTimeout = value;
        }

        // Read a byte from the transport layer
        protected byte ReadByteFromTransportLayer()
        {
            // A fresh one-byte buffer per call; the count that Read returns is not checked.
            byte[] b = new byte[1];

            mTransport.Read(ref b, 0, 1);

            return b[0];
        }

        // Read a known quanity of data from the transport layer
        protected void ReadBytesFromTransportLayer(ref byte[] buffer, int start, int count, out int nread)
        {
            nread = 0;
            // Read may return fewer bytes than asked, so the loop keeps reading into the next free
            // slot until count bytes arrive. nread is an out parameter, so a caller that catches
            // the exception still sees how many bytes came in. The TCP subclass uses this to tell
            // no response (0) from a partial header.
            while (nread< count) {
                int chunksize = mTransport.Read(ref buffer, start + nread, count - nread);
                // A zero-byte read is taken as the end of input. Without this throw the loop would
                // spin forever on a silent channel.
                if (chunksize == 0) {
                    throw(new System.IO.IOException());
                }
                nread += chunksize;
            }
        }

        // Read all data from the transport layer
        protected ushort ReadBufferFromTransportLayer(ref byte[] buffer, int start, int maxSize)
        {
            // A single read with no loop: returns however many bytes the channel delivered, up to
            // maxSize.
            return mTransport.Read(ref buffer, start, maxSize);
        }


        /// <summary>
        /// CHANNELNOTOPEN, UNSUPPORTED, INVALIDARGUMENT and any unnamed code match no case and
        /// change no counter.
        /// </summary>
        protected void AdjustResultCounters( Result result )
        {
            switch( result )
            {
                case Result.SUCCESS:
                    SuccessCount++;
                    break;

                case Result.ILLEGALFUNCTION:
                    IllegalFuncExceptionCount++;
                    break;

                case Result.ILLEGALADDRESS:
                    IllegalAddressExceptionCount++;
                    break;

                case Result.ILLEGALDATAVALUE:
                    IllegalDataExceptionCount++;
                    break;

                // All Modbus exceptions other than 1 to 3 share a single counter.
                case Result.SLAVEDEVICEFAILURE:
                case Result.ACKFORLONGDURATION:
                case Result.SLAVEDEVICEBUSY:
                case Result.NEGATIVEACK:
                case Result.MEMORYPARITYERROR:
                case Result.GATEWAYPATHUNAVAILABLE:
                case Result.GATEWAYTARGETDEVICEFAILEDTORESPOND:
                    OtherExceptionCount++;
                    break;

                case Result.NORESPONSE:
                    NoResponseCount++;
                    break;

                case Result.RESPONSEFORMATERROR:
                    ResponseFormatErrorCount++;
                    break;

                case Result.RESPONSECRCERROR:
                    ResponseCrcErrorCount++;
                    break;
                    
                case Result.RESPONSEMBAPHEADERERROR:
                    ResponseMBAPheaderErrorCount++;
                    break;

                case Result.ONEWIREECHOERROR:
                    OneWireEchoErrorCount++;
                    break;
            }
        }
        #endregion


        #region Modbus Functions


        /// <summary>
        /// Request layout: address, function 0x01, start coil high and low, count high and low. The
        /// expected reply is address, function, byte count and one bit per coil packed into bytes.
        /// A count of 0 passes the check and expects a 3-byte reply whose byte count is 0.
        /// </summary>
        public Result ReadCoils(byte address, ushort startcoil, ushort coilcount, out byte[] values)
        {
            values = null;
            
            // The largest accepted count, 2000, needs (2000 + 7) / 8 = 250 data bytes, giving a
            // 253-byte reply.
            if (coilcount<= 2000)
            {
                byte[] buffer = new byte[256];
                int buflen = 0;
            
                buffer[buflen++] = address;
                buffer[buflen++] = 0x01;
                buffer[buflen++] = (byte)(startcoil >> 8);
                buffer[buflen++] = (byte)startcoil;
                buffer[buflen++] = (byte)(coilcount >> 8);
                buffer[buflen++] = (byte)coilcount;

            
                byte[] response;
                // Rounds up to whole bytes: 10 coils give (10 + 7) / 8 = 2 bytes, so resplen is 5.
                int bytecount= (coilcount + 7) / 8;
                int resplen = 3 + bytecount;
                Result result = ProtocolSendReceive(buffer, buflen, out response, resplen );
                if (result == Result.SUCCESS)
                {
                    // The length and the byte-count field must both match exactly. Otherwise
                    // values stays null and the exchange is counted as a format error rather than
                    // a success.
                    if ((response.Length == resplen) && (response[2] == bytecount))
                    {
                        values = new byte[bytecount];
                        Array.Copy(response, 3, values, 0, bytecount);
                    }
                    else
                        result = Result.RESPONSEFORMATERROR;
                }

                AdjustResultCounters(result);

                return result;
            }
            else
                return Result.INVALIDARGUMENT;
        }
        

        /// <summary>
        /// Function 0x04. The length test limits regcount to 125, because 3 + 250 + 2 = 255 still
        /// fits in 256 while 126 would give 257.
        /// </summary>
        public Result ReadInputRegisters(byte address, ushort startreg, ushort regcount, out short[] values)
        {
            values = null;

            if (3 + (regcount * 2) + 2 <= 256)
            {
                byte[] buffer = new byte[256];
                int buflen = 0;
            
                buffer[buflen++] = address;
                buffer[buflen++] = 0x4;
                buffer[buflen++] = (byte)(startreg >> 8);
                buffer[buflen++] = (byte)startreg;
                buffer[buflen++] = (byte)(regcount >> 8);
                buffer[buflen++] = (byte)regcount;

            
                byte[] response;
                // Two bytes per register: 10 registers give bytecount 20 and resplen 23.
                int bytecount= 2 * regcount;
                int resplen = 3 + bytecount;
                Result result = ProtocolSendReceive(buffer, buflen, out response, resplen );
                if (result == Result.SUCCESS)
                {
                    if ((response.Length == resplen) && (response[2] == bytecount))
                    {
                        values = new short[regcount];
                        for (uint reg = 0; reg< values.Length; reg++)
                        {
                            // Each register arrives high byte first. Bytes 0x12 and 0x34 give
                            // 0x1234. Bytes 0xFF and 0xFE give 0xFF, shifted to (short)0xFF00 =
                            // -256, plus 0xFE = -2, so values are signed.
                            values[reg] = response[3+2 * reg];
                            values[reg] <<= 8;
                            values[reg] += response[3+2 * reg + 1];
                        }
                    }
                    else
                        result = Result.RESPONSEFORMATERROR;
                }

                AdjustResultCounters(result);

                return result;
            }
            else
                return Result.INVALIDARGUMENT;
        }


        /// <summary>
        /// Same layout, limit and decoding as ReadInputRegisters; only the function code, 0x03,
        /// differs.
        /// </summary>
        public Result ReadHoldingRegisters(byte address, ushort startreg, ushort regcount, out short[] values)
        {
            values = null;

            if (3 + (regcount * 2) + 2 <= 256)
            {
                byte[] buffer = new byte[256];
                int buflen = 0;
            
                buffer[buflen++] = address;
                buffer[buflen++] = 0x3;
                buffer[buflen++] = (byte)(startreg >> 8);
                buffer[buflen++] = (byte)startreg;
                buffer[buflen++] = (byte)(regcount >> 8);
                buffer[buflen++] = (byte)regcount;

            
                byte[] response;
                int bytecount= 2 * regcount;
                int resplen = 3 + bytecount;
                Result result = ProtocolSendReceive(buffer, buflen, out response, resplen );
                if (result == Result.SUCCESS)
                {
                    if ((response.Length == resplen) && (response[2] == bytecount))
                    {
                        values = new short[regcount];
                        for (uint reg = 0; reg< values.Length; reg++)
                        {
                            values[reg] = response[3+2 * reg];
                            values[reg] <<= 8;
                            values[reg] += response[3+2 * reg + 1];
                        }
                    }
                    else
                        result = Result.RESPONSEFORMATERROR;
                }

                AdjustResultCounters(result);

                return result;
            }
            else
                return Result.INVALIDARGUMENT;
        }


        /// <summary>
        /// Function 0x06 carries a single value in place of a count. A value of -2 goes out as
        /// 0xFF, 0xFE.
        /// </summary>
        public Result WriteSingleHoldingRegister(byte address, ushort startreg, short value)
        {
            byte[] buffer = new byte[256];
            int buflen = 0;
            
            buffer[buflen++] = address;
            buffer[buflen++] = 0x6;
            buffer[buflen++] = (byte)(startreg >> 8);
            buffer[buflen++] = (byte)startreg;
            buffer[buflen++] = (byte)(value >> 8);
            buffer[buflen++] = (byte)value;

            
            byte[] response;
            int resplen = 6;
            Result result = ProtocolSendReceive(buffer, buflen, out response, resplen);
            if (result == Result.SUCCESS)
            {
                // The device must echo the request. Bytes 2 to 5 (register and value) are compared
                // here, while bytes 0 and 1 are left to ProtocolSendReceive.
                if ((response.Length != resplen) || (response[2] != buffer[2]) || (response[3] != buffer[3]) || (response[4] != buffer[4]) || (response[5] != buffer[5]))
                {
                    result = Result.RESPONSEFORMATERROR;
                }
            }

            AdjustResultCounters(result);

            return result;
        }


        /// <summary>
        /// Any entries in values beyond regcount are ignored, and a null array throws at the length
        /// test. The size test caps regcount at 123, since 7 + 246 + 2 = 255. This also keeps the
        /// byte-count field, regcount * 2, within one byte.
        /// </summary>
        public Result WriteMultipleHoldingRegisters(byte address, ushort startreg, ushort regcount, short[] values)
        {
            if ((values.Length >= regcount) && ((7 + regcount * 2 + 2) <= 256))
            {
                byte[] buffer = new byte[256];
                int buflen = 0;
            
                buffer[buflen++] = address;
                buffer[buflen++] = 0x10;
                buffer[buflen++] = (byte)(startreg >> 8);
                buffer[buflen++] = (byte)startreg;
                buffer[buflen++] = (byte)(regcount >> 8);
                buffer[buflen++] = (byte)regcount;
                buffer[buflen++] = (byte)(regcount * 2);
                // Each short is written high byte first, the reverse of the decoding in the read
                // methods.
                for (int i = 0; i < regcount; i++)
                {
                    buffer[buflen++] = (byte)(values[i] >> 8);
                    buffer[buflen++] = (byte)(values[i]);
                }            
                
                byte[] response;
                int resplen = 6;
                Result result = ProtocolSendReceive(buffer, buflen, out response, resplen);
                if (result == Result.SUCCESS)
                {
                    // The reply holds only the start register and count, so bytes 2 to 5 must
                    // equal the request's.
                    if ((response.Length != resplen) || (response[2] != buffer[2]) || (response[3] != buffer[3]) || (response[4] != buffer[4]) || (response[5] != buffer[5]))
                    {
                        result = Result.RESPONSEFORMATERROR;
                    }
                }

                AdjustResultCounters(result);

                return result;
            }
            else
                return Result.INVALIDARGUMENT;
        }

        /// <summary>
        /// Forwards a caller-built message (address first, function second) unchanged. QueryLen may
        /// be at most 254.
        /// </summary>
        public Result SendQuery(byte[] Query, ushort QueryLen, out byte[] Response) 
        { 
            Response = null; 
 
            if ((QueryLen + 2) <= 256)  // send the response out 
            { 
                int ResponseLen = DetermineModbusResponseLengthFromQuery(Query, QueryLen); 
                // For an unknown function the reply length is unknown, so 256 is passed as the
                // expected length.
                if (ResponseLen == 0)   // ResponseLen was undermined. just choose X bytes here for expected response length. 
                    ResponseLen = 256; 
 
                Result result = ProtocolSendReceive(Query, QueryLen, out Response, ResponseLen); 
                // Exception replies keep the returned response so the caller can read the device's
                // reply. Every other failure leaves Response null.
                if ((result != Result.SUCCESS) && (IsExceptionResponse(result) == false))  
                    Response = null;    // erase response because it didn't came back successfully 
 
                AdjustResultCounters(result); 
 
                return result; 
            } 
            else 
                return Result.INVALIDARGUMENT; // too many bytes requested. 
        } 
 

        #endregion

        public static bool IsExceptionResponse(Result resultCode)
        {
            // True only for 1 to 255, the range a device's exception byte can take. SUCCESS (0)
            // and the local codes from 0x12C up are excluded.
            return ((int)resultCode >= 1) && ((int)resultCode <= 255);
        }

        public static string GetResultText(Result resultCode)
        {
            switch (resultCode)
            {
                case Result.SUCCESS:
                    return "SUCCESS";

                case Result.ILLEGALFUNCTION:
                    return "ILLEGAL FUNCTION (Exception 1)";

                case Result.ILLEGALADDRESS:
                    return "ILLEGAL ADDRESS (Exception 2)";

                case Result.ILLEGALDATAVALUE:
                    return "ILLEGAL DATA VALUE (Exception 3)";

                case Result.SLAVEDEVICEFAILURE:
                    return "SLAVE DEVICE FAILURE (Exception 4)";

                case Result.ACKFORLONGDURATION:
                    return "ACKNOWLEDGE FOR LONG DURATION (Exception 5)";

                case Result.SLAVEDEVICEBUSY:
                    return "SLAVE DEVICE BUSY (Exception 6)";

                case Result.NEGATIVEACK:
                    return "NEGATIVE ACKNOWLEDGEMENT (Exception 7)";

                case Result.MEMORYPARITYERROR:
                    return "MEMORY PARITY ERROR (Exception 8)";

                case Result.GATEWAYPATHUNAVAILABLE:
                    return "GATEWAY PATH UNAVAILABLE (Exception 10)";

                case Result.GATEWAYTARGETDEVICEFAILEDTORESPOND:
                    return "GATEWAY TARGET DEVICE FAILED TO RESPOND (Exception 11)";

                case Result.NORESPONSE:
                    return "NO RESPONSE";

                case Result.RESPONSEFORMATERROR:
                    return "RESPONSE FORMAT ERROR";

                case Result.RESPONSECRCERROR:
                    return "RESPONSE CRC ERROR";
                    
                case Result.RESPONSEMBAPHEADERERROR:
                    return "RESPONSE MBAP HEADER ERROR";

                case Result.ONEWIREECHOERROR:
                    return "ONEWIRE ECHO ERROR";

                case Result.CHANNELNOTOPEN:
                    return "CHANNEL NOT OPEN";

                case Result.UNSUPPORTED:
                    return "UNSUPPORTED";

                case Result.INVALIDARGUMENT:
                    return "INVALID ARGUMENT";

                default:
                    // Catches values with no enum member, such as a device exception 9, and prints
                    // their number.
                    return "Result code " + (int)resultCode;
            }
        }

        /// <summary>
        /// Returns the expected reply length in bytes (address, function, then data) with no
        /// transport framing, or 0 when unknown. Each branch first checks the minimum query length,
        /// and &amp;&amp; short-circuits, so a query shorter than 2 bytes is never indexed and
        /// returns 0.
        /// </summary>
        public int DetermineModbusResponseLengthFromQuery(byte[] Query, int Length) 
        { 
            // Modbus_net.0.3 added this function so that the caller do not have to know the expected response 
            // length before calling SendQuery 
            if (Length >= 6 && Query[1] == 0x01) 
            { 
                // 0x01 is ReadCoils 
                int coilcount= (Query[4] * 256) + Query[5]; 
                // Same rounding as ReadCoils: a count of 16 gives 2 bytes and a reply of 5.
                int bytecount= (coilcount + 7) / 8; 
                int resplen = 3 + bytecount;    // 3=\x01\x01\n 
                return resplen; 
            }
            else if (Length >= 6 && Query[1] == 0x02) 
            { 
                // 0x02 is ReadDiscreteCoils 
                int coilcount= (Query[4] * 256) + Query[5]; 
                // Computed exactly like function 0x01, from the count in bytes 4 and 5.
                int bytecount= (coilcount + 7) / 8; 
                int resplen = 3 + bytecount;    // 3=\x01\x01\n 
                return resplen; 
            } 
            else if (Length >= 6 && Query[1] == 0x03)   //ReadHoldingRegister 
            { 
                // Count from bytes 4 and 5, high byte first: 0x00, 0x0A gives 10 registers and a
                // 23-byte reply.
                int regcount = (Query[4] * 256) + Query[5]; 
                int resplen = 3 + (2 * regcount);   // 3=\x01\x03\n 
                return resplen; 
            } 
            else if (Length >= 6 && Query[1] == 0x04)   // ReadInputRegister 
            { 
                // Same calculation as function 0x03.
                int regcount = (Query[4] * 256) + Query[5]; 
                int resplen = 3 + (2 * regcount);   // 3=\x01\x03\n 
                return resplen; 
            } 
            else if (Length >= 6 && Query[1] == 0x05)   // Write Single Coil 
            { 
                // The reply echoes the address, the function and the four bytes after it, giving
                // 6.
                return 6; 
            } 
            else if (Length >= 6 && Query[1] == 0x06)   // Write Single Register 
            { 
                // The reply echoes the request's register and value, giving 6 bytes as
                // WriteSingleHoldingRegister expects.
                return 6; 
            } 
            else if (Length >= 2 && Query[1] == 0x07)   // Read Exception Status 
            { 
                // Only address and function are required. The reply is address, function and one
                // status byte.
                return 3; 
            } 
            else if (Length >= 7 && Query[1] == 0x0f)   // WriteMultipleCoils 
            { 
                // The reply holds only address, function, start and count, whatever was written.
                return 6; 
            } 
            else if (Length >= 7 && Query[1] == 0x10)   // Write multiple registers 
            { 
                // Same fixed 6-byte reply that WriteMultipleHoldingRegisters checks.
                return 6; 
            } 
            else if (Length >= 8 && Query[1] == 0x16)   // Mask Write Registers 
            { 
                return 8; // the response message is identical to the request message.
            } 
            else if (Length >= 11 && Query[1] == 0x17)  // Read_Write_Multiple_Registers 
            { 
                // Bytes 4 and 5 here are the read count; the write part of the query does not
                // affect the reply size.
                int regcount = (Query[4] * 256) + Query[5]; 
                int resplen = 3 + (2 * regcount);   // 3=\x01\x03\n 
                return resplen; 
            } 
            else 
                return 0;   // cannot determine response length. 
        } 
 
    }
}
