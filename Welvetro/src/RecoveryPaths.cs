/*
 * Maps every recovery file to a path under the data and recovery folders beside the running
 * executable, and rebuilds the path on each access. Full-recovery chunks sit in a full subfolder
 * with two-digit numbers. Readback files sit in a readback subfolder and are named by tag.
 */
using System;
using System.IO;

namespace Welvetro
{
    static class RecoveryPaths
    {
        public static string BamProgV3CodePath { get { return System.IO.Path.Combine(Dir, "bam_prog_v3_code.bin"); } }
        public static string BamProbeCodePath { get { return System.IO.Path.Combine(Dir, "bam_probe_code.bin"); } }
        public static string BamExecTestCodePath { get { return System.IO.Path.Combine(Dir, "bam_exectest_code.bin"); } }
        static string Dir { get { return System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "data", "recovery"); } }
        public static string ErasePath { get { return System.IO.Path.Combine(Dir, "recovery_erase.bin"); } }
        public static string Chunk0Path { get { return System.IO.Path.Combine(Dir, "recovery_chunk0.bin"); } }
        public static string Chunk1Path { get { return System.IO.Path.Combine(Dir, "recovery_chunk1.bin"); } }
        static string FullDir { get { return System.IO.Path.Combine(Dir, "full"); } }
        public static string FullErasePath { get { return System.IO.Path.Combine(FullDir, "recovery_full_erase.bin"); } }
        public static string KnownGoodIntFlPath { get { return System.IO.Path.Combine(Dir, "known-good-backup_IntFl"); } }
        /// <summary>
        /// Numbers use at least two digits: i = 3 gives recovery_full_chunk03.bin, and 100 gives
        /// three digits.
        /// </summary>
        public static string FullChunkPath(int i) { return System.IO.Path.Combine(FullDir, "recovery_full_chunk" + i.ToString("D2") + ".bin"); }
        /// <summary>
        /// FullChunkPath does not check against this value and accepts any i.
        /// </summary>
        public const int FullChunkCount = 33;
        static string ReadbackDir { get { return System.IO.Path.Combine(Dir, "readback"); } }
        public static string ReadbackPath(string tag) { return System.IO.Path.Combine(ReadbackDir, "readback_" + tag + ".bin"); }
        /// <summary>
        /// ReadbackTags and ReadbackAddrs are parallel arrays, and each tag repeats the address at
        /// the same index. Both arrays must keep the same order and length.
        /// </summary>
        public static readonly string[] ReadbackTags = {
            "rchw_0x000000", "flashA_0x060000", "flashB_0x0C0000",
            "has_0x100000", "has_0x120000", "has_0x1A0000", "has_0x300000", "has_0x3C0000",
        };
        public static readonly uint[] ReadbackAddrs = { 0x000000, 0x060000, 0x0C0000, 0x100000, 0x120000, 0x1A0000, 0x300000, 0x3C0000 };
        public const int ReadbackWords = 4;
    }
}
