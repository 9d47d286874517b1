/*
 * Writes a random ECU read as a set of files in a fresh temporary directory, checks each file's
 * bytes against the source buffer, then writes an info text for the set and checks several of its
 * lines. The directory is deleted in the finally block, so it goes even when an assertion fails.
 */
using System;
using System.IO;
using Welvetro;
using Xunit;

namespace Tests
{
    public class TdFormatTests
    {
        [Fact]
        public void Ems23ReadSetIsWrittenAndReadsBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "td-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The fixed seed 1 gives the same 0x408000 bytes on every run.
                byte[] raw = new byte[0x408000];
                new Random(1).NextBytes(raw);
                string b = Path.Combine(dir, "read");
                var files = TdFormat.WriteSet(EcuArea.Ecu, raw, b);
                Assert.Equal(new[] { b + ".mpc", b + ".e2p", b + ".dtf" }, files);
                Assert.Equal(raw, File.ReadAllBytes(b + ".mpc"));
                Assert.Equal(TdFormat.Flash4Mb(EcuArea.Ecu, raw), File.ReadAllBytes(b + ".dtf"));
                // The e2p file must hold only the 0x28000 bytes from offset 0x018000, which is
                // 163840 bytes, the size the info text is expected to report below.
                Assert.Equal(new ArraySegment<byte>(raw, 0x018000, 0x28000), File.ReadAllBytes(b + ".e2p"));
                // For the Micro area, WriteSet is expected to write no files at all.
                Assert.Empty(TdFormat.WriteSet(EcuArea.Micro, new byte[0x400000], b));

                TdFormat.WriteInfo(b + "_info.txt", EcuFamily.ById(EcuFamilyId.Welvetro), EcuArea.Ecu, TdFormat.Flash4Mb(EcuArea.Ecu, raw),
                    new TdFormat.Vehicle { Vin = "YV2RT40C1KA850111" }, TimeSpan.FromSeconds(75), DateTime.Now, files, null);
                string info = File.ReadAllText(b + "_info.txt");
                Assert.Contains("Read:\tECU\r\n", info);
                Assert.Contains("VIN:\tYV2RT40C1KA850111\r\n", info);
                // 75 seconds must be formatted as hours, minutes and seconds: 00:01:15.
                Assert.Contains("Duration of the operation:\t00:01:15\r\n", info);
                Assert.Contains("read.e2p\t163840 bytes", info);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
