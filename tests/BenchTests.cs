/*
 * Runs BenchRead's read, quick write, digest compare, verify, EMS2.2 read and identify jobs the
 * way the program calls them, through an RP1210 adapter DLL that config/rp1210.ini names as the
 * driver. Place writes Rp1210Adapter.ini, which gives the adapter its ECU family, the flash.bin it
 * serves and optional fault lines. Ems23Flash and Ems24Flash build repeatable images: 0xFF fill, a
 * header, an identity string at 0x040000 carrying Vin, seeded random regions and repaired
 * checksums. Results are then compared byte for byte with flash.bin or with the image. Both .ini
 * files live in the shared output folder, and DashboardTests calls Place too, which is why both
 * classes sit in the Bench collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Welvetro;
using Xunit;

namespace Tests
{
    // The bench jobs through BenchRead as the program calls them, on the adapter stand-in
    // (stubs/Rp1210Adapter), which config/rp1210.ini names as the driver.
    [Collection("Bench")]
    public class BenchTests
    {
        /// <summary>
        /// Written into both built images and expected back by these tests and by DashboardTests.
        /// </summary>
        internal const string Vin = "YV2RT40A8KB123456";
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Collects every message BenchRead logs; tests search it for READ VERIFIED.
        /// </summary>
        readonly List<string> log = new List<string>();
        /// <summary>
        /// Folder of the current ECU, set by Ecu and read by EcuFlash and the backup paths.
        /// </summary>
        string tmp;

        // Puts the stand-in ECU in place: its family, its flash file and fault settings.
        string Ecu(string family, byte[] flash, string more = "") { return tmp = Place(family, flash, more); }

        /// <summary>
        /// Each call makes a new GUID-named folder under the temp path, so no two ECUs share a
        /// flash.bin. The adapter .ini is overwritten, so the most recent call decides what the
        /// adapter serves. Extra lines in more (for example StopReadsAt= or Damaged=) are appended
        /// after Flash=.
        /// </summary>
        internal static string Place(string family, byte[] flash, string more = "")
        {
            string tmp = Path.Combine(Path.GetTempPath(), "bench-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            File.WriteAllBytes(Path.Combine(tmp, "flash.bin"), flash);
            File.WriteAllText(Path.Combine(Dir, "Rp1210Adapter.ini"), "[Ecu]\nFamily=" + family + "\nFlash=" + Path.Combine(tmp, "flash.bin") + "\n" + more);
            File.WriteAllText(Path.Combine(Dir, "config", "rp1210.ini"), "[Connection]\nDriver=Rp1210Adapter.dll\n");
            return tmp;
        }

        /// <summary>
        /// Reads flash.bin back after a job, to see what the adapter now holds.
        /// </summary>
        byte[] EcuFlash() { return File.ReadAllBytes(Path.Combine(tmp, "flash.bin")); }

        // The settings the work window gives, with the OFF countdown at 0 s.
        BenchRead Bench()
        {
            // Device 16, channel 1, no auto detection, guided power cycles with a 0 s off time,
            // and listen, probe and block timeouts of 10 to 50 ms.
            return new BenchRead { Log = log.Add, DeviceId = 16, Channel = 1, AutoDetect = false, BootWaitSeconds = 1, Guided = true,
                                   GuidedCycles = 8, GuidedOffSeconds = 0, GuidedOnWindow = 10, LifeListenMs = 10, ProbeFirstMs = 10, BlockTimeoutMs = 50 };
        }

        /// <summary>
        /// A fixed seed gives the same bytes on every run, so two images built alike are equal.
        /// </summary>
        static void Random(byte[] b, int at, int len, int seed)
        {
            var part = new byte[len];
            new Random(seed).NextBytes(part);
            part.CopyTo(b, at);
        }

        internal static byte[] Ems23Flash()
        {
            // 0x408000 bytes, 4 MiB plus 32 KiB, all 0xFF before the parts below are placed.
            byte[] f = Enumerable.Repeat((byte)0xFF, 0x408000).ToArray();
            new byte[] { 0x01, 0x5A, 0, 0 }.CopyTo(f, 0);
            Encoding.ASCII.GetBytes("EMS23UNIT0000000000042").CopyTo(f, 8);
            // AutoIdentify reports the b= value of this string as "Software (0x040000)".
            Encoding.ASCII.GetBytes("v=1;b=21345678P02;d=20190501;vin=" + Vin + ";").CopyTo(f, 0x040000);
            Random(f, 0x100000, 0x100000, 1);
            Random(f, 0x400000, 0x8000, 2);
            // Checksums are repaired last, after every byte of the image is placed.
            Checksums.RepairContainer(f);
            return f;
        }

        internal static byte[] Ems24Flash()
        {
            byte[] f = Enumerable.Repeat((byte)0xFF, 0x840000).ToArray();
            new byte[] { 0x01, 0x5A, 0, 0, 0x00, 0x80, 0x10, 0x00 }.CopyTo(f, 0);
            Encoding.ASCII.GetBytes("81481A1510202020421673").CopyTo(f, 8);
            Encoding.ASCII.GetBytes("TRW BOOT-").CopyTo(f, 0x1000);
            // Clears 0x4000 to 0x47FF, 2 KiB.
            for (int i = 0x4000; i < 0x4800; i++) f[i] = 0;
            Encoding.ASCII.GetBytes("v=1;b=21345678P02;vin=" + Vin + ";").CopyTo(f, 0x040000);
            Random(f, 0x140000, 0x40000, 3);
            Random(f, 0x800000, 0x10000, 4);
            Checksums.RepairContainer(f);
            return f;
        }

        /// <summary>
        /// Copies len bytes starting at at into a new array.
        /// </summary>
        static byte[] Part(byte[] b, int at, int len) { var r = new byte[len]; Array.Copy(b, at, r, 0, len); return r; }

        [Fact]
        public void Ems23ReadGivesTheEcuFlashVerified()
        {
            byte[] flash = Ems23Flash();
            string raw = Path.Combine(Ecu("EMS2.3", flash), "read.raw");
            // The read file must equal the whole image, so the two ranges together are expected to
            // cover it.
            Bench().Run(Loader831.Bytes, raw, new uint[,] { { 0, FlashMap.Ems23Size }, { FlashMap.Ems23Size, FlashMap.Ems23IntFl } });
            Assert.True(flash.SequenceEqual(File.ReadAllBytes(raw)));
            Assert.Contains(log, l => l.Contains("READ VERIFIED"));
        }

        [Fact]
        public void Ems23QuickWriteChangesOnlyTheDifferingWindowAndKeepsABackup()
        {
            byte[] flash = Ems23Flash();
            Ecu("EMS2.3", flash);
            // The file to write is the first 0x400000 bytes, 4 MiB.
            byte[] image = Part(flash, 0, 0x400000);
            // One changed byte, inside the window 0x180000 to 0x1FFFFF where every erase is later
            // expected.
            image[0x180010] ^= 0xFF;
            var erased = new List<uint>();
            BenchRead bench = Bench();
            // SectorStep is called with a verb and an address; only the "Erasing" calls are kept.
            bench.SectorStep = (verb, a) => { if (verb == "Erasing") erased.Add(a); };
            string backup;
            byte[] expected = bench.RunQuickBackupWrite(Loader831.Bytes, image, Path.Combine(tmp, "backups"), L0Mode.CloneFileL0, b => L0Mode.CloneFileL0, log.Add, p => { }, out backup);
            Assert.True(erased.Count > 0 && erased.All(a => a >= 0x180000 && a < 0x200000));
            Assert.True(expected.SequenceEqual(Part(EcuFlash(), 0, 0x400000)));
            // The backup holds the ECU's first 4 MiB as they were before the write.
            Assert.True(Part(flash, 0, 0x400000).SequenceEqual(File.ReadAllBytes(backup)));
            Assert.Null(bench.ByteCheckIncomplete);

            // Writing the result again finds no difference: the call returns null and gives no
            // backup path.
            Assert.Null(Bench().RunQuickBackupWrite(Loader831.Bytes, expected, Path.Combine(tmp, "backups"), L0Mode.CloneFileL0, b => L0Mode.CloneFileL0, log.Add, p => { }, out backup));
            Assert.Null(backup);
        }

        [Fact]
        public void Ems23DigestCompareListsTheDifferingSectors()
        {
            byte[] flash = Ems23Flash();
            Ecu("EMS2.3", flash);
            byte[] image = Part(flash, 0, 0x400000);
            image[0x100900] ^= 1;
            image[0x3FFFFF] ^= 1;
            // With 2 KiB sectors, 0x100900 lies in the sector at 0x100800 and 0x3FFFFF in the one
            // at 0x3FF800.
            Assert.Equal(new[] { 0x100800, 0x3FF800 }, Bench().RunDigestCompare(Loader831.Bytes, image, log.Add, p => { }));
        }

        [Fact]
        public void Ems24ReadGivesTheEcuFlashAndIdentity()
        {
            byte[] flash = Ems24Flash();
            string raw = Path.Combine(Ecu("EMS2.4", flash), "read.raw");
            BenchRead bench = Bench();
            bench.RunEms24ReadArea(Ems24Area.All, raw);
            Assert.True(flash.SequenceEqual(File.ReadAllBytes(raw)));
            Assert.Equal(Vin, bench.LastEms24Identity.Vin);
        }

        [Fact]
        public void Ems24QuickWriteAndVerify()
        {
            byte[] flash = Ems24Flash();
            Ecu("EMS2.4", flash);
            byte[] file = (byte[])flash.Clone();
            file[0x140800] ^= 0xFF;                                     // code block 05, ECU 0x940800
            // Verify returns the differing addresses as ECU addresses, not as file offsets.
            Assert.Equal(new[] { 0x940800 }, Bench().RunEms24Verify(file, true, true));

            Ems24FileProblem problem;
            Ems24Input input = Ems24Scope.Normalize(file, "x_All", Ems24Area.All, out problem);
            Ems24WriteResult r = Bench().RunEms24QuickWrite(input, Ems24Area.All, Path.Combine(tmp, "backups"), null, null);
            // Only block 05, which holds the changed byte, is erased.
            Assert.Equal(new[] { 0x05 }, r.ErasedBlocks);
            Assert.True(file.SequenceEqual(EcuFlash()));
            // The backup must hold the ECU's contents from before the write.
            Assert.True(flash.SequenceEqual(File.ReadAllBytes(r.BackupPath)));
            Assert.Null(r.ByteCheckIncomplete);

            // The same input a second time reports NothingToWrite.
            Assert.True(Bench().RunEms24QuickWrite(input, Ems24Area.All, Path.Combine(tmp, "backups"), null, null).NothingToWrite);
            Assert.Empty(Bench().RunEms24Verify(file, true, true));
            // Ems24BootBlockAtRisk is a static flag of BenchRead; it must stay false after these
            // writes.
            Assert.False(BenchRead.Ems24BootBlockAtRisk);
        }

        [Fact]
        public void Ems22ReadGivesTheDtfAndShadow()
        {
            // 0x201000 random bytes: the Dtf expected back is the first 0x200000 and the Shadow
            // the 0x400 bytes after it.
            var flash = new byte[0x201000];
            Random(flash, 0, flash.Length, 5);
            Ecu("EMS2.2", flash);
            // One power cycle with 0 s off and 2 s on.
            var o = new Ems22Options { DeviceId = 16, Channel = 1, OutPath = Path.Combine(tmp, "read", "ems22"), OffSeconds = 0, OnSeconds = 2, Cycles = 1 };
            // ManualEms22Power passes its power instructions to the same log.
            Ems22ReadResult r = Bench().RunEms22Read(o, new ManualEms22Power(log.Add));
            Assert.True(Part(flash, 0, 0x200000).SequenceEqual(r.Dtf));
            Assert.True(Part(flash, 0x200000, 0x400).SequenceEqual(r.Shadow));
        }

        [Fact]
        public void AutoIdentifyReportsTheFamilyAndTheVin()
        {
            Ecu("EMS2.3", Ems23Flash());
            var fields = new Dictionary<string, string>();
            EcuFamilyId found = EcuFamilyId.Unknown;
            BenchRead bench = Bench();
            // Every field AutoIdentify reports lands in the dictionary under its label.
            bench.InfoField = (k, v) => fields[k] = v;
            bench.FamilyDetected = id => found = id;
            bench.AutoIdentify();
            // The EMS2.3 image is reported under EcuFamilyId.Welvetro.
            Assert.Equal(EcuFamilyId.Welvetro, found);
            Assert.Equal(Vin, fields["VIN"]);
            Assert.Equal("21345678P02", fields["Software (0x040000)"]);
        }

        [Fact]
        public void StopBeforeTheFirstEraseWritesNothing()
        {
            byte[] flash = Ems23Flash();
            Ecu("EMS2.3", flash);
            byte[] image = Part(flash, 0, 0x400000);
            image[0x180010] ^= 0xFF;
            BenchRead bench = Bench();
            // Cancellation is asked for at the very first sector step, so the job throws
            // OperationCanceledException before anything is erased.
            bench.SectorStep = (verb, a) => bench.CancelRequested = true;
            string backup;
            Assert.Throws<OperationCanceledException>(() => bench.RunQuickBackupWrite(Loader831.Bytes, image, Path.Combine(tmp, "backups"), L0Mode.CloneFileL0, b => L0Mode.CloneFileL0, log.Add, p => { }, out backup));
            Assert.True(flash.SequenceEqual(EcuFlash()));
        }

        [Fact]
        public void ALoaderThatStopsLeavesThePartialFileAndADamagedSectorAnUnverifiedOne()
        {
            byte[] flash = Ems23Flash();
            var regions = new uint[,] { { 0, FlashMap.Ems23Size } };
            // StopReadsAt makes the adapter stop answering at 0x020000. The job fails with a
            // message naming that address and keeps what it read in a file suffixed
            // _PARTIAL_upto_020000.
            string raw = Path.Combine(Ecu("EMS2.3", flash, "StopReadsAt=0x020000\n"), "read.raw");
            Assert.Contains("READ STOPPED at 0x020000", Assert.ThrowsAny<Exception>(() => Bench().Run(Loader831.Bytes, raw, regions)).Message);
            Assert.True(Part(flash, 0, 0x20000).SequenceEqual(Part(File.ReadAllBytes(raw + "_PARTIAL_upto_020000"), 0, 0x20000)));

            // Damaged= lets the read finish but fail its check: the file is kept only under the
            // _UNVERIFIED name.
            raw = Path.Combine(Ecu("EMS2.3", flash, "Damaged=0x010000\n"), "read.raw");
            Assert.Contains("READ NOT VERIFIED", Assert.ThrowsAny<Exception>(() => Bench().Run(Loader831.Bytes, raw, regions)).Message);
            Assert.True(File.Exists(raw + "_UNVERIFIED"));
            Assert.False(File.Exists(raw));
        }
    }
}
