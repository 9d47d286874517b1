/*
 * Finds the Flash Manager's executable or installer on disk, starts it, and creates the named
 * event its start-up window is signalled through. FindExe tries subfolders beside this program,
 * this program's own folder, both Program Files folders, the folder from an Uninstall registry
 * entry and the Desktop, in that order, and the first file that exists wins. Launch starts that
 * file with language and theme arguments; without one it offers the installer FindSetup found, and
 * with neither it only tells the user. The path helpers return null instead of throwing, so a
 * folder that cannot be resolved just skips that candidate.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Security;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Welvetro {
// Starts Version 2 (the Flash Manager), or offers its installer when only that is found.
internal static class Version2Launcher
{
    const string ExeName = "Teldevo Flash Manager.exe";
    const string SetupName = "Teldevo Flash Manager Setup.exe";

    // The name of the manual-reset event the manager's start-up window is signalled through.
    internal const string SplashSignalName = @"Local\TeldevoProTool.SplashUp";

    internal static string Version2Language()
    {
        // Only an L.Code of "ar" gives AR; any other value, including null, gives EN.
        return L.Code == "ar" ? "AR" : "EN";
    }

    // Creates the start-up event, unsignalled. The creator grants everyone Modify and
    // Synchronize and the current user full control, so the manager can open and set it.
    // A stale event from an earlier run is reset. Without the descriptor it is created plainly.
    public static System.Threading.EventWaitHandle NewSplashSignal()
    {
        try
        {
            // WorldSid is the Everyone group, which gets only the rights to set and wait on the
            // event.
            EventWaitHandleSecurity security = new EventWaitHandleSecurity();
            security.AddAccessRule(new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize,
                AccessControlType.Allow));
            security.AddAccessRule(new EventWaitHandleAccessRule(
                WindowsIdentity.GetCurrent().User,
                EventWaitHandleRights.FullControl,
                AccessControlType.Allow));
            bool soleCreator;
            EventWaitHandle splash = new EventWaitHandle(false, EventResetMode.ManualReset,
                SplashSignalName, out soleCreator, security);
            // soleCreator false means the name already existed, perhaps still set by an earlier
            // run, so it is cleared before anyone waits on it; the access rules apply only when
            // this call creates the event.
            if (!soleCreator) splash.Reset();
            return splash;
        }
        catch { }
        // Fallback without access rules, under the same name; Reset is called every time because
        // it is not known whether this call created the event.
        try
        {
            EventWaitHandle splash = new EventWaitHandle(false, EventResetMode.ManualReset,
                SplashSignalName);
            splash.Reset();
            return splash;
        }
        catch { return null; }
    }

    // Starts the manager with the language and day/night arguments. When it is not found, its
    // installer is offered instead.
    public static bool Launch(System.Windows.Forms.IWin32Window owner)
    {
        string exe = FindExe();
        if (exe != null)
        {
            try
            {
                // UseShellExecute true lets Windows show an elevation prompt when the manager asks
                // for one; with ThemeChoice.Day false the arguments read "--lang EN --theme NIGHT" for any
                // non-"ar" code.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
                {
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    UseShellExecute = true,
                    Arguments = "--lang " + Version2Language() + " --theme " + (ThemeChoice.Day ? "DAY" : "NIGHT"),
                });
                return true;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                if (ex.NativeErrorCode == 1223) return false;  // declined the elevation prompt
                // Any other start failure is shown to the user, and Launch still returns false.
                MessageBox.Show(owner, L.T("Could not start Version 2.") + "\r\n\r\n" + ex.Message,
                    "Version 2", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, L.T("Could not start Version 2.") + "\r\n\r\n" + ex.Message,
                    "Version 2", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        // Reached only when no executable was found.
        string setup = FindSetup();
        if (setup != null)
        {
            DialogResult go = MessageBox.Show(owner,
                L.T("Version 2 is not installed on this computer yet.") + "\r\n\r\n" +
                L.T("Install Version 2 now?"),
                "Version 2", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Returns false even when the installer starts, because the manager itself is not
            // running yet.
            if (go == DialogResult.Yes)
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setup)
                    {
                        UseShellExecute = true,
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(owner, ex.Message, "Version 2", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            return false;
        }

        // Neither the executable nor its installer was found.
        MessageBox.Show(owner, L.T("Version 2 (Flash Manager) was not found on this computer."),
            "Version 2", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    // Looks for the manager: a Version 2 folder beside this program, this program's own folder,
    // the known folders under Program Files, the registry's Uninstall entries, and last the
    // Desktop.
    public static string FindExe()
    {
        // SafeDir falls back to the current directory when the path cannot be parsed.
        string here = SafeDir(Application.ExecutablePath);

        string subfolderExe;
        // Subfolders beside this program are tried first, in this order, and the first existing
        // file is returned.
        foreach (string subfolder in new[] { "Version2", "version2", "V2" })
        {
            subfolderExe = Combine(here, subfolder, ExeName);
            if (subfolderExe != null && File.Exists(subfolderExe)) return subfolderExe;
        }

        string ownFolderExe = Combine(here, ExeName);
        if (ownFolderExe != null && File.Exists(ownFolderExe)) return ownFolderExe;
        // The two Program Files folders can be the same path, which only repeats a check.
        foreach (string programs in ProgramFolders())
        {
            foreach (string folder in new[] { "Teldevo Flash Manager", "Teldevo Pro Tool", "VolvoISEditor" })
            {
                string candidate = Combine(programs, folder, ExeName);
                if (candidate != null && File.Exists(candidate)) return candidate;
            }
        }
        // Only the first matching Uninstall entry that has an install location is used; if that
        // folder lacks the executable, no other entries are tried.
        string registered = FromRegistry();
        if (registered != null)
        {
            string candidate = Combine(registered, ExeName);
            if (candidate != null && File.Exists(candidate)) return candidate;
        }
        // A copy on the Desktop is only accepted when its BBC.dll is beside it.
        foreach (string name in new[] { "VolvoISEditor", "Teldevo Flash Manager" })
        {
            string candidate = Combine(Desktop(), name, ExeName);
            if (Runnable(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Null, empty, missing, or any path that throws all count as not runnable.
    /// </summary>
    static bool Runnable(string exe)
    {
        try
        {
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return false;
            string folder = Path.GetDirectoryName(exe);
            return folder != null && File.Exists(Path.Combine(folder, "BBC.dll"));
        }
        catch { return false; }
    }

    public static string FindSetup()
    {
        string here = SafeDir(Application.ExecutablePath);
        // Candidates Combine could not build are null and skipped; a null Desktop folder makes
        // both Desktop entries null.
        foreach (string candidate in new[]
        {
            Combine(here, "Version2", SetupName),
            Combine(here, SetupName),
            Combine(Desktop(), "VolvoISEditor", SetupName),
            Combine(Desktop(), SetupName),
        })
        {
            if (candidate != null && File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Path.GetDirectoryName throws for an invalid path; the current directory is used instead.
    /// </summary>
    static string SafeDir(string exePath)
    {
        try { return Path.GetDirectoryName(exePath); }
        catch { return Environment.CurrentDirectory; }
    }

    static string Combine(string a, string b)
    {
        // Null or empty parts give null, and Path.Combine throwing on invalid characters also
        // gives null, so callers test one value.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return null;
        try { return Path.Combine(a, b); }
        catch { return null; }
    }

    static string Combine(string a, string b, string c)
    {
        string x = Combine(a, b);
        // A null at any step makes the whole result null.
        return x == null ? null : Combine(x, c);
    }

    static string Desktop()
    {
        // Null when the folder cannot be read; Combine then turns every Desktop candidate into
        // null.
        try { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
        catch { return null; }
    }

    static string[] ProgramFolders()
    {
        // On failure the array is empty, so FindExe's loop simply does nothing.
        try { return new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }; }
        catch { return new string[0]; }
    }

    static string FromRegistry()
    {
        // Machine-wide entries come before per-user ones, and the native Uninstall key before
        // WOW6432Node.
        foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (string root in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                try
                {
                    using (RegistryKey key = hive.OpenSubKey(root))
                    {
                        // A hive without this key skips to the next root.
                        if (key == null) continue;
                        foreach (string name in key.GetSubKeyNames())
                        {
                            try
                            {
                                using (RegistryKey entry = key.OpenSubKey(name))
                                {
                                    if (entry == null) continue;
                                    string display = entry.GetValue("DisplayName") as string;
                                    // Entries without a DisplayName are skipped; either product
                                    // name matches as a case-insensitive substring.
                                    if (string.IsNullOrEmpty(display)) continue; if (display.IndexOf("Teldevo Flash Manager", StringComparison.OrdinalIgnoreCase) < 0 && display.IndexOf("Teldevo Pro Tool", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                    string location = entry.GetValue("InstallLocation") as string;
                                    // Surrounding quotes are stripped; a matching entry with no
                                    // location does not stop the search.
                                    if (!string.IsNullOrEmpty(location)) return location.Trim('"');
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
        }
        return null;
    }
}
}
