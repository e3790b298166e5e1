/*
 * Checks SRecord parsing and writing, and SRecordManager's loading, sorting, address queries,
 * continuity check and the two ways it cuts records into transfer blocks. Test records hold bytes
 * equal to the low byte of their own address, so the content of any block shows where it came
 * from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SRecord;
using Xunit;

namespace Modloader.Tests
{
    public class SRecordTests
    {
        static SRecordManager Manager(params (int Address, int Length)[] records)
        {
            SRecordManager manager = new SRecordManager();
            manager.Records = records.Select(r => new SRecord.SRecord(MotFile.S1Line(r.Address, Enumerable.Range(r.Address, r.Length).Select(i => (byte)i).ToArray()))).ToList();
            return manager;
        }

        [Fact]
        public void LinesOfEachTypeParseAndAnS1LineIsWrittenBack()
        {
            // S2 has a 3-byte address: count 08 covers three address bytes, four data bytes and
            // the checksum 84, the complement of the byte sum 0x7B.
            SRecord.SRecord s2 = new SRecord.SRecord("S2080123450102030484");
            Assert.Equal((2, 0x012345u, 4), (s2.RecordType, s2.MemoryAddress, s2.DataByteCount));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, s2.DataBytes);

            // S3 has a 4-byte address; count 07 leaves two data bytes after it, then the checksum.
            SRecord.SRecord s3 = new SRecord.SRecord("S30712345678AABB7F");
            Assert.Equal((3, 0x12345678u), (s3.RecordType, s3.MemoryAddress));
            Assert.Equal(new byte[] { 0xAA, 0xBB }, s3.DataBytes);

            // Count 06, address 0x1000, data 10 20 30; MakeS1String rebuilds the count as
            // DataByteCount + 3 and the same checksum 89, so the line comes back unchanged.
            Assert.Equal("S106100010203089", new SRecord.SRecord("S106100010203089").MakeS1String());
        }

        [Theory]
        [InlineData("X106100010203089", "Not an S-record")]
        [InlineData("S1061000102030ZZ", "not hex")]
        [InlineData("S107100010203089", "byte count")]
        [InlineData("S106100010203088", "checksum")]
        public void BrokenLinesSayWhatIsWrong(string line, string message)
        {
            Exception e = Assert.ThrowsAny<Exception>(() => new SRecord.SRecord(line));
            Assert.Contains(message, e.Message);
        }

        [Fact]
        public void AFileLoadsSortsAndIsWrittenAsS1()
        {
            string dir = Directory.CreateTempSubdirectory("srecord").FullName;
            string path = Path.Combine(dir, "in.mot");
            // Out of order on purpose, with a header, a blank line and an S9 end record around the
            // two data records.
            File.WriteAllLines(path, new[] { "S00600004844521B", MotFile.S1Line(0x1010, new byte[] { 5, 6 }), "", MotFile.S1Line(0x1000, Enumerable.Range(0, 16).Select(i => (byte)i).ToArray()), "S9030000FC" });

            SRecordManager manager = new SRecordManager(path);
            manager.Sort();
            manager.DumpRecordInfo();
            // The highest address is 0x1010 + 2 - 1; the 18 bytes are 16 + 2 from the data records
            // only, so the header and end records add nothing.
            Assert.Equal((0x1000u, 0x1011u, 18u), (manager.GetLowestAddress(), manager.GetHighestAddress(), manager.GetDataByteCount()));
            // The span crosses two records: 14 and 15 end the first, and 5 and 6 start the second.
            Assert.True(manager.GetDatabytesAt(0x100E, 4, out byte[] span));
            Assert.Equal(new byte[] { 14, 15, 5, 6 }, span);

            manager.WriteS1File(Path.Combine(dir, "out.mot"));
            // Reloading the written file gives just the two data records, in address order.
            Assert.Equal(new[] { 0x1000u, 0x1010u }, new SRecordManager(Path.Combine(dir, "out.mot")).Records.Select(r => r.MemoryAddress));
        }

        [Fact]
        public void AscendingRecordsMayLeaveGapsButMayNotOverlapOrStepBack()
        {
            // Records that touch or leave a gap pass; one that starts inside the one before it
            // (0x08 < 0x10) or below it fails.
            Assert.True(Manager((0x00, 16), (0x10, 16), (0x40, 16)).ValidateContinuity());
            Assert.False(Manager((0x00, 16), (0x08, 16)).ValidateContinuity());
            Assert.False(Manager((0x10, 16), (0x00, 16)).ValidateContinuity());
        }

        [Fact]
        public void TransferBlocksAreCutToSizeAndStartAnewAtGaps()
        {
            // 0x00 to 0x27 is one run over two records, so it is cut into 32 bytes and the 8 left
            // over; the gap before 0x100 starts a new block.
            List<SRecord.SRecord> blocks = Manager((0x00, 24), (0x18, 16), (0x100, 16)).BuildNewTransferRecords2(32);
            Assert.Equal(new[] { (0x00u, 32), (0x20u, 8), (0x100u, 16) }, blocks.Select(b => (b.MemoryAddress, b.DataBytes.Length)));
            Assert.Equal(Enumerable.Range(0x20, 8).Select(i => (byte)i), blocks[1].DataBytes);
        }

        [Fact]
        public void PaddedTransferBlocksStayWithinTheirSize()
        {
            // Two 16-byte records with a 2-byte gap: 68 characters once padded.
            List<SRecord.SRecord> padded = Manager((0x00, 16), (0x12, 16)).BuildNewTransferRecords(80);
            Assert.Single(padded);
            Assert.Equal(34, padded[0].DataByteCount);
            // Bytes 15 to 18: the last byte of the first record, the two 0xFF filling 0x10 and
            // 0x11, and the first byte of the second record.
            Assert.Equal(new byte[] { 15, 0xFF, 0xFF, 0x12 }, padded[0].DataBytes.Skip(15).Take(4));

            List<SRecord.SRecord> split = Manager((0x00, 16), (0x12, 16)).BuildNewTransferRecords(40);
            // Here the size caps the hex text at 40 characters, or 20 bytes, too small for the
            // padded 68, so each record becomes its own block at its own address.
            Assert.All(split, b => Assert.True(b.Data.Length <= 40));
            Assert.Equal(new[] { 0x00u, 0x12u }, split.Select(b => b.MemoryAddress));
        }
    }
}
