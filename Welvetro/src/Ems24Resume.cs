/*
 * Checks, without writing anything, that the ECU on the link still answers and holds a readable
 * EMS2.4 boot sector before an interrupted write is resumed. Check returns null and sets the unit
 * serial on success, or returns the first reason that fails.
 */
using System;

namespace Welvetro
{
	/// <summary>
	/// Proof that the link still reaches the ECU an interrupted EMS2.4 write was working
	/// on, before that write is resumed. Nothing here changes the ECU: it pings, reads the
	/// first boot sector, compares it with the ECU's own checksum and checks that it looks
	/// like an EMS2.4 boot block with a unit serial. If it does not, the resume is refused.
	/// </summary>
	internal static class Ems24Resume
	{
		private static readonly byte[] BootWord = new byte[] { 0x01, 0x5A, 0x00, 0x00 }; // first four bytes of the boot sector

		// Ping + a 2 KB sector + its ECU checksum. serial receives the sector's unit
		// serial. Returns null on success, else the short reason (logged by the caller).
		public static string Check(Func<bool> ping, Func<int, byte[]> readSector, Func<int, byte[]> ecuDigest, out string serial)
		{
			serial = null;
			// Any missing delegate refuses the resume at once.
			if (ping == null || readSector == null || ecuDigest == null) return "internal: no link";
			if (!ping()) return "no answer to the ping";
			byte[] sec = readSector(0x800000);
			if (sec == null || sec.Length != 2048) return "the first sector could not be read";
			byte[] ecu = ecuDigest(0x800000);
			if (ecu == null) return "the ECU gave no checksum";
			byte[] calc = Ems24Protocol.ComputeSectorDigest(sec, 0);
			// A null computed checksum, or one of a different length, is refused before the byte
			// comparison.
			if (calc == null || ecu.Length != calc.Length) return "the checksum has the wrong length";
			for (int i = 0; i < calc.Length; i++) if (ecu[i] != calc[i]) return "the ECU's checksum differs from the bytes read";
			for (int i = 0; i < BootWord.Length; i++) if (sec[i] != BootWord[i]) return "the sector read is not the start of an EMS2.4 boot block";
			// Bytes 8 to 29 must all be ASCII letters or digits. Any other byte, including a zero,
			// refuses the resume.
			for (int i = Ems24Scope.SerialAt; i < Ems24Scope.SerialEnd; i++)
			{
				byte c = sec[i];
				bool ok = (c >= 48 && c <= 57) || (c >= 65 && c <= 90) || (c >= 97 && c <= 122);
				if (!ok) return "the sector read holds no unit serial";
			}
			// A second ping after the reads confirms the link survived them. The serial is set
			// only after it.
			if (!ping()) return "no answer to the second ping";
			serial = Ems24Protocol.UnitSerial(sec);
			return null;
		}
	}
}
