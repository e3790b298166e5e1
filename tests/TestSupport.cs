/*
 * Builds the inputs and harness for the process-level tests. MotFile writes S1 record files with
 * the checksum tail the loader checks, and ScriptedChannel answers each written frame from a
 * function. Processes launches Modloader, the ModbusDevice board and socat inside a fresh temp
 * folder. Processes.Start is the common path: it collects both output streams into one locked
 * list, which Device polls for its ready line and Modloader returns once the run ends. Dispose
 * kills whatever is still running, which is why each test wraps its Processes in a using.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Modbus_net;

namespace Modloader.Tests
{
    /// <summary>
    /// Writes S1 files for the tests, with the checksum the way DataFile.TestChecksum reads it:
    /// 0xA5 plus every data byte in file order from checksumOffset on, but the last two, which
    /// hold the sum (little-endian).
    /// </summary>
    static class MotFile
    {
        public static string Write(string path, int checksumOffset, params (int Address, byte[] Data)[] segments)
        {
            // The checksum runs over all segments joined in argument order, so checksumOffset
            // indexes that joined buffer and is not a load address.
            byte[] all = segments.SelectMany(s => s.Data).ToArray();
            ushort sum = 0xA5;
            // ushort arithmetic wraps modulo 0x10000. Example: a single 64-byte all-zero segment
            // with offset 8 leaves sum at 0xA5, so its last two bytes become A5 00.
            for (int i = checksumOffset; i < all.Length - 2; i++)
                sum += all[i];
            // The sum is written into the caller's own last array, which must hold at least two
            // bytes. The loop above stops before those two bytes so they don't count towards
            // themselves.
            byte[] last = segments[^1].Data;
            last[^2] = (byte)sum;
            last[^1] = (byte)(sum >> 8);

            List<string> lines = new List<string>();
            foreach (var (address, data) in segments)
                for (int i = 0; i < data.Length; i += 32)
                    lines.Add(S1Line(address + i, data.Skip(i).Take(32).ToArray()));
            File.WriteAllLines(path, lines);
            return path;
        }

        public static string S1Line(int address, byte[] data)
        {
            // The count byte is the data length plus three (two address bytes and the checksum).
            // Only the low 16 bits of the address are kept, high byte first.
            byte[] body = new byte[] { (byte)(data.Length + 3), (byte)(address >> 8), (byte)address }.Concat(data).ToArray();
            // The record checksum is the ones' complement of the low byte of the sum of count,
            // address and data. Example: address 0x0010 with data 01 02 gives body 05 00 10 01 02,
            // sum 0x18, record S10500100102E7.
            return "S1" + Convert.ToHexString(body) + ((byte)~body.Sum(b => b)).ToString("X2");
        }

        /// <summary>
        /// A 0x200-byte application image with the signature at 0x100 and the version at 0x102.
        /// </summary>
        public static byte[] App(ushort signature, params ushort[] version)
        {
            // Filler bytes vary with position so the image isn't uniform; since 13 is odd, the 256
            // values in each half are all distinct.
            byte[] image = Enumerable.Range(0, 0x200).Select(i => (byte)(i * 13)).ToArray();
            BitConverter.GetBytes(signature).CopyTo(image, 0x100);
            for (int i = 0; i < 4; i++)
                BitConverter.GetBytes(version[i]).CopyTo(image, 0x102 + 2 * i);
            return image;
        }
    }

    /// <summary>
    /// A channel whose peer is a function of each written frame; an empty read times out like a
    /// serial port.
    /// </summary>
    class ScriptedChannel : ICommChannel
    {
        /// <summary>
        /// Maps each written frame to the bytes the peer sends back; a null result means no answer.
        /// </summary>
        readonly Func<byte[], byte[]> device;
        readonly Queue<byte> pending = new Queue<byte>();
        /// <summary>
        /// Every written frame, in order, kept for assertions.
        /// </summary>
        public readonly List<byte[]> Writes = new List<byte[]>();

        public ScriptedChannel(Func<byte[], byte[]> device) { this.device = device; }

        public void Open() { }
        public void Reopen() { }
        public void Close() { }
        /// <summary>
        /// Drops replies that have not been read yet.
        /// </summary>
        public void Flush() { pending.Clear(); }
        public bool IsOpen { get { return true; } }
        public uint ConnectTimeout { get; set; }
        public uint WriteTimeout { get; set; }
        public uint ReadTimeout { get; set; }
        public bool UseCharacterTimeout { get { return true; } }
        public bool UseAutoReconnect { get { return false; } }
        public string ChannelName { get { return "scripted"; } }
        public uint CharacterTime(uint nrOfCharacters) { return 1; }

        public void Write(byte[] data, int start, int length)
        {
            byte[] frame = data.Skip(start).Take(length).ToArray();
            Writes.Add(frame);
            // Replies queue up behind any unread bytes left from earlier frames.
            foreach (byte b in device(frame) ?? new byte[0])
                pending.Enqueue(b);
        }

        public ushort Read(ref byte[] data, int start, int maxSize)
        {
            // With nothing queued the read fails with TimeoutException instead of returning zero,
            // as a silent serial line would.
            if (pending.Count == 0)
                throw new TimeoutException();
            ushort n = 0;
            // Returns at most maxSize bytes per call and leaves the rest for the next Read.
            while (n < maxSize && pending.Count > 0)
                data[start + n++] = pending.Dequeue();
            return n;
        }
    }

    /// <summary>
    /// Starts Modloader, the ModbusDevice stand-in and socat as processes, each in a folder of
    /// its own test.
    /// </summary>
    class Processes : IDisposable
    {
        /// <summary>
        /// A fresh temp folder for each instance, used as the working directory of every process so
        /// files like Log.txt land there; Dispose does not delete it.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("modloader-test").FullName;
        readonly List<Process> started = new List<Process>();

        public static int FreePort()
        {
            // Binding to port 0 lets the OS pick an unused loopback port. The listener is stopped
            // at once so the port can be given to a device or left with nobody listening.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string File(string name) { return Path.Combine(Dir, name); }

        public (Process Process, List<string> Lines) Start(Action<string> onLine, string program, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(program) { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            Process process = Process.Start(info);
            started.Add(process);
            List<string> lines = new List<string>();
            // Output events run on other threads, hence the lock. onLine sees only standard
            // output, while standard error lines go into the same list.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (lines) lines.Add(e.Data); onLine?.Invoke(e.Data); } };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            // Events fire only after these calls, and the handlers are attached first so no line
            // is missed.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return (process, lines);
        }

        /// <summary>
        /// Starts the stand-in board and waits until it listens.
        /// </summary>
        public Process Device(params string[] args)
        {
            var (process, lines) = Start(null, "dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "ModbusDevice.dll") }.Concat(args).ToArray());
            // Waits up to 30 seconds (300 polls of 100 ms) for the device's ready line.
            WaitFor(lines, "Listening on");
            return process;
        }

        /// <summary>
        /// Makes a socat pty pair and returns its two link paths.
        /// </summary>
        public (string A, string B) PtyPair()
        {
            string a = File("ttyA"), b = File("ttyB");
            // Each end is a raw pty without echo, reachable through its link path in Dir.
            Start(null, "socat", "-d", "-d", "pty,raw,echo=0,link=" + a, "pty,raw,echo=0,link=" + b);
            // Polls for up to 10 seconds for both links and returns the paths whether or not they
            // appeared.
            for (int i = 0; i < 100 && !(System.IO.File.Exists(a) && System.IO.File.Exists(b)); i++)
                Thread.Sleep(100);
            return (a, b);
        }

        /// <summary>
        /// Runs Modloader to its end; onLine sees each line it prints as it comes.
        /// </summary>
        public (int Code, string Output) Modloader(Action<string> onLine, params string[] args)
        {
            var (process, lines) = Start(onLine, "dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Modloader.dll") }.Concat(args).ToArray());
            // Gives a run two minutes before failing the test; the process is left for Dispose to
            // kill.
            if (!process.WaitForExit(120000))
                throw new TimeoutException("Modloader did not end");
            // The untimed WaitForExit also waits until redirected output has been fully read, so
            // the list is complete before it is joined.
            process.WaitForExit();
            lock (lines) return (process.ExitCode, string.Join("\n", lines));
        }

        public (int Code, string Output) Modloader(params string[] args) { return Modloader(null, args); }

        static void WaitFor(List<string> lines, string text)
        {
            // On timeout the exception carries every line captured so far.
            for (int i = 0; i < 300; i++)
            {
                lock (lines)
                    if (lines.Any(l => l.Contains(text)))
                        return;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no line with " + text + ": " + string.Join("\n", lines));
        }

        public void Dispose()
        {
            foreach (Process process in started)
                if (!process.HasExited)
                    process.Kill(true);
        }
    }
}
