/*
 * Performs the byte check. It expands the erased block numbers into 2 KB sector addresses from
 * Ems24WriteProtocol.Blocks, reads each sector through readSector and compares it with expected at
 * Ems24WriteProtocol.FileOffset of that address. It returns null when everything matches, or a
 * reason string when the check could not finish. It throws only when ecuDigest confirms a real
 * difference. Retries call resync first, and checkCancel runs once per sector.
 */
using System;
using System.Collections.Generic;

namespace Welvetro
{
	// The post-write byte check of an EMS2.4 flash: only the blocks this flash erased
	// are read back, sector by sector, up to 3 reads each, and compared with the file
	// byte by byte. A sector that still differs is checked against the ECU's own
	// checksum: when that confirms the difference the check fails (loudly for the boot
	// block); otherwise the check is reported as not complete. A Stop or a lost link
	// also ends the check as not complete.
	internal static class Ems24ByteCheck
	{
		public static string Run(IList<int> erasedBlocks, byte[] expected,
		                         Func<int, byte[]> readSector, Func<int, byte[]> ecuDigest, Action resync, Action checkCancel,
		                         Action<string> log, Action<int> progress, Action<string, uint> step)
		{
			if (log == null) log = delegate (string s) { };
			if (progress == null) progress = delegate (int p) { };
			if (resync == null) resync = delegate { };
			if (checkCancel == null) checkCancel = delegate { };
			List<int> sectors = new List<int>();
			HashSet<int> blockStarts = new HashSet<int>();
			// Sectors follow the order of Blocks, not of erasedBlocks. A block of 0x20000 bytes
			// gives 64 sectors, and only its base address reports a step.
			if (erasedBlocks != null)
				foreach (Ems24WriteProtocol.Block b in Ems24WriteProtocol.Blocks)
					if (erasedBlocks.Contains(b.NN))
					{
						blockStarts.Add(b.EcuBase);
						for (int k = 0; k < b.Size; k += 2048) sectors.Add(b.EcuBase + k);
					}
			// Nothing erased means nothing to check, and that counts as complete.
			if (sectors.Count == 0) return null;
			log("BYTE CHECK: reading back the " + sectors.Count + " written sector(s) (" + (sectors.Count * 2) + " KB) and comparing them with the file byte by byte ...");
			progress(0);
			int done = 0, rereads = 0;
			string tail = " The write itself is complete and verified (all 4224 sectors). ===";
			try
			{
				foreach (int ecu in sectors)
				{
					checkCancel();
					if (step != null && blockStarts.Contains(ecu))
						try { step("Verifying", (uint)ecu); } catch { }
					int o = Ems24WriteProtocol.FileOffset(ecu);
					bool ok = false;
					int bad = -1;
					for (int attempt = 1; attempt <= 3 && !ok; attempt++)
					{
						// Only the second and third reads count as repeats, and each is preceded
						// by a resync.
						if (attempt > 1) { rereads++; resync(); }
						byte[] got = readSector(ecu);
						// bad stays -1 for a missing or short read, so the message then leaves out
						// the byte count. Otherwise bad counts the differing bytes of the last
						// read.
						if (got == null || got.Length != 2048) { bad = -1; continue; }
						bad = 0;
						for (int i = 0; i < 2048; i++) if (got[i] != expected[o + i]) bad++;
						ok = (bad == 0);
					}
					if (!ok)
					{
						// The ECU's own checksum of the sector tells a bad transport read
						// from a real difference in the flash.
						resync();
						// A missing checksum leaves eq false but confirms nothing, so the check
						// ends as not complete instead of failing.
						byte[] digest = ecuDigest(ecu);
						bool eq = (digest != null && Ems24WriteProtocol.SameBytes(digest, Ems24Protocol.ComputeSectorDigest(expected, o)));
						if (digest != null && !eq)
						{
							// A first checksum that differs is asked for once more. If the second
							// one also differs or is missing, the difference counts as confirmed.
							resync();
							byte[] again = ecuDigest(ecu);
							eq = (again != null && Ems24WriteProtocol.SameBytes(again, Ems24Protocol.ComputeSectorDigest(expected, o)));
						}
						if (digest != null && !eq)
						{
							log("BYTE CHECK FAILED: one written sector differs from the file (the ECU's own checksum confirms it). Write again - your backup is saved.");
							bool boot = (ecu >= 0x800000 && ecu < 0x840000);
							if (boot) log("!!! THE BOOT BLOCK DIFFERS FROM THE IMAGE - DO NOT SWITCH THE ECU OFF.");
							throw new Ems24WriteException("EMS2.4 BYTE CHECK FAILED: sector 0x" + ecu.ToString("X6") + " in the ECU differs from the file" + (bad > 0 ? " (" + bad + " byte(s))" : "") + ", confirmed by the ECU's own checksum." +
								(boot ? " IT IS IN THE BOOT BLOCK: do NOT switch the ECU off, it would not start again." : "") + " Write again - your backup is saved.", boot);
						}
						// The sector is named by its position, for example sector 5 of 64.
						string reason = "sector " + (done + 1) + " of " + sectors.Count + " could not be read reliably (3 tries)" +
							(eq ? "; the ECU's own checksum of it equals the file" : "");
						log("=== BYTE CHECK NOT COMPLETE: " + reason + "." + tail);
						return reason;
					}
					done++;
					// Progress and a log line come every 64 sectors and at the last one, so 100
					// sectors report at 64 and 100.
					if (done % 64 == 0 || done == sectors.Count) { log("  byte check " + done + " / " + sectors.Count + " sectors - all equal"); progress(done * 100 / sectors.Count); }
				}
			}
			catch (OperationCanceledException)
			{
				log("=== Byte check stopped by you after " + done + " of " + sectors.Count + " sectors." + tail);
				return "stopped by you after " + done + " of " + sectors.Count + " sectors";
			}
			catch (Ems24WriteException wx)
			{
				// The confirmed-difference exception is recognised by its message prefix and
				// passed on. Any other Ems24WriteException from the callbacks is taken as a lost
				// ECU.
				if (wx.Message.StartsWith("EMS2.4 BYTE CHECK FAILED", StringComparison.Ordinal)) throw;
				string reason = "the ECU stopped answering after " + done + " of " + sectors.Count + " sectors";
				log("=== BYTE CHECK NOT COMPLETE: " + reason + "." + tail);
				return reason;
			}
			catch (Exception)
			{
				// Any other exception is reported as a lost connection instead of being thrown.
				string reason = "the connection to the adapter / ECU was lost after " + done + " of " + sectors.Count + " sectors";
				log("=== BYTE CHECK NOT COMPLETE: " + reason + "." + tail);
				return reason;
			}
			log("BYTE CHECK OK: all " + sectors.Count + " written sector(s) equal the file byte by byte" + (rereads > 0 ? " (" + rereads + " read(s) repeated)" : "") + ".");
			return null;
		}
	}
}
