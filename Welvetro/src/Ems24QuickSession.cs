/*
 * Runs one complete EMS2.4 flash and collects its outcome in Ems24WriteResult. Run keeps a fixed
 * order: the quick backup through Ems24Writer and its check against the ECU's checksums, the plan
 * from Ems24Scope, a backup file saved and read back, then a cancel check, a resync and a liveness
 * test. Only after that come the write, a final verify with repair, and the optional byte check.
 * Every step before the write throws with nothing erased. The ECU is reached only through the
 * constructor's delegates, which are also passed on to Ems24ByteCheck.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Welvetro
{
	internal sealed class Ems24WriteResult
	{
		public string BackupPath;                          // null when nothing was erased
		public Ems24Plan Plan;
		/// <summary>
		/// Block numbers taken from the writer's list after the write and again after the final
		/// verify.
		/// </summary>
		public readonly List<int> ErasedBlocks = new List<int>();
		/// <summary>
		/// Set when the plan image already equals the backup, or when the write erased no block.
		/// </summary>
		public bool NothingToWrite;
		// Non-null when the post-write byte check of the erased blocks could not finish
		// (Stop pressed, or the ECU/adapter stopped answering). The write itself was
		// complete and verified in that case - only this comparison was cut short.
		public string ByteCheckIncomplete;
		public int SectorsFromHints;
		public int SectorsRead;          // read from the ECU
	}
	// One EMS2.4 flash from the user's point of view: quick backup of the 2 KB sectors
	// first (saved to disk and read back), then the write through Ems24Writer, a final
	// verify with a repair pass, and - on by default - a byte check of the written blocks.
	internal sealed class Ems24QuickSession
	{
		/// <summary>
		/// Returns the result on success. A refusal or failure is an Ems24WriteException, and a
		/// Stop is an OperationCanceledException that is always rethrown.
		/// </summary>
		public Ems24WriteResult Run(Ems24Input input, Ems24Area area, string backupDir, IList<KeyValuePair<string,byte[]>> hints)
		{
			if (input == null) throw new ArgumentNullException("input");
			Ems24WriteResult wr = new Ems24WriteResult();
			try
			{
				byte[] candidate = Ems24Format.Candidate(input);
				// 1. Quick backup of the 2 KB sectors - hint copies first, ECU reads after.
				List<int> needed;
				// The writer fills LastEcuDigests, SectorsFromHints and SectorsRead while it
				// builds the backup, so they are read right after this call.
				byte[] backup = _w.BuildQuickBackup(candidate, _readSector, hints, out needed);
				wr.SectorsFromHints = _w.SectorsFromHints;
				wr.SectorsRead = _w.SectorsRead;
				// every 2 KB sector of the backup must equal the ECU's own checksum of it
				byte[][] digests = _w.LastEcuDigests;
				// 0x840000 bytes is 8 MB + 256 KB, which is 4224 sectors, and digests is indexed
				// by o / 2048. The message maps the buffer offset to another address: offset 0 is
				// reported as 0x800000, and offset 0x800000 as 0x000000.
				for (int o = 0; o < 0x840000; o += 2048)
				{
					if (digests == null || !Same(Ems24Protocol.ComputeSectorDigest(backup, o), digests[o / 2048]))
						throw new Ems24WriteException("EMS2.4 QUICK BACKUP: internal check failed at sector 0x" + (o < 0x800000 ? 0x800000 + o : o - 0x800000).ToString("X6") + " - NOTHING was erased or written");
				}
				// 2. The plan, logged before anything else.
				Ems24Plan plan = null;
				string problem = null;
				try
				{
					// Prepare may throw ArgumentException. Its message becomes the refusal reason,
					// just like the plan's listed problems.
					plan = Ems24Scope.Prepare(input, backup, area);
					foreach (string l in plan.Lines) _log(l);
					if (!plan.Ok) problem = Ems24Scope.ProblemsText(plan.Problems);
				}
				catch (ArgumentException ex) { problem = ex.Message; }
				wr.Plan = plan;
				// nothingToDo is false when plan is null, so a refused run still saves the backup.
				// An ECU that already matches gets no file.
				bool nothingToDo = (plan != null && Same(plan.Image, backup));
				if (problem != null || !nothingToDo)
					wr.BackupPath = SaveBackup(backup, backupDir);
				if (problem != null) throw new Ems24WriteException("EMS2.4 REFUSED - NOTHING was erased or written: " + problem + ". Your backup is saved: " + wr.BackupPath);
				if (nothingToDo)
				{
					_log("ECU already holds exactly the expected image (all 4224 sectors) - nothing to write.");
					wr.NothingToWrite = true; wr.BackupPath = null; _progress(100); return wr;
				}
				// BEFORE erasing: a Stop pressed while the backup was read is recognised
				// here - nothing erased yet.
				_checkCancel();
				// Resync the link before any session/erase.
				_resync();
				// The ECU must still answer before anything is erased.
				if (!_loaderAlive())
					throw new Ems24WriteException("EMS2.4: the ECU stopped answering after the backup - NOTHING was erased or written. Your backup is saved: " + wr.BackupPath + ". Run Write again.");
				// 3. Write.
				_w.RunSimple(plan.Image, backup);
				// When RunSimple erased no block, the result returns as nothing written, without
				// the final verify or the byte check.
				CopyErased(wr);
				if (wr.ErasedBlocks.Count == 0) { wr.NothingToWrite = true; return wr; }
				// 4. Final verification, then a repair pass of sectors that still differ.
				List<int> diffs = _w.FinalVerifyAndRepair(plan.Image);
				CopyErased(wr);
				if (diffs.Count > 0)
				{
					// Any difference at an offset from 0x800000 to 0x83FFFF sets the boot flag
					// that the exception carries.
					bool boot = diffs.Exists(delegate (int o) { return (o >= 0x800000 && o < 0x840000); });
					throw new Ems24WriteException("VERIFY FAILED: " + diffs.Count + " sector(s) still differ from the image after writing (each one confirmed by two more reads)" +
						(boot ? " - THE BOOT BLOCK IS AMONG THEM: do NOT switch the ECU off, it would not start again." : "."), boot);
				}
				_log("VERIFY OK: all 4224 sectors of the ECU equal the expected image.");
				// 5. The post-write byte check, on by default: every erased block is read
				//    back and compared with the expected image byte by byte.
				if (ByteCheckAfterWrite)
				{
					// If the delegate reports an earlier Stop, the user is told it was ignored.
					// The byte check then ends only on a Stop that checkCancel sees.
					if (_consumeEarlierStop()) _log("The Stop you pressed earlier was ignored (the ECU was being written or verified). The byte check runs now - press Stop again to end it.");
					// Ems24ByteCheck returns null or a reason the check is incomplete. An
					// exception with BootBlockIncomplete set is reported to the writer before it
					// is rethrown.
					try { wr.ByteCheckIncomplete = Ems24ByteCheck.Run(wr.ErasedBlocks, plan.Image, _readSector, _ecuDigest, _resync, _checkCancel, _log, _progress, _step); }
					catch (Ems24WriteException wx) { if (wx.BootBlockIncomplete) _w.BootBlockKnownIncomplete(); throw; }
				}
				return wr;
			}
			catch (OperationCanceledException)
			{
				// The nothing-erased message uses the writer's own list rather than wr's, because
				// a Stop can come before CopyErased has run.
				if (_w.ErasedBlocks.Count == 0)
				{
					_log("=== Stopped by you - NOTHING was erased or written. ===");
					if (wr.BackupPath != null) _log("    Backup (rollback): " + wr.BackupPath);
				}
				throw;
			}
		}

		private void CopyErased(Ems24WriteResult res)
		{
			res.ErasedBlocks.Clear();
			res.ErasedBlocks.AddRange(_w.ErasedBlocks);
		}

		// Pre-write backup file. Never overwrites (the filename carries the second and a
		// counter), then reads the file back and compares it with the in-memory backup.
		// On any failure the file is deleted.
		private string SaveBackup(byte[] backup, string backupDir)
		{
			string serial = Ems24Protocol.UnitSerial(backup);
			// Characters other than letters and digits become underscores, so AB 12/3 becomes
			// AB_12_3. A serial made only of underscores, or none at all, becomes unknown.
			string s = Regex.Replace(serial ?? "", "[^A-Za-z0-9]", "_");
			if (s.Trim('_').Length == 0) s = "unknown";
			string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
			string dir = string.IsNullOrEmpty(backupDir) ? "." : backupDir;
			string path = System.IO.Path.Combine(dir, "pre-write-backup-" + s + "-" + stamp + "_All");
			int n = 2;
			// The first free name wins: first the plain name, then -2_All, -3_All and so on, with
			// the same stamp.
			while (System.IO.File.Exists(path)) { path = System.IO.Path.Combine(dir, "pre-write-backup-" + s + "-" + stamp + "-" + n + "_All"); n++; }
			try
			{
				System.IO.Directory.CreateDirectory(dir);
				SaveFile(path, backup);
			}
			catch (Exception e) { TryDelete(path); throw new Ems24WriteException("EMS2.4: the backup file could not be saved (" + e.Message + ") - NOTHING was erased or written: " + path); }
			byte[] back = null;
			try { back = LoadFile(path); }
			catch (Exception) { back = null; }
			if (!Same(back, backup))
			{
				TryDelete(path);
				throw new Ems24WriteException("EMS2.4: the backup file on the disk is NOT identical to the backup (disk full or faulty?) - NOTHING was erased or written: " + path);
			}
			_log("  backup saved (your rollback, whole flash 8 MB + 256 KB, ECU serial " + serial + "): " + path);
			_log("  backup file read back: identical, byte by byte (8448 KB)");
			return path;
		}

		private static void TryDelete(string path)
		{
			try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
			catch (Exception) { }
		}

		private readonly Ems24Writer _w;
		private readonly Func<int, byte[]> _readSector;
		private readonly Func<int, byte[]> _ecuDigest;
		private readonly Func<bool> _loaderAlive;
		private readonly Func<bool> _consumeEarlierStop;
		private readonly Action _resync;
		private readonly Action _checkCancel;
		private readonly Action<string> _log;
		private readonly Action<int> _progress;
		private readonly Action<string, uint> _step;

		/// <summary>
		/// Replaceable hooks for saving and loading. SaveBackup uses only these two, for both the
		/// write and the read-back.
		/// </summary>
		public Action<string, byte[]> SaveFile = Ems24Format.WriteChecked;
		public Func<string, byte[]> LoadFile = System.IO.File.ReadAllBytes;

		public bool ByteCheckAfterWrite = true;     // on by default

		public Ems24QuickSession(Ems24Writer writer, Func<int,byte[]> readSector, Func<int,byte[]> ecuDigest,
			Func<bool> loaderAlive, Action resync, Action checkCancel, Func<bool> consumeEarlierStop,
			Action<string> log, Action<int> progress, Action<string,uint> step)
		{
			_w = writer;
			_readSector = readSector; _ecuDigest = ecuDigest;
			// Missing delegates become no-ops. loaderAlive defaults to true and consumeEarlierStop
			// to false. readSector, ecuDigest and step are kept as given, and step may stay null
			// because Ems24ByteCheck checks it before use.
			_loaderAlive = loaderAlive ?? delegate { return true; };
			_resync = resync ?? delegate { };
			_checkCancel = checkCancel ?? delegate { };
			_consumeEarlierStop = consumeEarlierStop ?? delegate { return false; };
			_log = log ?? delegate (string s) { };
			_progress = progress ?? delegate (int p) { };
			_step = step;
		}

		private static bool Same(byte[] a, byte[] b)
		{
			// Null or unequal lengths count as different, which makes a failed read-back unequal.
			if (a == null || b == null || a.Length != b.Length) return false;
			for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
			return true;
		}
	}
}
