/*
 * Runs the successful paths against the ModbusDevice board: an update over TCP, one over a socat
 * pty pair, and an EEPROM update. The TCP tests run again afterwards to show that a second run
 * with nothing newer ends with code 4.
 */
using System.IO;
using Xunit;

namespace Modloader.Tests
{
    /// <summary>
    /// Modloader and the stand-in board, each run as a process.
    /// </summary>
    public class UpdateTests
    {
        internal static string[] Tcp(int port, string app, params string[] more)
        {
            // The same host and port are passed twice, and the slave id is fixed at 1.
            return ["tcp", "127.0.0.1", port.ToString(), "127.0.0.1", port.ToString(), "1", "-p", app, .. more];
        }

        internal static string App(Processes run, ushort signature = 0x1234)
        {
            return MotFile.Write(run.File("app.mot"), 0, (0, MotFile.App(signature, 1, 2, 0, 0)));
        }

        [Fact]
        public void TcpUpdatesAnOlderAppLeavesTheSameVersionAndReloadsWithR()
        {
            using Processes run = new Processes();
            int appPort = Processes.FreePort(), bootPort = Processes.FreePort();
            run.Device("tcp", "--version", "1.1.0.0", appPort.ToString(), bootPort.ToString());
            string[] args = { "tcp", "127.0.0.1", appPort.ToString(), "127.0.0.1", bootPort.ToString(), "1", "-p", App(run) };

            var (code, output) = run.Modloader(args);
            Assert.Equal(0, code);
            Assert.Contains("100%", output);
            string log = File.ReadAllText(run.File("Log.txt"));
            Assert.All(new[] { "Programming OK", "Checksum OK", "Starting app" }, line => Assert.Contains(line, log));

            (code, output) = run.Modloader(args);
            Assert.Equal(4, code);
            Assert.Contains("Restarting app", output);

            (code, output) = run.Modloader([.. args, "-r"]);
            Assert.Equal(0, code);
            Assert.Contains("Reload switch: Force update!", output);
        }

        [Fact]
        public void SerialUpdatesThroughAPtyPair()
        {
            using Processes run = new Processes();
            var (modloaderEnd, deviceEnd) = run.PtyPair();
            run.Device("serial", "--version", "1.1.0.0", deviceEnd);

            var (code, output) = run.Modloader("serial", modloaderEnd, "9600", "1", "-p", App(run));
            // Passing output as the message shows the whole run when the code isn't 0.
            Assert.True(code == 0, output);
            Assert.Contains("Checksum OK", output);
        }

        [Fact]
        public void AnEepromImageIsProgrammedIntoZoneTwo()
        {
            using Processes run = new Processes();
            int port = Processes.FreePort();
            run.Device("tcp", "--version", "1.2.0.0", port.ToString());
            // 64 zero bytes with offset 8 leave the checksum at 0xA5, stored as A5 00 in the last
            // two bytes.
            string eeprom = MotFile.Write(run.File("eeprom.mot"), 8, (0, new byte[64]));

            var (code, output) = run.Modloader(Tcp(port, App(run), "-x", eeprom));
            Assert.True(code == 0, output);
            Assert.Contains("External eeprom valid: No! Will update!", output);
            Assert.Contains("Update data in external EEPROM", output);

            (code, output) = run.Modloader(Tcp(port, App(run), "-x", eeprom));
            Assert.Equal(4, code);
            Assert.Contains("External eeprom valid: Yes", output);
        }
    }
}
