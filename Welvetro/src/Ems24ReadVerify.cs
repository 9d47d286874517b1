/*
 * Checks a flash image already read from an EMS2.4 ECU against the ECU's own checksums, one 2 KB
 * sector at a time, and repairs the image in place from fresh reads. Run walks the caller's ranges
 * and asks ecuDigest for each sector. It compares that answer with
 * Ems24Protocol.ComputeSectorDigest over the image. Only on a mismatch does it call resync,
 * ecuDigest again and readSector. buf changes only when a re-read sector is copied into it.
 */
using System;
using System.Collections.Generic;

namespace Welvetro
{
	// EMS2.4 read verification. After the whole flash has been copied into the image,
	// every 2 KB sector is checked again: the ECU's checksum of the sector is compared
	// with the same checksum computed over the bytes in the image. A sector whose two
	// differ is asked for again - up to 3 times, resyncing the link first - and a
	// re-read sector is copied into the image only when its bytes match the ECU's
	// checksum. A sector that still differs ends the run with a reason.
	internal static class Ems24ReadVerify
	{
		/// <summary>
		/// Sector size in bytes. Ranges are walked in steps of it, and total counts n / Sec sectors
		/// per range, so a 6144-byte run counts as 3.
		/// </summary>
		private const int Sec = 2048;
		/// <summary>
		/// ECU base addresses of the write blocks. Only a sector that starts a block reports a
		/// Verifying step, so step fires once per block, not once per sector.
		/// </summary>
		private static readonly HashSet<int> BlockStarts = BuildStarts();
		// Test hook: leave the image untouched when a re-read sector would be copied in.
		internal static bool FaultSkipCopy { get; set; }

		private static HashSet<int> BuildStarts()
		{
			var s = new HashSet<int>();
			foreach (var b in Ems24WriteProtocol.Blocks) s.Add(b.EcuBase);
			return s;
		}

		private static bool Same(byte[] a, byte[] b)
		{
			return Ems24WriteProtocol.SameBytes(a, b);
		}

		// ranges: (ECU address, byteCount, image offset) runs, 2 KB each.
		// ecuDigest(ecuAddress) -> sector checksum or null. readSector(ecuAddress)
		// -> 2 KB sector or null. Returns null on success, or a reason.
		public static string Run(byte[] buf, IList<int[]> ranges,
		                         Func<int, byte[]> ecuDigest, Func<int, byte[]> readSector,
		                         Action resync, Action checkCancel,
		                         Action<string> log, Action<int> progress,
		                         Action<string, uint> step, out int rereads)
		{
			// rereads counts every retry attempt, including attempts where the ECU gave no
			// checksum at all.
			rereads = 0;
			if (log == null) log = delegate(string s) { };
			if (progress == null) progress = delegate(int p) { };
			log("Phase 3: verifying the read - ECU checksum of every 2 KB sector vs the bytes read ...");
			int total = 0;
			foreach (var r in ranges) total += r[1] / Sec;
			progress(0);
			int done = 0;
			foreach (var r in ranges)
			{
				int o = r[0], n = r[1], start = r[2];
				for (int k = 0; k < n; k += Sec)
				{
					if (checkCancel != null) checkCancel();
					int off = o + k, imgOff = start + k;
					if (step != null && BlockStarts.Contains(off))
						try { step("Verifying", (uint)off); } catch { }
					// A null checksum counts as a mismatch, so it is retried too. gotAnswer
					// remembers whether any reply ever came, and that picks the final message.
					byte[] d = ecuDigest(off);
					bool ok = d != null && Same(d, Ems24Protocol.ComputeSectorDigest(buf, imgOff));
					bool gotAnswer = (d != null);
					for (int attempt = 1; attempt <= 3 && !ok; attempt++)
					{
						rereads++;
						log("  sector 0x" + off.ToString("X6") + " differs from the ECU - reading it again (" + attempt + "/3)");
						if (resync != null) resync();
						byte[] d2 = ecuDigest(off);
						if (d2 == null) continue;
						gotAnswer = true;
						// A fresh checksum that now matches the image means the earlier answer was
						// wrong, so the image is kept as it is.
						if (Same(d2, Ems24Protocol.ComputeSectorDigest(buf, imgOff))) { ok = true; break; }
						byte[] s2 = readSector(off);
						// Copy only a sector whose bytes match the ECU's checksum.
						if (s2 != null && s2.Length == Sec && Same(d2, Ems24Protocol.ComputeSectorDigest(s2, 0)))
						{
							if (!FaultSkipCopy) Array.Copy(s2, 0, buf, imgOff, Sec);
							// Recomputed from buf, so with FaultSkipCopy set the sector stays
							// unequal and the next attempt runs.
							ok = Same(d2, Ems24Protocol.ComputeSectorDigest(buf, imgOff));
						}
					}
					if (!ok)
						return gotAnswer
							? "sector 0x" + off.ToString("X6") + " still differs from the ECU after 3 re-reads"
							: "no checksum reply from the ECU for sector 0x" + off.ToString("X6");
					done++;
					if (done % 256 == 0) log("  verified " + done + " sectors ...");
					// Progress is reported every 16 sectors and capped at 99 until the end. The
					// long product keeps done * 100 from overflowing. Example: 2112 of 4224
					// sectors gives 50.
					if ((done & 15) == 0 && total > 0) progress(Math.Min(99, (int)((long)done * 100 / total)));
				}
			}
			progress(100);
			log("  READ VERIFIED: " + done + " sectors equal the ECU's own checksums" + (rereads > 0 ? " (" + rereads + " re-read(s) needed)" : ""));
			return null;
		}
	}
}
