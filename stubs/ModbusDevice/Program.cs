// Stand-in for the Modbus board that Modloader updates: a plain device simulator, not the board's
// firmware. It plays the running application (holding registers, coils, reset to bootloader on
// register 0xF9) and the bootloader (function 0x48), over Modbus TCP or Modbus RTU.
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ModbusDevice
{
    class Program
    {
        // Zone sizes in bytes; a block past its zone's size gets exception 2 (illegal address).
        const int FlashSize = 0x8000;      // zone 0
        const int EepromSize = 0x1000;     // zone 2

        static byte SlaveId = 1;
        static ushort Signature = 0x1234;
        static readonly ushort[] BootloaderVersion = { 1, 0, 0 };

        static bool BootMode = true;
        static bool AppPresent = false;
        static bool EepromValid = false;
        static ushort[] AppVersion = new ushort[4];
        static ushort[] Registers = new ushort[0x100];
        static bool[] Coils = new bool[64];

        /// <summary>
        /// The zones, validity flags and boot mode live only in process memory, so each start of
        /// the simulator begins with blank zones, unlike a board whose flash and EEPROM keep an
        /// image over a power cycle; the mode a run starts in comes only from the --version option.
        /// </summary>
        static byte[][] Zones = { new byte[FlashSize], null, new byte[EepromSize] };
        static bool[] ZoneValid = new bool[3];
        static int SelectedZone = -1;
        static bool BlocksReceived = false;
        static readonly object Lock = new object();

        static int Main(string[] args)
        {
            int i = 1;
            for (; i + 1 < args.Length && args[i].StartsWith("--"); i += 2)
            {
                if (args[i] == "--slave") { SlaveId = byte.Parse(args[i + 1]); }
                else if (args[i] == "--signature") { Signature = Convert.ToUInt16(args[i + 1], 16); }
                else if (args[i] == "--version")
                {
                    AppVersion = Array.ConvertAll(args[i + 1].Split('.'), ushort.Parse);
                    AppPresent = true;
                    BootMode = false;
                }
                else { break; }
            }
            if (args.Length < i + 1 || (args[0] != "tcp" && args[0] != "serial") || AppVersion.Length != 4)
            {
                Console.WriteLine("Usage: ModbusDevice tcp [options] <port> [<port> ...]");
                Console.WriteLine("       ModbusDevice serial [options] <port path>");
                Console.WriteLine("Options: --slave <id> (default 1), --signature <hex> (default 1234), --version <a.b.c.d> (no version: bootloader mode)");
                return 1;
            }

            if (args[0] == "serial")
            {
                ServeSerial(args[i]);
                return 0;
            }
            for (; i < args.Length; i++)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[i]));
                listener.Start();
                Console.WriteLine("Listening on " + listener.LocalEndpoint);
                new Thread(() => AcceptLoop(listener)).Start();
            }
            return 0;
        }

        static void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => ServeTcp(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Modbus TCP: a 6-byte MBAP header (transaction id, protocol 0, length), then unit id and
        /// PDU; the reply echoes the transaction id and unit id.
        /// </summary>
        static void ServeTcp(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[6];
                try
                {
                    while (true)
                    {
                        stream.ReadExactly(header, 0, 6);
                        byte[] request = new byte[(header[4] << 8) | header[5]];
                        stream.ReadExactly(request, 0, request.Length);
                        byte[] reply = Handle(request);
                        if (reply == null) { continue; }
                        byte[] frame = new byte[6 + reply.Length];
                        Array.Copy(header, frame, 4);
                        frame[4] = (byte)(reply.Length >> 8);
                        frame[5] = (byte)reply.Length;
                        Array.Copy(reply, 0, frame, 6, reply.Length);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Modbus RTU: a frame ends when the line stays silent; a frame whose CRC is wrong gets no
        /// reply, and the reply gets its CRC appended, low byte first.
        /// </summary>
        static void ServeSerial(string portName)
        {
            SerialPort port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            // A frame ends once a read waits 20 ms with nothing arriving, far longer than the
            // 3.5-character silence that Modbus RTU sets (1.75 ms at this baud rate), so requests
            // sent less than 20 ms apart are taken as one frame.
            port.ReadTimeout = 20;
            port.Open();
            Console.WriteLine("Listening on " + portName);
            byte[] buffer = new byte[512];
            int count = 0;
            while (true)
            {
                try
                {
                    count += port.Read(buffer, count, buffer.Length - count);
                    continue;
                }
                catch (TimeoutException) { }
                if (count >= 4 && Crc16(buffer, count - 2) == (buffer[count - 2] | (buffer[count - 1] << 8)))
                {
                    byte[] reply = Handle(buffer[..(count - 2)]);
                    if (reply != null)
                    {
                        ushort crc = Crc16(reply, reply.Length);
                        byte[] frame = [.. reply, (byte)crc, (byte)(crc >> 8)];
                        port.Write(frame, 0, frame.Length);
                    }
                }
                count = 0;
            }
        }

        static ushort Crc16(byte[] data, int length)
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

        /// <summary>
        /// Answers one request (unit id, function code, data); null for another slave id.
        /// </summary>
        static byte[] Handle(byte[] request)
        {
            if (request.Length < 2 || request[0] != SlaveId) { return null; }
            lock (Lock)
            {
                string mode = BootMode ? "bootloader" : "application";
                byte[] reply = BootMode ? Bootloader(request) : Application(request);
                Console.WriteLine(mode + ": function 0x" + request[1].ToString("X2")
                    + (request[1] == 0x48 && request.Length > 2 ? " subcommand 0x" + request[2].ToString("X2") : "")
                    + ((reply[1] & 0x80) != 0 ? " -> exception " + reply[2] : " -> ok"));
                return reply;
            }
        }

        static byte[] Exception(byte[] request, byte code)
        {
            return new byte[] { request[0], (byte)(request[1] | 0x80), code };
        }

        static byte[] Application(byte[] request)
        {
            if (request.Length < 6) { return Exception(request, 1); }
            int start = (request[2] << 8) | request[3];
            int count = (request[4] << 8) | request[5];
            byte[] reply;
            switch (request[1])
            {
                case 0x01:
                    if (start + count > Coils.Length) { return Exception(request, 2); }
                    reply = new byte[3 + (count + 7) / 8];
                    for (int i = 0; i < count; i++)
                    {
                        if (Coils[start + i]) { reply[3 + i / 8] |= (byte)(1 << (i % 8)); }
                    }
                    break;
                case 0x03:
                case 0x04:
                    if (start + count > Registers.Length) { return Exception(request, 2); }
                    reply = new byte[3 + 2 * count];
                    for (int i = 0; i < count; i++)
                    {
                        reply[3 + 2 * i] = (byte)(Registers[start + i] >> 8);
                        reply[4 + 2 * i] = (byte)Registers[start + i];
                    }
                    break;
                case 0x06:
                    if (start >= Registers.Length) { return Exception(request, 2); }
                    Registers[start] = (ushort)count;
                    reply = request[..6];
                    break;
                case 0x10:
                    if (start + count > Registers.Length) { return Exception(request, 2); }
                    if (request.Length < 7 + 2 * count) { return Exception(request, 3); }
                    for (int i = 0; i < count; i++)
                    {
                        Registers[start + i] = (ushort)((request[7 + 2 * i] << 8) | request[8 + 2 * i]);
                    }
                    reply = request[..6];
                    break;
                default:
                    return Exception(request, 1);
            }
            reply[0] = request[0];
            reply[1] = request[1];
            if (request[1] <= 0x04) { reply[2] = (byte)(reply.Length - 3); }
            // Writing 1 to holding register 0xF9 resets the device into its bootloader.
            if (Registers[0xF9] == 1)
            {
                Registers[0xF9] = 0;
                BootMode = true;
            }
            return reply;
        }

        static byte[] Bootloader(byte[] request)
        {
            if (request[1] != 0x48 || request.Length < 3) { return Exception(request, 1); }
            byte[] echo = request[..3];
            switch (request[2])
            {
                case 0x28:      // reset
                    return echo;
                case 0x29:      // get info
                    byte[] info = new byte[22];
                    Array.Copy(echo, info, 3);
                    BitConverter.TryWriteBytes(info.AsSpan(4), Signature);
                    for (int i = 0; i < 3; i++) { BitConverter.TryWriteBytes(info.AsSpan(6 + 2 * i), BootloaderVersion[i]); }
                    info[12] = (byte)(AppPresent ? 1 : 0);
                    info[13] = (byte)(EepromValid ? 1 : 0);
                    for (int i = 0; i < 4; i++) { BitConverter.TryWriteBytes(info.AsSpan(14 + 2 * i), AppVersion[i]); }
                    return info;
                case 0x2A:      // select zone, bit 0 of the next byte invalidates it
                    if (request.Length < 5 || (request[3] != 0 && request[3] != 2)) { return Exception(request, 3); }
                    SelectedZone = request[3];
                    BlocksReceived = false;
                    if ((request[4] & 1) != 0) { SetZoneValid(false); }
                    return echo;
                case 0x2B:      // program block: address (4 bytes, LSB first), length, data
                    if (SelectedZone < 0) { return Exception(request, 4); }
                    if (request.Length < 8 || request.Length < 8 + request[7]) { return Exception(request, 3); }
                    long address = BitConverter.ToUInt32(request, 3);
                    if (address + request[7] > Zones[SelectedZone].Length) { return Exception(request, 2); }
                    Array.Copy(request, 8, Zones[SelectedZone], address, request[7]);
                    BlocksReceived = true;
                    return echo;
                case 0x2C:      // program end
                    if (SelectedZone < 0) { return Exception(request, 4); }
                    SetZoneValid(BlocksReceived);
                    return echo;
                case 0x2D:      // get valid
                    return [.. echo, 0, (byte)(SelectedZone >= 0 && ZoneValid[SelectedZone] ? 1 : 0)];
                case 0x2E:      // start app
                    if (!AppPresent) { return Exception(request, 4); }
                    BootMode = false;
                    return echo;
                default:
                    return Exception(request, 1);
            }
        }

        /// <summary>
        /// A valid zone 0 is a present application with the version at 0x102 of its image; a
        /// valid zone 2 is a valid external EEPROM.
        /// </summary>
        static void SetZoneValid(bool valid)
        {
            ZoneValid[SelectedZone] = valid;
            if (SelectedZone == 0)
            {
                AppPresent = valid;
                for (int i = 0; i < 4; i++) { AppVersion[i] = BitConverter.ToUInt16(Zones[0], 0x102 + 2 * i); }
            }
            else
            {
                EepromValid = valid;
            }
        }
    }
}
