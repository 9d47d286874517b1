/*
 * Tests image handling in memory: which ranges of an upload reach the ECU in each write mode, the
 * EMS23 structure check, the EMS24 write plan, the digest of a blank sector and Intel HEX
 * flattening. Images are built from filled buffers and have their container checksums repaired.
 * Each test then spoils one spot, so that only that change can trip a check.
 */
using System;
using System.Text;
using Welvetro;
using Xunit;

namespace Tests
{
    public class FormatTests
    {
        static byte[] Filled(int size, byte value)
        {
            byte[] b = new byte[size];
            for (int i = 0; i < size; i++) b[i] = value;
            return b;
        }

        [Fact]
        public void EepromWriteTakesOnlyTheDataAreaFromTheFile()
        {
            byte[] file = Filled(0x400000, 0x11), ecu = Filled(0x400000, 0x22);
            string info;
            // The file is all 0x11 and the ECU all 0x22. In Eeprom mode the file's bytes must
            // appear from 0x018000 through 0x03FFFF, and the ECU's bytes just outside it, at
            // 0x017FFF and 0x040000.
            byte[] e = WriteScope.EffectiveImage(WriteMode.Eeprom, ChecksumFamily.Welvetro, file, ecu, out info);
            Assert.Equal(new byte[] { 0x22, 0x11, 0x22, 0x11, 0x11, 0x22 },
                new[] { e[0x017FFF], e[0x018000], e[0x01C000], e[0x020000], e[0x03FFFF], e[0x040000] });
            // Micro mode takes the file at offsets 0 and 0x01C000 but keeps the ECU's bytes at
            // 0x018000 and 0x020000, so it is not simply the complement of the Eeprom range.
            byte[] m = WriteScope.EffectiveImage(WriteMode.Micro, ChecksumFamily.Welvetro, file, ecu, out info);
            Assert.Equal(new byte[] { 0x11, 0x22, 0x11, 0x22 }, new[] { m[0], m[0x018000], m[0x01C000], m[0x020000] });
        }

        static byte[] GoodEms23Image()
        {
            byte[] img = Filled(0x400000, 0xFF);
            img[1] = 0x5A; img[0] = 0x01; img[2] = img[3] = 0;
            // The repair runs after the header bytes are set, so the checksums cover them and the
            // image passes the structure check.
            Checksums.RepairContainer(img);
            return img;
        }

        [Fact]
        public void StructureCheckRefusesASpoiledImage()
        {
            Assert.Null(Ems23WriteProtocol.CheckImageStructure(GoodEms23Image()));
            byte[] img = GoodEms23Image();
            img[1] = 0;
            // Clearing header byte 1 after the repair must be reported as a boot word problem.
            Assert.Contains("boot word", Ems23WriteProtocol.CheckImageStructure(img));
            img = GoodEms23Image();
            // A one-bit flip at 0x200 leaves the repaired checksums stale; the message must name
            // 0x3FC.
            img[0x200] ^= 1;
            Assert.Contains("0x3FC", Ems23WriteProtocol.CheckImageStructure(img));
            img = GoodEms23Image();
            // A 13-byte ASCII tag written at 0x040000 without a new repair must be reported as a
            // wrong block.
            Encoding.ASCII.GetBytes("v=1;o=060000;", 0, 13, img, 0x040000);
            Assert.Contains("WRONG BLOCK", Ems23WriteProtocol.CheckImageStructure(img));
        }

        static byte[] Ems24Backup()
        {
            // An image of 0x840000 bytes of 0xFF gets a header at 0, ASCII text at 8 and 0x1000,
            // and 0x800 zero bytes at 0x4000, the sector the plan test blanks again.
            byte[] img = Filled(0x840000, 0xFF);
            new byte[] { 0x01, 0x5A, 0, 0, 0x00, 0x80, 0x10, 0x00 }.CopyTo(img, 0);
            Encoding.ASCII.GetBytes("81481A1510202020421673").CopyTo(img, 8);
            Encoding.ASCII.GetBytes("TRW BOOT-").CopyTo(img, 0x1000);
            for (int i = 0x4000; i < 0x4800; i++) img[i] = 0;
            Checksums.RepairContainer(img);
            return img;
        }

        [Fact]
        public void PlanWritesTheBootBlockLastAndRefusesABadOne()
        {
            byte[] file = Ems24Backup();
            for (int i = 0x4000; i < 0x4800; i++) file[i] = 0xFF;   // boot block: a sector becomes blank
            file[0x140000] = 0;                                     // code block 05
            file[0x810000] = 0;                                     // data block 21
            Ems24FileProblem problem;
            // The problem value from Normalize is not checked here.
            Ems24Input input = Ems24Scope.Normalize(file, "x_All", Ems24Area.All, out problem);
            Ems24Plan plan = Ems24Scope.Prepare(input, Ems24Backup(), Ems24Area.All);
            Assert.True(plan.Ok);
            // The changed blocks are 0x05, 0x21 and the boot block 0x00. The boot block must come
            // last even though its change lies at the lowest address.
            Assert.Equal(new[] { 0x05, 0x21, 0x00 }, plan.Blocks);

            // Clearing byte 0 spoils the boot word, so Prepare must refuse the plan and list
            // BootWord among its problems.
            file[0] = 0;
            plan = Ems24Scope.Prepare(Ems24Scope.Normalize(file, "x_All", Ems24Area.All, out problem), Ems24Backup(), Ems24Area.All);
            Assert.False(plan.Ok);
            Assert.Contains(Ems24BootProblem.BootWord, plan.Problems);
        }

        [Fact]
        public void BlankSectorDigestIsCrc32DThenCrc32OfTwoKbOfFF()
        {
            // Both checksum families and both protocols' constants must give these same eight
            // bytes for a 2048-byte sector of 0xFF at offset 0.
            byte[] expected = { 0x45, 0x51, 0x0D, 0x39, 0x3F, 0x55, 0xD1, 0x7F };
            byte[] blank = Filled(2048, 0xFF);
            Assert.Equal(expected, Checksums.SectorDigest(ChecksumFamily.Welvetro, blank, 0));
            Assert.Equal(expected, Checksums.SectorDigest(ChecksumFamily.Ems24, blank, 0));
            Assert.Equal(expected, Ems23WriteProtocol.BlankSectorDigest);
            Assert.Equal(expected, Ems24Protocol.BlankSectorDigest);
        }

        [Fact]
        public void HexRecordsOutOfOrderFlattenFromTheLowestAddress()
        {
            string path = System.IO.Path.GetTempFileName();
            // The record for address 0x0010 comes before the one for 0x0000, and the end-of-file
            // record closes the list.
            System.IO.File.WriteAllLines(path, new[] { ":02001000AABB89", ":0100000011EE", ":00000001FF" });
            uint start;
            byte[] data = HexFile.ToArray(HexFile.Read(path), out start);
            System.IO.File.Delete(path);
            Assert.Equal(0u, start);
            // Byte 1 lies in the gap between the two records and must read 0xFF.
            Assert.Equal(new byte[] { 0x11, 0xFF, 0xAA, 0xBB }, new[] { data[0], data[1], data[0x10], data[0x11] });
        }
    }
}
