/*
 * Loads S-record application images built by MotFile through AppDataFile, each with a program
 * block size of 128. A good image must load and pass verifyApp and verifyChecksum, and must give
 * back its signature and version. A well-formed but changed record must fail the checksum check,
 * and a cut line must fail the load itself.
 */
using System.IO;
using ConsolelogSpace;
using Xunit;

namespace Modloader.Tests
{
    public class DataFileTests
    {
        static AppDataFile Load(string path, out ExitCode loaded)
        {
            AppDataFile file = new AppDataFile(new Consolelog());
            file.FilePath = path;
            file.ProgramBlocksize = 128;
            loaded = file.loadFile();
            return file;
        }

        [Fact]
        public void AnApplicationImagePassesItsChecksAndGivesSignatureAndVersion()
        {
            string dir = Directory.CreateTempSubdirectory("datafile").FullName;
            string path = MotFile.Write(Path.Combine(dir, "app.mot"), 0, (0, MotFile.App(0xBEEF, 1, 2, 3, 4)));
            // The load must still succeed with a trailing blank line, and must still report four
            // records.
            File.AppendAllText(path, "\n");

            AppDataFile file = Load(path, out ExitCode loaded);
            Assert.Equal(ExitCode.Success, loaded);
            Assert.Equal(4, file.GetNumberOfRecords());
            Assert.Equal(ExitCode.Success, file.verifyApp());
            Assert.Equal(ExitCode.Success, file.verifyChecksum());
            Assert.Equal(0xBEEF, file.FileAppSignature);
            Assert.Equal((1, 2, 3, 4), (file.fileAppVersion.Major, file.fileAppVersion.Minor, file.fileAppVersion.Revision, file.fileAppVersion.Build));
        }

        [Fact]
        public void AWrongChecksumOrABrokenLineIsAFileError()
        {
            string dir = Directory.CreateTempSubdirectory("datafile").FullName;
            string path = MotFile.Write(Path.Combine(dir, "app.mot"), 0, (0, MotFile.App(0xBEEF, 1, 2, 3, 4)));
            string[] lines = File.ReadAllLines(path);

            // A well-formed S1 line of 32 zero bytes at 0x80 replaces the fifth line, so every
            // record still parses and the load succeeds, but verifyChecksum must now report a file
            // error.
            lines[4] = MotFile.S1Line(0x80, new byte[32]);
            File.WriteAllLines(path, lines);
            AppDataFile file = Load(path, out ExitCode loaded);
            Assert.Equal(ExitCode.Success, loaded);
            Assert.Equal(ExitCode.SRecordFileError, file.verifyChecksum());

            // Cut to 20 characters, the line keeps 18 hex digits, which give 9 bytes, while its
            // count byte still says 0x23 (32 data bytes + 3), so the SRecord constructor rejects
            // the byte count and loadFile must return SRecordFileError.
            lines[4] = lines[4].Substring(0, 20);
            File.WriteAllLines(path, lines);
            Load(path, out loaded);
            Assert.Equal(ExitCode.SRecordFileError, loaded);
        }
    }
}
