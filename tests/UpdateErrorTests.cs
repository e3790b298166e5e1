/*
 * Each test starts the ModbusDevice board and Modloader as processes and checks the exit code and
 * output of one failing path. The paths covered are a signature mismatch (5), an image past the
 * flash zone (6), no reply or a lost board (8), no listener (3), bad arguments (1) and a bad file
 * (2).
 */
using System.IO;
using Xunit;

namespace Modloader.Tests
{
    /// <summary>
    /// The update's error paths, with Modloader and the stand-in board run as processes.
    /// </summary>
    public class UpdateErrorTests
    {
        [Fact]
        public void AnotherBoardTypeIsRefusedAndTheLogGoesWhereMinusLSays()
        {
            using Processes run = new Processes();
            int port = Processes.FreePort();
            // The board reports signature ABCD, while App(run) writes 0x1234.
            run.Device("tcp", "--signature", "ABCD", "--version", "1.1.0.0", port.ToString());

            var (code, output) = run.Modloader(UpdateTests.Tcp(port, UpdateTests.App(run), "-l", "run.log"));
            Assert.Equal(5, code);
            Assert.Contains("See log file run.log for details", output);
            // -l sends the log to run.log in the run folder, and the next assert shows Log.txt is
            // then not written.
            Assert.Contains("Slave signature does not match", File.ReadAllText(run.File("run.log")));
            Assert.False(File.Exists(run.File("Log.txt")));
        }

        [Fact]
        public void AnImagePastTheFlashZoneIsRefusedByAddress()
        {
            using Processes run = new Processes();
            int port = Processes.FreePort();
            run.Device("tcp", port.ToString());
            // The second segment starts at 0x8000, far beyond the 0x200-byte image; Write puts the
            // checksum into that segment's last two bytes.
            string app = MotFile.Write(run.File("big.mot"), 0, (0, MotFile.App(0x1234, 1, 2, 0, 0)), (0x8000, new byte[16]));

            Assert.Equal(6, run.Modloader(UpdateTests.Tcp(port, app)).Code);
        }

        [Fact]
        public void ASlaveIdNobodyAnswersIsACommunicationError()
        {
            using Processes run = new Processes();
            int port = Processes.FreePort();
            // The board answers as slave 2, while Tcp always asks for slave 1.
            run.Device("tcp", "--slave", "2", "--version", "1.1.0.0", port.ToString());

            var (code, output) = run.Modloader(UpdateTests.Tcp(port, UpdateTests.App(run)));
            Assert.Equal(8, code);
            Assert.Contains("NORESPONSE", output);
        }

        [Fact]
        public void ABoardLostBeforeTheValidityQueryIsACommunicationError()
        {
            using Processes run = new Processes();
            int port = Processes.FreePort();
            var device = run.Device("tcp", port.ToString());

            // onLine runs on an output thread while Modloader keeps going, so the board dies right
            // after programming and before the next request.
            var (code, output) = run.Modloader(line => { if (line == "Programming OK") device.Kill(); }, UpdateTests.Tcp(port, UpdateTests.App(run)));
            Assert.Equal(8, code);
            Assert.Contains("'program valid request' failed", output);
        }

        [Fact]
        public void NothingListeningMeansThePortCannotOpen()
        {
            using Processes run = new Processes();
            // The port from FreePort has no listener.
            Assert.Equal(3, run.Modloader(UpdateTests.Tcp(Processes.FreePort(), UpdateTests.App(run))).Code);
        }

        [Fact]
        public void AWrongCommandLineShowsTheHelpAndIsLogged()
        {
            using Processes run = new Processes();
            string app = UpdateTests.App(run);
            // Three argument lists the program must refuse; the last two carry a host that is not
            // an address and an octet above 255.
            foreach (string[] args in new[] {
                new[] { "serial", "COM1", "57600", "1", "-p", app },
                new[] { "tcp", "abc", "502", "127.0.0.1", "502", "1", "-p", app },
                new[] { "tcp", "127.0.0.1", "502", "127.0.0.256", "502", "1", "-p", app } })
            {
                var (code, output) = run.Modloader(args);
                Assert.Equal(1, code);
                Assert.Contains("Parameters:", output);
            }
            // Split yields one piece more than there are matches, so this counts three entries:
            // the file gains one entry per refused run instead of being overwritten.
            Assert.Equal(3, File.ReadAllText(run.File("CommandLineErrors.txt")).Split("Global return code: CommandLineError").Length - 1);
            Assert.False(File.Exists(run.File("Log.txt")));
        }

        [Fact]
        public void ABadFileEndsTheRunBeforeAnyPortOpens()
        {
            using Processes run = new Processes();
            int port = Processes.FreePort();
            string app = UpdateTests.App(run);
            // The second record overlaps the first; the checksum fits the records as they stand.
            string eeprom = MotFile.Write(run.File("eeprom.mot"), 8, (0, new byte[16]), (8, new byte[16]), (0x18, new byte[16]));

            // Nothing listens on this port, so getting code 2 here rather than the 3 of an
            // unopenable port shows the file check comes first. The same holds for the overlapping
            // eeprom file below.
            Assert.Equal(2, run.Modloader(UpdateTests.Tcp(port, run.File("missing.mot"))).Code);
            var (code, output) = run.Modloader(UpdateTests.Tcp(port, app, "-x", eeprom));
            Assert.Equal(2, code);
            Assert.Contains("not in strictly ascending address order", output);
        }
    }
}
