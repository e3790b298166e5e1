/*
 * Exercises the Modbus client protocols against scripted channels, where each written frame is
 * handed to a function that gives the device's answer, and against the device simulator over
 * loopback TCP. The RTU tests check framing, CRC, which failures are retried and the counters. The
 * TCP tests check exception replies, the whole request set against the simulator, and how
 * TCPChannel connects, closes and reopens.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ConsolelogSpace;
using Modbus_net;
using Xunit;
using Result = Modbus_net.IModbusProtocol.Result;

namespace Modloader.Tests
{
    public class ModbusTests
    {
        /// <summary>
        /// Read ten holding registers from slave 1, starting at 0; the last two bytes are the CRC,
        /// low byte first, as FrameMessage appends it.
        /// </summary>
        static readonly byte[] ReadTenRequest = Convert.FromHexString("01030000000AC5CD");
        /// <summary>
        /// The matching reply: byte count 0x14 (20 bytes for ten registers), data bytes 0x01 to
        /// 0x14, then the CRC.
        /// </summary>
        static readonly byte[] ReadTenReply = Convert.FromHexString("010314" + "0102030405060708090A0B0C0D0E0F1011121314" + "5717");

        static (ModbusRTUProtocol Modbus, ScriptedChannel Channel) Rtu(Func<byte[], byte[]> device)
        {
            ScriptedChannel channel = new ScriptedChannel(device);
            return (new ModbusRTUProtocol(channel, new Consolelog()), channel);
        }

        [Fact]
        public void RtuSendsTheFrameWithItsCrcAndReadsTheReply()
        {
            var (modbus, channel) = Rtu(frame => ReadTenReply);
            Assert.Equal(Result.SUCCESS, modbus.ReadHoldingRegisters(1, 0, 10, out short[] values));
            Assert.Equal(ReadTenRequest, channel.Writes.Single());
            // Registers are big-endian byte pairs, so data 01 02 03 04 gives 0x0102 and 0x0304.
            Assert.Equal(new short[] { 0x0102, 0x0304 }, values.Take(2));
            Assert.Equal(1u, modbus.SuccessCount);
        }

        [Fact]
        public void RtuFailuresAreTriedAgainButExceptionRepliesAreNot()
        {
            // Flipping the last byte breaks the CRC; this failure is retried up to Tries times,
            // and the last result, RESPONSECRCERROR, is returned.
            byte[] badCrc = (byte[])ReadTenReply.Clone();
            badCrc[^1] ^= 0xFF;
            var (modbus, channel) = Rtu(frame => badCrc);
            Assert.Equal(Result.RESPONSECRCERROR, modbus.ReadHoldingRegisters(1, 0, 10, out _));

            (modbus, channel) = Rtu(frame => null);
            // With no reply every try fails, and each try writes the frame once, so the write
            // count equals Tries.
            Assert.Equal(Result.NORESPONSE, modbus.ReadHoldingRegisters(1, 0, 10, out _));
            Assert.Equal((int)modbus.Tries, channel.Writes.Count);

            (modbus, channel) = Rtu(frame => Convert.FromHexString("018302C0F1"));
            Assert.Equal(Result.ILLEGALADDRESS, modbus.ReadHoldingRegisters(1, 0, 10, out _));
            Assert.Single(channel.Writes);
        }

        [Fact]
        public void TcpExceptionRepliesAreNotTriedAgain()
        {
            // The reply keeps the request's transaction and protocol ids (its first four bytes),
            // sets the MBAP length to 3 and answers with the unit id, 0x90 (0x80 | function 0x10)
            // and code 4.
            ScriptedChannel channel = new ScriptedChannel(frame => frame.Take(4).Concat(new byte[] { 0, 3, frame[6], 0x90, 4 }).ToArray());
            ModbusTCPProtocol modbus = new ModbusTCPProtocol(channel, new Consolelog());
            Assert.Equal(Result.SLAVEDEVICEFAILURE, modbus.WriteMultipleHoldingRegisters(1, 0xF9, 1, new short[] { 1 }));
            Assert.Single(channel.Writes);
            // Code 4 is counted in OtherExceptionCount.
            Assert.Equal(1u, modbus.OtherExceptionCount);
        }

        [Fact]
        public void TcpRequestsReachTheBoardAndItsReplies()
        {
            using Processes run = new Processes();
            int port = Processes.FreePort();
            // With --version the simulator starts in application mode, so it serves registers and
            // coils but answers the bootloader function 0x48 with exception 1.
            run.Device("tcp", "--version", "1.0.0.0", port.ToString());
            ModbusTCPProtocol modbus = new ModbusTCPProtocol(new TCPChannel(new IPEndPoint(IPAddress.Loopback, port)), new Consolelog());
            modbus.Open();

            Assert.Equal(Result.SUCCESS, modbus.WriteSingleHoldingRegister(1, 5, 0x1234));
            Assert.Equal(Result.SUCCESS, modbus.WriteMultipleHoldingRegisters(1, 6, 2, new short[] { 7, 8 }));
            // The simulator serves function 0x04 from the same register array as 0x03 and 0x06, so
            // the input registers read back what was just written.
            Assert.Equal(Result.SUCCESS, modbus.ReadInputRegisters(1, 5, 3, out short[] values));
            Assert.Equal(new short[] { 0x1234, 7, 8 }, values);
            Assert.Equal(Result.SUCCESS, modbus.ReadCoils(1, 0, 10, out byte[] coils));
            // Ten coils pack eight to a byte, so (10 + 7) / 8 gives 2 bytes.
            Assert.Equal(2, coils.Length);
            Assert.Equal(Result.SUCCESS, modbus.SendQuery(new byte[] { 1, 3, 0, 5, 0, 1 }, 6, out byte[] response));
            // SendQuery gives back the unit id and PDU without the MBAP header: unit 1, function
            // 3, byte count 2 and the value 0x1234.
            Assert.Equal(new byte[] { 1, 3, 2, 0x12, 0x34 }, response);
            ushort signature = 0;
            ushort[] version = new ushort[3], appVersion = new ushort[4];
            byte flag = 0;
            Assert.Equal(Result.ILLEGALFUNCTION, modbus.BootloaderGetInfo(1, ref signature, ref version, ref flag, ref appVersion, ref flag));
            Assert.Equal("ILLEGAL FUNCTION (Exception 1)", IModbusProtocol.GetResultText(Result.ILLEGALFUNCTION));
            // The five requests above succeeded, and the GetInfo call is the one illegal-function
            // exception.
            Assert.Equal((5u, 1u), (modbus.SuccessCount, modbus.IllegalFuncExceptionCount));
            modbus.Close();
        }

        /// <summary>
        /// Some loopback connects complete at once and share one completed wait handle: closing
        /// it made every later such connect throw ObjectDisposedException.
        /// </summary>
        [Fact]
        public void TcpChannelKeepsConnectingAfterConnectsThatCompleteAtOnce()
        {
            using TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Each round accepts and closes the server end before closing the channel, so the
            // listener's backlog does not fill up over the 2000 connects.
            for (int i = 0; i < 2000; i++)
            {
                TCPChannel channel = new TCPChannel((IPEndPoint)listener.LocalEndpoint) { ConnectTimeout = 1000 };
                channel.Open();
                listener.AcceptTcpClient().Close();
                channel.Close();
            }
        }

        /// <summary>
        /// A failed Open leaves no stream, and Close must still clean up. Reopen makes a new
        /// client, which must keep the read timeout set before it.
        /// </summary>
        [Fact]
        public void TcpChannelClosesAfterAFailedOpenAndKeepsItsReadTimeoutOverReopen()
        {
            TCPChannel refused = new TCPChannel(new IPEndPoint(IPAddress.Loopback, Processes.FreePort())) { ConnectTimeout = 1000 };
            // Nothing listens on the free port, so Open must throw a SocketException.
            Assert.ThrowsAny<SocketException>(refused.Open);
            refused.Close();

            using TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TCPChannel channel = new TCPChannel((IPEndPoint)listener.LocalEndpoint) { ConnectTimeout = 1000, ReadTimeout = 200 };
            channel.Open();
            channel.Reopen();
            using TcpClient silent = listener.AcceptTcpClient(), reopened = listener.AcceptTcpClient();
            byte[] buffer = new byte[1];
            // The read must end in an IOException, which the task wraps in an AggregateException,
            // well within 5 s; a reopened client that lost the 200 ms timeout would block, Wait
            // would just return false and Assert.Throws would fail.
            Task<ushort> read = Task.Run(() => channel.Read(ref buffer, 0, 1));
            Assert.IsType<IOException>(Assert.Throws<AggregateException>(() => read.Wait(5000)).InnerException);
            channel.Close();
        }
    }
}
