using System;
using System.Linq;

namespace Modbus_net
{
    /// <summary>
    /// Modbus RTU: each request is sent with its CRC-16 appended, and a reply ends when it holds
    /// the expected length or the line stays silent.
    /// </summary>
    public class ModbusRTUProtocol : IModbusBootloaderProtocol
    {
        private ConsolelogSpace.Consolelog Output;


        public ModbusRTUProtocol( ICommChannel transportChannel, ConsolelogSpace.Consolelog Output ) : base (transportChannel)
        {
            this.Output = Output;
        }

        /// <summary>
        /// A write failure returns at once without retrying. Device exception replies end the loop,
        /// except gateway-target-no-response, which is retried like a transport error after a
        /// flush.
        /// </summary>
        protected override Result ProtocolSendReceive(byte[] query, int querylength, out byte[] response, int expectedresponselength)
        {
            response = null;

            if (!PrepareTransportLayer())
                return Result.CHANNELNOTOPEN;

            byte[] frame = FrameMessage(query, querylength);

            byte trycount = 0;
            Result result = Result.SUCCESS;
            do
            {
                try
                {
                    WriteBufferToTransportLayer(frame, frame.Length);
                }
                catch (Exception)
                {
                    return Result.CHANNELNOTOPEN;
                }

                result = this.GetResponse(frame, out response, expectedresponselength);

                trycount++;
                if (result != Result.SUCCESS)
                {
                    // Don't try again with exception codes
                    if (IsExceptionResponse(result) && (result != Result.GATEWAYTARGETDEVICEFAILEDTORESPOND))
                        break;

                    Output.Line("\tModbus request (RTU) failed: Try " + trycount.ToString() + "(" + result.ToString() + ")");
                    mTransport.Flush();
                }
            }
            while ((result != Result.SUCCESS) && (trycount < this.Tries));

            return result;
        }


        private byte[] FrameMessage(byte[] message, int length)
        {
            byte[] frame = new byte[length + 2];
            Array.Copy(message, 0, frame, 0, length);
            ushort crc = Crc16(frame, length);
            // The CRC goes out low byte first.
            frame[length] = (byte)crc;
            frame[length + 1] = (byte)(crc >> 8);
            return frame;
        }


        // Reads the reply to the sent frame and removes its CRC
        private Result GetResponse(byte[] frame, out byte[] response, int expectedlength)
        {
            response = null;

            // On a two-wire bus the sent frame comes back first.
            if (OneWireEchoSuppression)
            {
                byte[] echo = new byte[frame.Length];
                if (ReadUntil(ref echo, 0, frame.Length, ResponseTimeout) != frame.Length || !echo.SequenceEqual(frame))
                    return Result.ONEWIREECHOERROR;
            }

            byte[] buffer = new byte[Math.Max(expectedlength + 2, 5)];
            int nread = ReadUntil(ref buffer, 0, 1, ResponseTimeout);
            if (nread == 0)
                return Result.NORESPONSE;

            // An exception reply is 5 bytes: address, function code | 0x80, code and CRC.
            int wanted = expectedlength + 2;
            nread += ReadUntil(ref buffer, nread, 1, EndOfMessageTimeout);
            if (nread == 2 && buffer[1] == (0x80 | frame[1]))
                wanted = 5;
            nread += ReadUntil(ref buffer, nread, wanted - nread, EndOfMessageTimeout);

            if (nread < 4)
                return Result.RESPONSEFORMATERROR;

            ushort crc = Crc16(buffer, nread - 2);
            if (buffer[nread - 2] != (byte)crc || buffer[nread - 1] != (byte)(crc >> 8))
                return Result.RESPONSECRCERROR;

            if (buffer[0] != frame[0])
                return Result.RESPONSEFORMATERROR;

            if (buffer[1] != frame[1])
            {
                // The function code with its high bit set marks an exception reply; its byte 2 is
                // the exception code, cast directly to Result.
                if (buffer[1] == (0x80 | frame[1]) && nread == 5)
                {
                    response = buffer.Take(3).ToArray();
                    return (Result) buffer[2];
                }
                return Result.RESPONSEFORMATERROR;
            }

            response = buffer.Take(nread - 2).ToArray();
            return Result.SUCCESS;
        }


        /// <summary>
        /// Reads up to count bytes into buffer at start, waiting timeout milliseconds for each
        /// part; returns the number read, which is less when the line stays silent.
        /// </summary>
        private int ReadUntil(ref byte[] buffer, int start, int count, uint timeout)
        {
            int nread = 0;
            SetReadTimeout(timeout);
            while (nread < count)
            {
                int chunksize;
                try
                {
                    chunksize = ReadBufferFromTransportLayer(ref buffer, start + nread, count - nread);
                }
                catch (TimeoutException)
                {
                    break;
                }
                if (chunksize == 0)
                    break;
                nread += chunksize;
            }
            return nread;
        }


        /// <summary>
        /// Modbus CRC-16: start 0xFFFF, reflected polynomial 0xA001.
        /// </summary>
        private static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (ushort)(((crc & 1) != 0) ? ((crc >> 1) ^ 0xA001) : (crc >> 1));
                }
            }
            return crc;
        }
    }
}
