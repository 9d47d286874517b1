/*
 * Locates installed RP1210 adapter drivers by reading RP121032.ini and each API's own ini file,
 * first from the program's bundled driver folder and then from the Windows directory. It also
 * loads the tool's connection profile from config/rp1210.ini. ConnectAutomatically tries the
 * profile's interface first and the discovered ones after it, creating each transport through the
 * caller's factory, and condenses any failures into one message through Diagnose. ResolveDll maps
 * a driver name to a file. When both the bundled and the Windows copy of VocomDllName exist,
 * PickVocomDll probes them; its choice is cached in _vocomPick under VocomPickLock until
 * ForgetVocomPick clears it. All ini access goes through ReadIni, whose keys have the form
 * "Section/Key" and match case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Welvetro
{
    // Finds Windows RP1210 registrations and selects the VOCOM 3/II API DLL.
    public static class Rp1210Setup
    {
        /// <summary>
        /// ResolveDll probes the bundled and Windows copies against each other only when the
        /// requested name equals this value, compared case-insensitively; for any other name the
        /// bundled copy simply wins.
        /// </summary>
        public const string VocomDllName = "v3puwa32.dll";
        // driver answer: the VOCOM firmware does not match the driver in use
        private const short FirmwareMismatch = 196;
        /// <summary>
        /// Holds the driver path chosen by PickVocomDll, shared by every caller in the process;
        /// null means no choice has been made yet. It is read and written only while VocomPickLock
        /// is held.
        /// </summary>
        private static string _vocomPick;

        // Windows directory (works for a 32-bit process on 64-bit Windows too)
        public static string WindowsDirectory
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Windows); }
        }

        /// <summary>
        /// Folder searched for 32-bit driver DLLs: SysWOW64 on a 64-bit OS and System32 otherwise.
        /// </summary>
        public static string DriverDirectory
        {
            get
            {
                return Path.Combine(WindowsDirectory, Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32");
            }
        }

        // qualified "[Section]/Key" -> value
        internal static Dictionary<string, string> ReadIni(string path)
        {
            // Lookups such as "Connection/Driver" also match "[connection]" and "driver" in the
            // file. A missing file gives an empty dictionary rather than an error, so every caller
            // then sees all keys as absent.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path))
            {
                return result;
            }
            // Key lines that come before any section header are stored under an empty section, for
            // example "/Key".
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                // Requiring eq > 0 skips lines without '=' and lines whose key would be empty.
                // Only the first '=' splits, so a value may contain more of them. A repeated key
                // overwrites the earlier value. For example, "Driver = x.dll" under [Connection]
                // is stored as "Connection/Driver" -> "x.dll".
                if (eq > 0)
                {
                    result[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return result;
        }

        // Installed RP1210 interfaces from the RP121032 registry and API ini files.
        public static List<Rp1210Interface> Discover()
        {
            List<Rp1210Interface> result = new List<Rp1210Interface>();
            // Bundled drivers are scanned first, reading ini files from the parent of
            // LocalDriverDirectory and DLLs from the folder itself. Because DiscoverAt skips any
            // device id and DLL file name already listed, a bundled entry hides a Windows entry
            // with the same id and name.
            DiscoverAt(result, Path.GetDirectoryName(LocalDriverDirectory), LocalDriverDirectory);
            DiscoverAt(result, WindowsDirectory, DriverDirectory);
            return result;
        }

        // Tries interfaces in order until one opens a session. The profile's
        // interface is tried first, the discovered ones follow.
        public static IEcuTransport ConnectAutomatically(Func<Rp1210Config, IEcuTransport> create)
        {
            string problem;
            return ConnectAutomatically(create, out problem);
        }

        // Like above, and on failure explains why nothing came up.
        public static IEcuTransport ConnectAutomatically(Func<Rp1210Config, IEcuTransport> create, out string problem)
        {
            problem = null;
            // Clears the cached driver choice so that every automatic attempt probes the driver
            // copies again.
            ForgetVocomPick();
            List<Exception> failures = new List<Exception>();
            Rp1210Config profile = LoadProfile();
            List<Rp1210Interface> candidates = Discover();
            // profile entry first, then the rest as fallbacks
            candidates.RemoveAll(delegate(Rp1210Interface item)
            {
                return item.DeviceId == profile.DeviceId && String.Equals(Path.GetFileName(item.DllPath), Path.GetFileName(profile.DllPath), StringComparison.OrdinalIgnoreCase);
            });
            candidates.Insert(0, new Rp1210Interface { DllPath = profile.DllPath, DeviceId = profile.DeviceId });

            foreach (Rp1210Interface candidate in candidates)
            {
                IEcuTransport transport = null;
                try
                {
                    // Each candidate gets its own config freshly loaded from the profile, with
                    // only the DLL path and device id replaced. Raw logging is on and a single
                    // connect attempt is allowed, so a dead interface fails fast and the loop
                    // moves on.
                    Rp1210Config config = LoadProfile();
                    config.DllPath = candidate.DllPath;
                    config.DeviceId = candidate.DeviceId;
                    config.RawLog = true;
                    config.ConnectAttempts = 1;
                    transport = create(config);
                    transport.Connect();
                    // Connect may return without throwing and still leave the transport
                    // unconnected; that case adds nothing to failures, and the next candidate is
                    // tried.
                    if (transport.IsConnected)
                    {
                        return transport;
                    }
                }
                catch (Exception ex)
                {
                    failures.Add(ex);
                }
                // Transports that failed or stayed unconnected are disposed here. Errors from
                // Dispose are swallowed so that they cannot stop the remaining candidates.
                if (transport != null)
                {
                    try { transport.Dispose(); } catch (Exception) { }
                }
            }
            // Reached only when no candidate connected; the caller gets null, and problem explains
            // why.
            problem = Diagnose(failures);
            return null;
        }

        /// <summary>
        /// Turns the per-interface failures into one sentence the driver can act on.
        /// What the driver said wins; guessing is only for when it said nothing.
        /// </summary>
        public static string Diagnose(List<Exception> failures)
        {
            // Keeps the first failure of each kind and ignores exceptions that are not
            // Rp1210ConnectException. The message is chosen by priority: firmware mismatch, then
            // busy, then no driver seen, then no answer. For example, failures [busy, firmware]
            // give the firmware message. An empty list, or one holding only other exception types,
            // gives the no-driver message.
            Rp1210ConnectException firmware = null;
            Rp1210ConnectException busy = null;
            Rp1210ConnectException noAnswer = null;
            bool sawDriver = false;
            foreach (Exception failure in failures)
            {
                Rp1210ConnectException rp = failure as Rp1210ConnectException;
                if (rp == null)
                {
                    continue;
                }
                sawDriver = true;
                string message = rp.DriverMessage.ToLowerInvariant();
                if (message.Contains("firmware"))
                {
                    if (firmware == null) firmware = rp;
                }
                else if (message.Contains("in use") || message.Contains("already") || message.Contains("busy") || rp.Code == 135)
                {
                    if (busy == null) busy = rp;
                }
                else if (noAnswer == null)
                {
                    noAnswer = rp;
                }
            }
            if (firmware != null)
            {
                return "VOCOM found, but the driver in use does not match its firmware (driver says: " + firmware.DriverMessage + "). This program ships a matching VOCOM I driver in drivers\\vocom\\x86 - install it again if that folder is missing. Otherwise update the VOCOM firmware with Volvo PTT.";
            }
            if (busy != null)
            {
                return "VOCOM is in use by another program (driver says: " + busy.DriverMessage + "). Close Volvo PTT, other diagnostic software or a second window of this program, then try again.";
            }
            if (!sawDriver)
            {
                return "No VOCOM driver is installed. Run the setup of this program again and tick the VOCOM driver.";
            }
            // Reached only when sawDriver is true and no failure matched firmware or busy, so the
            // loop has set noAnswer.
            return "No adapter answered (driver says: " + noAnswer.DriverMessage + "). Check the VOCOM USB cable and that the VOCOM is powered (vehicle/bench 12-24 V), then try again.";
        }

        // Drivers shipped inside this program's own RP1210 folder (x86).
        public static string LocalDriverDirectory
        {
            get {
                // ProfilePath ends in <root>\config\rp1210.ini, so taking the directory twice
                // gives <root>, and the result is <root>\drivers\vocom\x86.
                return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(ProfilePath)), "drivers", "vocom", "x86");
            }
        }

        /// <summary>
        /// Reads the comma-separated APIImplementations list from RP121032.ini. Each listed name is
        /// kept only if its DLL exists in dllDirectory. Its &lt;name&gt;.ini then adds one
        /// interface for each DeviceInformation section that has a numeric DeviceId.
        /// </summary>
        private static void DiscoverAt(List<Rp1210Interface> result, string iniDirectory, string dllDirectory)
        {
            Dictionary<string, string> main = ReadIni(Path.Combine(iniDirectory, "RP121032.ini"));
            string api;
            if (!main.TryGetValue("RP1210Support/APIImplementations", out api))
            {
                return;
            }
            foreach (string token in api.Split(','))
            {
                // Tokens are trimmed and any extension is stripped, so "abc.dll" and "abc" both
                // become "abc".
                string name = Path.GetFileNameWithoutExtension(token.Trim());
                if (name.Length == 0)
                {
                    continue;
                }
                string dll = Path.Combine(dllDirectory, name + ".dll");
                if (!File.Exists(dll))
                {
                    continue;
                }
                Dictionary<string, string> api_ini =
                   ReadIni(Path.Combine(iniDirectory, name + ".ini"));
                foreach (KeyValuePair<string, string> pair in api_ini)
                {
                    short id;
                    // Matches keys of the form "DeviceInformation<anything>/DeviceId". A value
                    // that does not parse as a short skips that device silently.
                    if (pair.Key.StartsWith("DeviceInformation", StringComparison.OrdinalIgnoreCase) && pair.Key.EndsWith("/DeviceId", StringComparison.OrdinalIgnoreCase) && short.TryParse(pair.Value, out id))
                    {
                        // Takes the section part of the key, for example "DeviceInformation1" from
                        // "DeviceInformation1/DeviceId", and uses it to look up the description in
                        // the same section.
                        string section = pair.Key.Substring(0, pair.Key.LastIndexOf('/'));
                        string description;
                        if (!api_ini.TryGetValue(section + "/DeviceDescription", out description))
                        {
                            description = "RP1210 device";
                        }
                        // devices described as UNMAPPED are skipped
                        if (description.IndexOf("UNMAPPED", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            continue;
                        }
                        if (!result.Exists(delegate(Rp1210Interface existing)
                        {
                            return existing.DeviceId == id && String.Equals(Path.GetFileName(existing.DllPath), name + ".dll", StringComparison.OrdinalIgnoreCase);
                        }))
                        {
                            result.Add(new Rp1210Interface { DllPath = dll, DeviceId = id, Description = description });
                        }
                    }
                }
            }
        }

        // Resolves a DLL name: a rooted path as is, then beside the executable,
        // beside the program folder, the bundled drivers and the Windows drivers.
        public static string ResolveDll(string requested)
        {
            // A rooted path is never searched for elsewhere: it must exist, or
            // FileNotFoundException is thrown.
            if (Path.IsPathRooted(requested))
            {
                if (!File.Exists(requested))
                {
                    throw new FileNotFoundException("RP1210 driver not found. Install the adapter's 32-bit RP1210 driver or select an installed interface.", requested);
                }
                return requested;
            }
            // Relative names are tried first against the executable's folder, so a name may
            // include subfolders.
            string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, requested);
            if (File.Exists(beside))
            {
                return Path.GetFullPath(beside);
            }
            // Next the name is tried against the program root, two levels above ProfilePath.
            string rooted = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(ProfilePath)), requested);
            if (File.Exists(rooted))
            {
                return Path.GetFullPath(rooted);
            }
            // Only a bare file name with no directory part is looked up in the bundled and Windows
            // driver folders.
            if (String.Equals(requested, Path.GetFileName(requested), StringComparison.Ordinal))
            {
                string local = Path.Combine(LocalDriverDirectory, requested);
                string windows = Path.Combine(DriverDirectory, requested);
                // Probing happens only when both copies exist and the name is VocomDllName.
                // Otherwise the bundled copy is preferred over the Windows one.
                if (File.Exists(local) && File.Exists(windows) && String.Equals(requested, VocomDllName, StringComparison.OrdinalIgnoreCase))
                {
                    return PickVocomDll(local, windows);
                }
                if (File.Exists(local))
                {
                    return local;
                }
                if (File.Exists(windows))
                {
                    return windows;
                }
            }
            throw new FileNotFoundException("RP1210 driver not found: " + requested + ". Install the adapter driver; Tech Tool is not required.");
        }

        /// <summary>What the driver picker decided, for the status line.</summary>
        public static string VocomPickNote { get; private set; }

        /// <summary>Forget the cached decision (an unplug/replug or a new connect attempt).</summary>
        public static void ForgetVocomPick()
        {
            // Clears only the cached path. VocomPickNote keeps its last text until a later pick
            // succeeds.
            lock (VocomPickLock)
            {
                _vocomPick = null;
            }
        }

        /// <summary>
        /// Picks the v3puwa32.dll that matches the VOCOM's firmware.
        ///
        /// The bundled copy and the Windows copy may conflict with the firmware
        /// (answer 196, FirmwareMismatch). Each copy is probed, bundled first; the
        /// first that opens a session is remembered for the process. A copy that
        /// gives another answer ends the probing without remembering anything.
        /// </summary>
        private static string PickVocomDll(string bundled, string installed)
        {
            // The lock is held for the whole probe, so concurrent callers wait for one decision
            // instead of opening the adapter at the same time.
            lock (VocomPickLock)
            {
                if (_vocomPick != null)
                {
                    return _vocomPick;
                }
                bool sawMismatch = false;
                foreach (string candidate in new[] { bundled, installed })
                {
                    string why;
                    short answer = ProbeConnect(candidate, out why);
                    // Answers from 0 to 127 are client ids, meaning the copy opened a session.
                    // That copy is cached and described in VocomPickNote.
                    if (answer >= 0 && answer <= 127)
                    {
                        _vocomPick = candidate;
                        VocomPickNote = "VOCOM driver " + DriverVersion(candidate) + (candidate == bundled ? " (bundled)" : " (Windows)") + " matches this VOCOM" + (sawMismatch ? "; the other copy does not match its firmware" : "");
                        return candidate;
                    }
                    // A firmware mismatch moves on to the next copy and is remembered so that the
                    // note can mention it.
                    if (answer == FirmwareMismatch)
                    {
                        sawMismatch = true;
                    }
                    else
                    {
                        // no answer says nothing about the firmware; do not cache
                        // it, the next attempt may succeed (VOCOM still booting)
                        return sawMismatch ? candidate : bundled;
                    }
                }
                // both refused: the connect that follows gives the real answer
                return bundled;
            }
        }

        /// <summary>Connect-and-disconnect one driver copy; 0..127 is a client id, anything else the driver's error code.</summary>
        private static short ProbeConnect(string path, out string why)
        {
            why = null;
            // Stays -1 when an exception occurs before any answer, for example when the DLL cannot
            // be loaded.
            short lastAnswer = -1;
            try
            {
                using (Rp1210Native probe = new Rp1210Native(path))
                {
                    // Tries 1 and then 16 as the first ClientConnect argument, stopping at the
                    // first success or firmware mismatch.
                    foreach (short id in new short[] { 1, 16 })
                    {
                        short answer = probe.ClientConnect(id, "CAN", 0, 0, 0);
                        if (answer >= 0 && answer <= 127)
                        {
                            // Disconnects the probe client at once so that the real connection can
                            // open later; disconnect errors are ignored.
                            try { probe.ClientDisconnect(answer); } catch (Exception) { }
                            return answer;
                        }
                        lastAnswer = answer;
                        if (answer == FirmwareMismatch)
                        {
                            return answer;
                        }
                    }
                    // why gets the driver's text for the last failing answer.
                    why = probe.GetErrorMsg(lastAnswer);
                }
            }
            catch (Exception ex)
            {
                why = ex.Message;
            }
            return lastAnswer;
        }

        private static string DriverVersion(string path)
        {
            try
            {
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
                return version.FileMajorPart + "." + version.FileMinorPart + "." + version.FileBuildPart + "." + version.FilePrivatePart;
            }
            catch (Exception)
            {
                return "?";
            }
        }

        // Finds config/rp1210.ini next to the running executable or one level up
        // (the tool runs both from ems23lab\standalone and ems23lab). The path is
        // normalised.
        public static string ProfilePath
        {
            get
            {
                // Falls back to the parent folder's config, normalised through GetFullPath. That
                // path is returned even if the file is missing, in which case ReadIni yields empty
                // settings.
                string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "rp1210.ini");
                if (File.Exists(beside))
                {
                    return beside;
                }
                return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "config", "rp1210.ini"));
            }
        }

        public static Rp1210Config LoadProfile()
        {
            // Keys that are absent leave Rp1210Config's own defaults in place. Malformed numbers
            // or booleans throw from Parse instead of being skipped.
            Rp1210Config config = new Rp1210Config();
            Dictionary<string, string> ini = ReadIni(ProfilePath);
            string value;
            if (ini.TryGetValue("Connection/Driver", out value)) config.DllPath = value;
            if (ini.TryGetValue("Connection/DeviceId", out value)) config.DeviceId = short.Parse(value, CultureInfo.InvariantCulture);
            if (ini.TryGetValue("Connection/Protocol", out value)) config.Protocol = value;
            if (ini.TryGetValue("Addressing/RequestCanId", out value)) config.RequestCanId = Hex(value);
            if (ini.TryGetValue("Addressing/ResponseCanId", out value)) config.ResponseCanId = Hex(value);
            if (ini.TryGetValue("Addressing/FunctionalCanId", out value)) config.FunctionalCanId = Hex(value);
            // The checked cast makes a MsgType above 0xFF throw OverflowException instead of being
            // truncated.
            if (ini.TryGetValue("Addressing/MsgType", out value)) config.MsgType = checked((byte)Hex(value));
            if (ini.TryGetValue("Addressing/Echo", out value)) config.EchoEnabled = bool.Parse(value);
            return config;
        }

        // Addressing of the legacy engine ECU from the [Legacy] section;
        // values outside the supported ranges are rejected.
        public static LegacyEcuConfig LoadLegacyProfile()
        {
            LegacyEcuConfig config = new LegacyEcuConfig();
            Dictionary<string, string> ini = ReadIni(ProfilePath);
            string value;
            if (ini.TryGetValue("Legacy/EngineMid", out value)) config.EngineMid = byte.Parse(value, CultureInfo.InvariantCulture);
            if (ini.TryGetValue("Legacy/EngineAddress", out value)) config.EngineAddress = byte.Parse(value, CultureInfo.InvariantCulture);
            if (ini.TryGetValue("Legacy/CanBaud", out value)) config.CanBaud = int.Parse(value, CultureInfo.InvariantCulture);
            if (ini.TryGetValue("Legacy/CanChannel", out value)) config.CanChannel = int.Parse(value, CultureInfo.InvariantCulture);
            if (ini.TryGetValue("Legacy/TimeoutMs", out value)) config.TimeoutMs = int.Parse(value, CultureInfo.InvariantCulture);
            // Ranges enforced: EngineMid at least 128, EngineAddress at most 253, CanBaud exactly
            // 250000 or 500000, CanChannel 1 or 2, and TimeoutMs from 100 to 30000. Defaults used
            // for absent keys are checked too. A value too large for its type, such as "300" for a
            // byte, throws from Parse before this check.
            if (config.EngineMid < 128 || config.EngineAddress >= 254 || (config.CanBaud != 250000 && config.CanBaud != 500000) || config.CanChannel < 1 || config.CanChannel > 2 || config.TimeoutMs < 100 || config.TimeoutMs > 30000)
            {
                throw new FormatException("Invalid legacy ECU profile.");
            }
            return config;
        }

        internal static uint Hex(string value)
        {
            // Parses hexadecimal with an optional 0x or 0X prefix, for example "0x7E0" -> 2016.
            return uint.Parse(value.Replace("0x", "").Replace("0X", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Shared by ForgetVocomPick and PickVocomDll so that clearing and choosing never overlap.
        /// </summary>
        private static readonly object VocomPickLock = new object();
    }
}
