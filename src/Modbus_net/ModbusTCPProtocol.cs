using System;
using System.Linq;

namespace Modbus_net
{
    /// <summary>
    /// Modbus TCP: each request is wrapped in a 6-byte header carrying a transaction ID, and
    /// replies are matched against that header.
    /// </summary>
    public class ModbusTCPProtocol : IModbusBootloaderProtocol
    {
        ushort mTransactionID;
        byte mTransactionAddress;
        byte mTransactionFunctioncode;
        private ConsolelogSpace.Consolelog Output;


        public ModbusTCPProtocol( ICommChannel transportChannel, ConsolelogSpace.Consolelog Output ) : base (transportChannel)
        {
            mTransactionID = 0;
            this.Output = Output;
        }

        /// <summary>
        /// A write failure returns at once without retrying. Device exception replies end the loop,
        /// except gateway-target-no-response, which is retried like a transport error after a
        /// reopen.
        /// </summary>
        protected override Result ProtocolSendReceive(byte[] query, int querylength, out byte[] response, int expectedresponselength)
        {
            response = null;

            if (!PrepareTransportLayer())
                return Result.CHANNELNOTOPEN;

            // Stored so GetResponse can check the reply's unit address and function code.
            mTransactionAddress = query[0];
            mTransactionFunctioncode = query[1];

            // Framed once, outside the loop, so every retry reuses the same transaction ID.
            byte[] frame = FrameMessage(query, querylength);
                
            
            byte trycount= 0;
            Result result = Result.SUCCESS;
            do
            {
                result = Result.SUCCESS;
                try  // also recover from error  System.IO.IOException write error
                {
                    WriteBufferToTransportLayer(frame, frame.Length);
                }
                catch (Exception )
                {
                    return Result.CHANNELNOTOPEN;
                }

               
                result = this.GetResponse(out response, expectedresponselength);

                trycount++;
                if (result != Result.SUCCESS)
                {
                    // Don't try again with exception codes
                    if (!IsExceptionResponse(result) || (result == Result.GATEWAYTARGETDEVICEFAILEDTORESPOND))
                    {   // We don't want to retry if the device send us legal messages
                        Output.Line("\tModbus request (TCP) failed: Try " + trycount.ToString() +"(" + result.ToString() + ")");

                        try
                        {
                            // The link is reopened before the next try, so that late replies from
                            // the failed attempt are dropped.
                            mTransport.Reopen();
                        }
                        catch (Exception e)
                        {
                            Output.Line("ERROR: Can't re-open com/tcp port: " + e.Message);
                            return Result.CHANNELNOTOPEN;
                        }
                    }
                    else
                        break;
                }
            }
            while ((result != Result.SUCCESS) && (trycount<this.Tries));

            return result;
        }


        private byte[] FrameMessage(byte[] message, int length)
        {
            byte[] frame = new byte[6+length];
            // Incremented before use and wraps at 65535 to 0; GetResponse compares against this
            // same value.
            mTransactionID++;

            // Format the header
            frame[0] = (byte)(mTransactionID >> 8);
            frame[1] = (byte)mTransactionID;
            // Protocol identifier is 0 for Modbus; GetResponse rejects anything else.
            frame[2] = 0;
            frame[3] = 0;
            // The length covers the unit address and PDU only, e.g. a 6-byte read request gives
            // 0x0006.
            frame[4] = (byte)(length >> 8);
            frame[5] = (byte)length;

            // Copy the message
            Array.Copy(message, 0, frame, 6, length);

            return frame;
        }


        // Truncates the response to the required length, or removes the Modbus header
        private Result GetResponse(out byte[] response, int expectedlength)
        {
            // A short or missing header counts as no response when no bytes arrived, and as a
            // header error when only part of it did.
            byte[] header = new byte[6];

            // Need to be large enough to cover size of USB packets for large reads
            response = new byte[300];

            // Read the response header
            int nread = 0;
            SetReadTimeout (ResponseTimeout);
            try
            {
                ReadBytesFromTransportLayer(ref header, 0, header.Length, out nread);
            }
            catch (System.IO.IOException)
            {
                return (nread > 0) ? Result.RESPONSEMBAPHEADERERROR : Result.NORESPONSE;
            }
            catch (ArgumentOutOfRangeException)
            {
                return (Result.CHANNELNOTOPEN);
            }

            // Check the TransactionID
            if (ToUShort(header[0], header[1]) != mTransactionID)
                return (Result.RESPONSEMBAPHEADERERROR);

            // Check the ProtocolID
            if (ToUShort(header[2], header[3]) != 0)
                return (Result.RESPONSEMBAPHEADERERROR);

            // Check the length
            ushort length = ToUShort(header[4], header[5]);
            // The length field drives the next read, so it is capped by the 300-byte buffer.
            if (length > response.Length)
                return (Result.RESPONSEMBAPHEADERERROR);

            // Receive the rest of the buffer into the start of the "response"
            // we can use the start of the "response" to read into because we are reading in the response in TCP & RTU
            // it is when we read into a component of the response that we have to be careful

            try
            {
                ReadBytesFromTransportLayer(ref response, 0, length, out nread);
            }
            catch (System.IO.IOException)
            {
                return (Result.RESPONSEFORMATERROR);
            }
            catch (ArgumentOutOfRangeException)
            {
                return (Result.CHANNELNOTOPEN);
            }

            // The unit address is the first byte after the header and must echo the request.
            if (response[0] != mTransactionAddress)     // after we go past the MBAP header we should check response[0] as the targetadd now and not 0 as before
                return (Result.RESPONSEFORMATERROR);

            // Check the function field is what we expect
            if (response[1]!= mTransactionFunctioncode)
            {
                // The function code with its high bit set marks an exception reply; its byte 2 is
                // the exception code, cast directly to Result.
                if (response[1] == (0x80 | mTransactionFunctioncode))
                {
                    Array.Resize(ref response, 3);
                    return (Result) response[2];
                }
                else
                    return (Result.RESPONSEFORMATERROR);
            }
            
            // OK, all good. Resize the response to exclude the Modbus header
            Array.Resize(ref response, length);

            return (Result.SUCCESS);
        }


        private ushort ToUShort(byte high, byte low)
        {
            return (ushort)((high <<8) | low);
        }
    }
}
