/*
 * Turns one trimmed log line into a Notice, or into null when the line needs none, and turns a
 * failure message into one sentence from the wording catalogue. Of is the entry point: it rejects
 * null or empty input, hands the line to Find, and turns any exception into null. Find sorts the
 * line by its prefix in a fixed order: ERROR lines, "!!!" blocks, WARNING lines, ">>>" relay
 * lines, cycle lines, then informational sentences. The first layer that matches returns. ERROR
 * lines go through Explain, which picks at most one catalogue key through ordered pattern tests
 * and otherwise falls back to a filtered head line. Every branch that tests BootRisk tests it
 * first, so a boot-block risk outranks any other wording there; the class keeps no state beyond
 * its readonly patterns.
 */
using System;
using System.Text.RegularExpressions;

namespace Welvetro {
    internal static class OpNotice {
        /// <summary>
        /// Shared by BootRisk, Nothing and every Has call, so those match without regard to case or
        /// culture. Done and DurationLine are built without these options and so match
        /// case-sensitively.
        /// </summary>
        private const RegexOptions IC = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        // ===================================================================
        //  THE WORDINGS, IN ONE PLACE
        //
        //  Every sentence a technician is shown for a log line or a failure
        //  is kept here once. Each one tells him his next step.
        // ===================================================================

        public const string BootAlarm =
            "The boot block is not complete. Do NOT switch the ECU off and do not disconnect the adapter - get help first.";

        /// <summary>
        /// Find shows this for any "!!!" line that is neither a boot risk nor one of the block
        /// lines it skips.
        /// </summary>
        public const string NotSame   = "The ECU does not match the file yet. Do NOT switch the ECU off.";
        public const string UseBam    = "The boot area is not complete. Repair it with BAM Recovery.";
        public const string StillOn   = "The ECU is still ON. Switch it OFF, then press the button again.";
        public const string OtherType = "The connected ECU is another type. Press Get ID again.";
        public const string OtherEcu  = "This file belongs to another ECU.";
        public const string Refused   = "The file was refused to protect the ECU.";
        public const string NoBackup  = "The backup could not be saved. Check the free space on the disk.";
        public const string BackupDiffers = "The backup does not match the ECU. Try again.";
        public const string WriteAgain = "The write did not finish. Keep the ECU connected and press Write again with the same file.";
        public const string ReadBad    = "The read did not finish correctly. Try again.";
        public const string NoAdapter  = "The VOCOM adapter did not answer. Check its USB cable and close other programs that use it.";
        public const string NoAnswer   = "The ECU did not answer. Check the cable and the power, then try again.";
        public const string DidNotFinish = "The operation did not finish.";
        public const string NothingWritten = "Nothing was written to the ECU.";
        public const string RelayLost       = "The power relay does not answer. Check its USB cable.";
        public const string RelayNotCutting = "The relay does not switch the ECU power. Check its wiring and use the hand switch.";
        public const string HandNow     = "Use the hand switch now";
        public const string HandOn      = "No answer - is the hand switch ON?";
        public const string ReadOk      = "Read operation completed successfully";
        public const string WriteOk     = "Write operation completed successfully";
        // the ECU was already on the same file, so nothing was copied
        public const string NothingToChange = "The ECU already holds this file - nothing to change.";
        // the write went through but its last check did not finish
        public const string CheckMissing = "Written and verified, but the last check did not finish";
        /// <summary>
        /// Find uses this as the body under the CheckMissing title when a write's byte check did
        /// not complete.
        /// </summary>
        public const string CheckAgain   = "Press Write again with the same file: it only checks what is already written.";
        public const string NoFiles      = "The files could not be made. The read is kept in the Reads folder.";
        public const string BootModeYes = "The ECU answers in boot mode.";
        public const string BootModeNo  = "The ECU does not answer in boot mode.";
        public const string StoppedNothing = "Stopped. Nothing was written to the ECU.";
        public const string Stopping       = "Stopping ...";
        public const string StopRule       = "Stop works only before the first erase; after that the write finishes by itself.";
        public const string KeepConnected  = "Keep power and VOCOM connected until it is finished.";

        public const string AreaBoot = "The ECU stopped answering. Switch it OFF, wait 5 seconds, switch it ON and try again. If it happens every time, use BAM Recovery.";

        public const string AreaOther = "The ECU stopped answering. Switch it OFF, wait 5 seconds, switch it ON and try again.";

        public const string AreaDamaged = "One area of the ECU memory looks damaged. Press Write and answer YES to the REPAIR question.";

        // ---------------------------------------------------------------
        //  RECOGNITION
        //
        //  Every wording above, in one list, and the patterns that
        //  recognise the log lines they stand for.
        // ---------------------------------------------------------------
        public static readonly string[] Keys = {
            BootAlarm,
            NotSame, UseBam, StillOn, OtherType, OtherEcu, Refused,
            NoBackup, BackupDiffers, WriteAgain, ReadBad,
            NoAdapter, NoAnswer, DidNotFinish, NothingWritten,
            RelayLost, RelayNotCutting,
            HandNow, HandOn, ReadOk, WriteOk, NothingToChange, CheckMissing,
            CheckAgain, NoFiles,
            BootModeYes, BootModeNo, StoppedNothing, Stopping, StopRule,
            KeepConnected, AreaBoot, AreaOther, AreaDamaged
        };

        /// <summary>
        /// Matches any of the listed boot-block phrasings anywhere in the text. In Find a hit
        /// becomes the Alarm notice; in Explain it returns BootAlarm before any other key is tried.
        /// </summary>
        private static readonly Regex BootRisk = new Regex(
            "THE BOOT BLOCK (IS NOT COMPLETE|DIFFERS)" +
            "|boot block (is NOT complete|does not read back|was not touched by this write)" +
            "|did not complete the boot block|Without its boot block|boot block, try \\d+ did not complete" +
            "|do NOT switch (the|that) ECU off",
            IC);

        /// <summary>
        /// Recognises messages saying the ECU was left untouched. In Explain, for a write, a match
        /// keeps WriteAgain from being chosen and adds NothingWritten to the end.
        /// </summary>
        private static readonly Regex Nothing = new Regex(
            "nothing was (erased|read or written|written|sent)|before anything was (sent|erased)", IC);

        /// <summary>
        /// Anchored at both ends: a colon-free prefix, then ": ", with group 1 capturing Read or
        /// Write and group 2 the optional suffix. For "Job: Write operation completed successfully
        /// (nothing to change)" group 1 is Write and group 2 succeeds, so the notice gets the
        /// WriteOk title and the NothingToChange text.
        /// </summary>
        private static readonly Regex Done = new Regex(@"^[^:]+: (Read|Write) operation completed successfully( \(nothing to change\))?$");
        /// <summary>
        /// Captures the single non-space token after the label, so "Duration of the operation:
        /// 00:03:12" yields "00:03:12".
        /// </summary>
        private static readonly Regex DurationLine = new Regex(@"^Duration of the operation: (\S+)$");

        // a match anywhere in the message
        private static bool Has(string s, string pattern) { return Regex.IsMatch(s, pattern, IC); }

        // ===================================================================
        //  Of — the one call, for one log line
        // ===================================================================

        public static Notice Of(string raw, OpKind kind) {
            // Whitespace-only lines pass this test; after Trim they reach Find as an empty string,
            // which its first check returns null for.
            if (string.IsNullOrEmpty(raw)) return null;
            // Anything unexpected leaves the line without a notice —
            // this layer must never be the thing that fails.
            try { return Find(raw.Trim(), kind); } catch { return null; }
        }

        /// <summary>
        /// The layers run in order and the first match returns, so a line is never graded by two
        /// layers; moving a layer changes which notice a line gets.
        /// </summary>
        private static Notice Find(string t, OpKind kind) {
            if (t.Length == 0) return null;

            // ---- layer 1: the program's own ERROR lines --------------------
            if (t.StartsWith("ERROR: ", StringComparison.Ordinal))
                return new Notice(NoticeLevel.Stop, Explain(t.Substring(7), kind)) { Alarm = BootRisk.IsMatch(t) };

            // ---- layer 2: tool reports inside a "!!!" block ----------------
            if (t.StartsWith("!!!", StringComparison.Ordinal)) {
                // The alarm test comes before the skip list, so a boot-risk phrase inside an
                // otherwise skipped block line still raises the alarm.
                if (BootRisk.IsMatch(t)) return Alarm();
                // these lines of the block get no notice of their own
                if (Has(t, @"^!!! (REFUSED|  - |Writing it would|NOTHING|The program keeps trying|This program cannot)")) return null;
                // Any remaining "!!!" line gets the same Stop notice, whatever its text.
                return new Notice(NoticeLevel.Stop, L.T(NotSame));
            }

            // ---- layer 3: real warnings ------------------------------------
            if (t.StartsWith("WARNING:", StringComparison.Ordinal)) {
                // Substring(8) drops exactly the eight characters of "WARNING:", and Trim removes
                // the space after them. The anchored patterns below depend on that cleaned start.
                var m = t.Substring(8).Trim();
                if (BootRisk.IsMatch(m)) return Alarm();
                if (Has(m, "^one block, try|^the final check found")) return null;     // part of a line above
                // Two relay wordings: the relay not answering or not being found gives RelayLost,
                // while the ECU staying powered while the relay holds its power OFF gives
                // RelayNotCutting.
                if (Has(m, "power relay did not switch|relay board is not found")) return new Notice(NoticeLevel.Warn, L.T(RelayLost));
                if (Has(m, @"while the relay h(olds|eld) its power OFF")) return new Notice(NoticeLevel.Warn, L.T(RelayNotCutting));
                var p = LogPrivacy.Filter(m);            // anything else, never raw
                // A null or empty filter result drops the notice instead of showing a blank
                // warning.
                return string.IsNullOrEmpty(p) ? null : new Notice(NoticeLevel.Warn, p);
            }

            // ---- layer 4: the relay — a technician step, not a fault -------
            if (t.StartsWith(">>> ", StringComparison.Ordinal)) {
                if (Has(t, "^>>> NOW BY HAND"))                                        // a countdown said many times
                    return new Notice(NoticeLevel.Warn, L.T(HandNow)) { Passing = true };
                // Either phrasing about the last write not completing becomes the boot alarm, even
                // when no BootRisk phrase is present.
                if (Has(t, "^>>> AUTOMATIC POWER: the ECU is left ON \\(the last write did not complete|^>>> AUTOMATIC POWER IS NOT USED: the last write"))
                    return Alarm();
                if (Has(t, @"^>>> The (power )?relay does not switch this ECU's supply"))
                    return new Notice(NoticeLevel.Warn, L.T(RelayNotCutting)) { Passing = true };
                // Any other ">>> " line gets no notice and does not fall through to the later
                // layers.
                return null;
            }

            // ---- layer 5 & 6: the cycle's own sentences --------------------
            if (Has(t, @"^automatic cycle \d+ / \d+: the ECU did not answer"))
                return new Notice(NoticeLevel.Warn, L.T(HandOn)) { Passing = true };

            // ---- layer 7: INFORMATION -------------------------------------
            {
                // Done is tested before the byte-check line and the duration line; the byte-check
                // pattern needs "completed - byte check" and so never matches a Done line.
                var m = Done.Match(t);
                // For a plain success the message is null, so only the title carries the wording;
                // the "(nothing to change)" suffix adds NothingToChange as the message.
                if (m.Success) return new Notice(NoticeLevel.Good, m.Groups[2].Success ? L.T(NothingToChange) : null) {
                    Title = L.T(m.Groups[1].Value == "Read" ? ReadOk : WriteOk) };
                // the write went through but the last check did not finish:
                // checked before the generic duration line
                if (Has(t, "^[^:]+: Write operation completed - byte check not complete")) return new Notice(NoticeLevel.Warn, L.T(CheckAgain)) { Title = L.T(CheckMissing) };
                m = DurationLine.Match(t);
                // Built with no level and only Duration set, so the time comes from the line's own
                // text.
                if (m.Success) return new Notice { Duration = m.Groups[1].Value };     // its own line, never the clock
                if (Has(t, "^RESULT: (BAM responded|the ECU boot mode responded)")) return new Notice(NoticeLevel.Good, L.T(BootModeYes));
                if (Has(t, "^RESULT: (no BAM|the ECU boot mode did not)")) return new Notice(NoticeLevel.Warn, L.T(BootModeNo));
                // The optional opening parenthesis lets the line match whether or not it is
                // wrapped in brackets.
                if (Has(t, @"^\(?could not make the files|^the read has an unexpected size")) return new Notice(NoticeLevel.Stop, L.T(NoFiles));
                // Needs both the "=== stopped by you" start and "NOTHING was erased" later on the
                // same line; a stop notice without that phrase gets no notice here.
                if (Has(t, "^=== stopped by you.*NOTHING was erased")) return new Notice(NoticeLevel.Warn, L.T(StoppedNothing));
                // An exact ordinal comparison on the trimmed line. A write gets StopRule because a
                // write can only be stopped before the first erase; any other kind gets Stopping.
                if (t == "-- stop requested --") return new Notice(NoticeLevel.Info, L.T(kind == OpKind.Write ? StopRule : Stopping)) { Passing = true };
            }

            // Every other line of these logs speaks for itself.
            return null;
        }

        /// <summary>
        /// Always Stop level with the Alarm flag set. The BootAlarm wording is shared by the "!!!",
        /// WARNING and "&gt;&gt;&gt;" layers.
        /// </summary>
        private static Notice Alarm() {
            return new Notice(NoticeLevel.Stop, L.T(BootAlarm)) { Alarm = true };
        }

        // ===================================================================
        //  Explain — a message, not a log line
        //
        //  One catalogued wording per failure, matched by pattern; a write
        //  that never touched the ECU says so. Any message that matches none
        //  of them runs through LogPrivacy, head line only.
        // ===================================================================
        public static string Explain(string msg, OpKind kind) {
            // Null becomes empty, so no pattern matches and the message goes to the fallback
            // below.
            msg = msg ?? "";
            // exactly one key, most severe first
            if (BootRisk.IsMatch(msg)) return L.T(BootAlarm);

            var write = kind == OpKind.Write;
            var nothing = Nothing.IsMatch(msg);
            string key = null;
            // The else-if chain picks at most one key, so order decides. A write saying "No ECU
            // reply" with no Nothing phrase gets WriteAgain, because the write test comes before
            // NoAnswer; a read with the same text gets NoAnswer. A write that also matched Nothing
            // skips WriteAgain and can still reach ReadBad, NoAdapter or NoAnswer.
            if (Has(msg, "NOT complete - recover the ECU with")) key = UseBam;
            else if (Has(msg, "ECU is still ON|still ON \\(its service program")) key = StillOn;
            else if (Has(msg, "^The connected ECU is |Unknown ECU boot banner")) key = OtherType;
            else if (Has(msg, "belongs to ANOTHER ECU")) key = OtherEcu;
            else if (Has(msg, "^(EMS2\\.4 )?REFUSED|REFUSED before|does not belong at these block")) key = Refused;
            else if (Has(msg, "backup (read )?does NOT match")) key = BackupDiffers;
            else if (Has(msg, "backup (file|folder) (on|cannot|could)|disk full")) key = NoBackup;
            else if (write && !nothing) key = WriteAgain;
            else if (Has(msg, "READ NOT VERIFIED|READ STOPPED")) key = ReadBad;
            else if (Has(msg, "RP1210|ClientConnect|Adapter connection|SendMessage rc=")) key = NoAdapter;
            else if (Has(msg, "never entered boot mode|No CAN channel|No ECU reply|no reply|did not (answer|stay|return|complete|take|start|bring)|stopped answering|no longer answers|NRC 0x|TransferData seq|No 71 seed|is not the banner|no EMS2\\.\\d boot")) key = NoAnswer;

            // When no key was chosen, said is null and the fallback below builds the sentence
            // instead.
            var said = key != null ? L.T(key) : null;
            if (said == null) {
                // an uncatalogued message: its head line, but NEVER its detail
                // lines — those lines are exactly what carries VINs
                said = LogPrivacy.Filter("ERROR: " + msg.Split('\n')[0]);
                // The filtered text is used only if it still starts with "ERROR: " and does not
                // end with "details hidden."; the seven-character prefix is then cut off. If
                // "ERROR: Boot failed" comes back unchanged, the caller sees "Boot failed";
                // anything else becomes DidNotFinish.
                said = said != null && said.StartsWith("ERROR: ", StringComparison.Ordinal) && !said.EndsWith("details hidden.", StringComparison.Ordinal)
                    ? said.Substring(7) : L.T(DidNotFinish);
            }
            // Added for every write whose message matched Nothing, whether the sentence came from
            // a key or from the fallback; a BootRisk match has already returned and never gets it.
            if (write && nothing) said += " " + L.T(NothingWritten);
            return said;
        }
    }
}
