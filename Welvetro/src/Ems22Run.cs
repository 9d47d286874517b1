/*
 * Runs one EMS2.2 bench pass around an Ems22Session: it starts the session to identify the unit,
 * reads the whole flash unless asked only to identify, and checks the sizes of the result. On the
 * way out it always ends the session and closes the link. Ems22RunInfo is filled as the run goes,
 * so the caller still learns the session, identity, created folder and analysis file when an
 * exception ends the run. A read that throws leaves what the session had in hand as a _PARTIAL_ or
 * _UNVERIFIED analysis file. The log, progress, step and cancel callbacks are wrapped so that
 * their exceptions never reach the read.
 */
using System;
using System.Globalization;
using System.IO;

namespace Welvetro
{
    // One read, as a whole: identify, then read, or the identification-only pass.

    /// <summary>What a run leaves for the caller, also when it ended in an exception.</summary>
    internal sealed class Ems22RunInfo
    {
        public Action<string> TraceLine;       // forwarded to the Session
        public Ems22Session Session;           // the session the read ran on, even when it ended in an exception
        public Ems22Identity Identity;         // what identification said, even when nothing was read
        /// <summary>
        /// Stays DateTime.MinValue unless ReadAll returned.
        /// </summary>
        public DateTime ReadEnd = DateTime.MinValue;
        public string CreatedFolder;           // the folder Run made for this read, if any
        public string AnalysisFile;            // the _PARTIAL_ / _UNVERIFIED file of a read that was STOPPED
    }

    internal static class Ems22Run
    {
        /// <summary>One pass: identify, then read the flash unless identifyOnly is set.
        /// Returns the read, or null when identifyOnly is set. When the options carry no
        /// output path, DefaultOutPath gives one.</summary>
        public static Ems22ReadResult Execute(IEms22Link link, IEms22Power power, Ems22Options o,
                                              Action<string> log, Action<int> progress, Action<string, uint> step,
                                              Func<bool> cancel, bool identifyOnly, Ems22RunInfo info)
        {
            if (link == null) throw new ArgumentNullException("link");
            if (power == null) throw new ArgumentNullException("power");
            if (o == null) throw new ArgumentNullException("o");
            // Without a caller's info a private one is used, so the code below never checks it for
            // null.
            if (info == null) info = new Ems22RunInfo();
            Action<string> say = SafeLog(log);
            Ems22Session session = null;
            var ok = false;
            var ended = false;
            try
            {
                // The session is given only the wrapped callbacks.
                session = new Ems22Session(link, power, o, say, SafeProgress(progress), SafeStep(step), SafeCancel(cancel));
                info.Session = session;
                if (info.TraceLine != null) session.TraceLine = SafeLog(info.TraceLine);
                // Start runs before any output path or folder exists, and its identity feeds the
                // default name.
                var id = session.Start();
                info.Identity = id;
                if (identifyOnly)
                {
                    ok = true; // an identification pass ends in success; it never read the flash
                    return null;
                }
                // The chosen path is written back into the options, so SaveAnalysisFile and the
                // caller see the same base path.
                if (string.IsNullOrEmpty(o.OutPath)) o.OutPath = DefaultOutPath(id, DateTime.Now);
                // The output folder is made before the read.
                var folder = Path.GetDirectoryName(Path.GetFullPath(o.OutPath));
                // CreatedFolder is set only for a folder this run made, so a failed run never
                // removes a folder that was there before.
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) { Directory.CreateDirectory(folder); info.CreatedFolder = folder; }
                Ems22ReadResult r;
                try { r = session.ReadAll(); }
                catch (Exception) { EndSession(session, link, false, say); ended = true; SaveAnalysisFile(session, o, info, say); throw; }
                info.ReadEnd = DateTime.Now;
                // These checks hold the result to a 0x200000 byte image and a 0x400 byte shadow
                // block, the only sizes Ems22Format.WriteSet accepts; a throw here leaves ok
                // false.
                if (r == null || r.Dtf == null || r.Shadow == null) throw new InvalidOperationException("EMS2.2: the read ended without data. No file was written.");
                if (r.Dtf.Length != Ems22Format.DtfSize || r.Shadow.Length != Ems22Format.ShadowSize) throw new InvalidOperationException("EMS2.2: the read has an unexpected size (" + r.Dtf.Length + " + " + r.Shadow.Length + " bytes). No file was written.");
                // A result without its own identity takes the one from Start.
                if (r.Id == null) r.Id = id;
                ok = true;
                return r;
            }
            finally
            {
                // ok is true only after an identification pass or a read that passed the checks,
                // and End is given that outcome; a failed read has ended the session already.
                if (!ended) EndSession(session, link, ok, say);
                // On failure the created folder is removed only while empty, so an analysis file
                // written into it keeps it.
                if (!ok) RemoveIfEmpty(info.CreatedFolder);
            }
        }

        /// <summary>Ends the session and then closes the port, each on its own: a
        /// failure while ending the session must not leave the port open.</summary>
        private static void EndSession(Ems22Session session, IEms22Link link, bool ok, Action<string> say)
        {
            // Each step catches on its own: a throwing End is logged and link.Close still runs,
            // and a throwing Close is ignored.
            try { if (session != null) session.End(ok); }
            catch (Exception ex) { say("  (while closing the session: " + ex.Message + ")"); }
            finally { try { link.Close(); } catch { } }
        }

        /// <summary>The _PARTIAL_ / _UNVERIFIED file a STOPPED read leaves behind:
        /// what came off the chip before the stop, for analysis only.</summary>
        private static void SaveAnalysisFile(Ems22Session session, Ems22Options o, Ems22RunInfo info, Action<string> say)
        {
            // Any failure while saving is logged and swallowed, so the caller gets the read's own
            // exception.
            try
            {
                // An unverified read takes precedence over a partial one, and a partial one counts
                // only with a nonzero PartialUpTo.
                var unverified = session.UnverifiedDtf != null;
                var partial = !unverified && session.PartialImage != null && session.PartialUpTo != 0;
                if (!unverified && !partial) return; // nothing was in hand
                say("  Saving the files - do not close the window (analysis only: what was read before the stop)");
                // Both writers return null when there are no bytes to keep, and then nothing is
                // reported.
                if (unverified) info.AnalysisFile = Ems22Format.WriteUnverified(o.OutPath, session.UnverifiedDtf, session.UnverifiedShadow);
                else info.AnalysisFile = Ems22Format.WritePartial(o.OutPath, session.PartialImage, (int)session.PartialUpTo);
                if (info.AnalysisFile != null) say("  what was read is saved for ANALYSIS ONLY (never for writing): " + info.AnalysisFile);
            }
            catch (Exception ex) { say("  (the analysis file of the stopped read could not be saved: " + ex.Message + ")"); }
        }

        /// <summary>The output fallback: a new folder under the reads folder, named
        /// after the predicted name with a number added when it exists already, and
        /// the same name inside it as the base path (no extension).</summary>
        public static string DefaultOutPath(Ems22Identity id, DateTime now)
        {
            var name = Ems22Format.SuggestName(id, now);
            var readsDir = EcuFamily.Ems22.ReadsFolder;
            // Example: when "name" exists the next try is "name-2", then "name-3"; a file with
            // that name blocks the number too, and the loop ends at the first free one.
            for (int n = 1; ; n++)
            {
                var d = name + (n == 1 ? "" : "-" + n.ToString(CultureInfo.InvariantCulture));
                var dir = Path.Combine(readsDir, d);
                // The base path repeats the folder name inside it, such as name-2\name-2, and the
                // extensions are added to that.
                if (!Directory.Exists(dir) && !File.Exists(dir)) return Path.Combine(dir, d);
            }
        }

        /// <summary>Removes the folder when nothing was written into it.</summary>
        public static void RemoveIfEmpty(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return;
            // Only an empty folder is deleted, never recursively, and any failure is ignored.
            try { if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder, false); }
            catch { }
        }

        /// <summary>Contains its own failure: an exception out of the log must not end the read.</summary>
        private static Action<string> SafeLog(Action<string> log)
        {
            // A null log turns into a wrapper that does nothing.
            return s => { try { if (log != null) log(s); } catch { } };
        }

        /// <summary>The contained progress reporter, same reason.</summary>
        private static Action<int> SafeProgress(Action<int> progress)
        {
            return p => { try { if (progress != null) progress(p); } catch { } };
        }

        /// <summary>The contained step reporter, same reason.</summary>
        private static Action<string, uint> SafeStep(Action<string, uint> step)
        {
            return (v, a) => { try { if (step != null) step(v, a); } catch { } };
        }

        /// <summary>The contained cancel query: an exception out of it reads as no cancel.</summary>
        private static Func<bool> SafeCancel(Func<bool> cancel)
        {
            // A null or throwing cancel query counts as no cancel, so the read goes on.
            return () => { try { return cancel != null && cancel(); } catch { return false; } };
        }
    }
}
