/*
 * Decides which features this installation may use. License.Activate posts the ID, secret code and
 * a per-machine fingerprint to the activate RPC and turns the JSON reply into a LicenseResult;
 * ActivationDialog collects the two values, runs Activate on a worker thread and, on success,
 * makes the result License.Current and saves the credentials. License.Has only reads
 * License.Current, so the dialog, or GrantOwner when owner.key matches, must have run before any
 * door check can be true. Load and Save keep the ID and secret code in license.dat as two lines
 * protected with Windows data protection for the current user.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace Welvetro {
// One activation: what Reason carries when it is not "" - "network" (the server could not be
// reached at all, or its answer was not read), "not_found", "bad_secret", "disabled" or
// "other_device". Doors is every active one ("studio", "v2", "ai").
internal sealed class LicenseResult
{
    /// <summary>
    /// Parse sets this only from a JSON boolean true under "ok".
    /// </summary>
    public bool Ok;                                  // not disabled, not expired, bound to this device
    public string Reason = "";
    public string Name = "";                         // who the subscription is for
    /// <summary>
    /// Compared ignoring case, so "V2" and "v2" are the same door; Parse fills it only when Ok is
    /// true.
    /// </summary>
    public readonly HashSet<string> Doors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set at construction and again by Parse, so it holds the time the answer was read.
    /// </summary>
    public DateTime CheckedUtc = DateTime.UtcNow;
}

// Asks the Supabase activate function what the subscription pays for, and keeps the ID and
// secret code on this computer, protected for the current Windows user.
internal static class License
{
    const string DefaultUrl = "https://project-ref.supabase.example";
    /// <summary>
    /// The service address: Service/Url in config/licence.ini beside the program, else DefaultUrl.
    /// </summary>
    static string Url
    {
        get
        {
            string url;
            return Rp1210Setup.ReadIni(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "licence.ini")).TryGetValue("Service/Url", out url) ? url : DefaultUrl;
        }
    }
    /// <summary>
    /// Activate sends this value both as the apikey header and as the Bearer token.
    /// </summary>
    const string Key = "YOUR_SUPABASE_PUBLISHABLE_KEY";
    /// <summary>
    /// Lower-case hex SHA-256 that OwnerKeyPresent compares the owner.key text against.
    /// </summary>
    const string OwnerKeyHash = "02e58c66b26134d42ea4f8aeb7c1abf20c8f0c6fc8d63265fafe58e14aa4d49b";

    // The one LicenseResult this session works with.
    public static LicenseResult Current = new LicenseResult();

    /// <summary>
    /// GrantOwner sets this to true.
    /// </summary>
    public static bool OwnerMode;

    /// <summary>
    /// Before any activation Current is a fresh LicenseResult with Ok false, so every door reads as
    /// closed; a null Current does the same.
    /// </summary>
    public static bool Has(string door) { return Current != null && Current.Ok && Current.Doors.Contains(door); }

    static string StorePath
    {
        // Recomputed from EcuFamily.RootFolder on every read.
        get { return Path.Combine(EcuFamily.RootFolder, "license.dat"); }
    }

    static License()
    {
        // |= adds TLS 1.2 to the protocols already enabled, which .NET Framework 4.5 does not use
        // by default for the HTTPS call in Activate.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
        catch { }
    }

    // Reads the saved ID and secret code; null when there is none or it cannot be read.
    public static License.Saved Load()
    {
        try
        {
            if (!File.Exists(StorePath)) return null;
            byte[] protectedBytes = File.ReadAllBytes(StorePath);
            byte[] bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            string text = Encoding.UTF8.GetString(bytes);
            // The ID is everything before the first newline and the secret everything after it,
            // both trimmed, so the secret may be empty while the ID is not.
            int nl = text.IndexOf('\n');
            if (nl < 0) return null;
            License.Saved saved = new License.Saved { Id = text.Substring(0, nl).Trim(), Secret = text.Substring(nl + 1).Trim() };
            // A blank ID counts as no saved subscription.
            return saved.Id.Length == 0 ? null : saved;
        }
        catch { return null; }   // a file another user wrote, or a damaged one: ask again
    }

    public static void Save(string id, string secret)
    {
        try
        {
            // Creates the folder if needed; any failure is swallowed, so the credentials are
            // simply not remembered.
            Directory.CreateDirectory(EcuFamily.RootFolder);
            byte[] raw = Encoding.UTF8.GetBytes((id ?? "").Trim() + "\n" + (secret ?? "").Trim());
            // DataProtectionScope.CurrentUser: only the same Windows user ever reads it, so a
            // copy of this folder is not a copy of the subscription.
            byte[] protectedBytes = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(StorePath, protectedBytes);
        }
        catch { }
    }

    public static void Clear()
    {
        try
        {
            // A missing file is left alone, and a failed delete is ignored.
            if (File.Exists(StorePath)) File.Delete(StorePath);
        }
        catch { }
    }

    // ---- Owner self-grant ------------------------------------------------
    // A file named owner.key in this studio's folder whose contents hash to OwnerKeyHash
    // grants every door.
    public static bool OwnerKeyPresent()
    {
        try
        {
            string path = Path.Combine(EcuFamily.RootFolder, "owner.key");
            if (!File.Exists(path)) return false;
            // The whole trimmed text is hashed as UTF-8; an empty file never matches.
            string text = File.ReadAllText(path).Trim();
            if (text.Length == 0) return false;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] raw = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder sb = new StringBuilder();
                // Written as two lower-case hex digits per byte, then compared ignoring case.
                foreach (byte b in raw) sb.Append(b.ToString("x2"));
                return string.Equals(sb.ToString(), OwnerKeyHash, StringComparison.OrdinalIgnoreCase);
            }
        }
        catch { return false; }
    }

    public static void GrantOwner()
    {
        OwnerMode = true;
        // Replaces Current outright without any server call; CheckedUtc is the time of this call.
        Current = new LicenseResult { Ok = true, Name = "Teldevo" };
        Current.Doors.Add("studio");
        Current.Doors.Add("v2");
        Current.Doors.Add("ai");
    }

    // One per machine. Windows's own MachineGuid first; only when that is not available does it
    // create its own id and keep it in device.id.
    public static string Fingerprint()
    {
        string machine = null;
        try
        {
            // The 64-bit registry view reaches the native key even from a 32-bit process, where
            // the default view would be redirected.
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                if (k != null) machine = k.GetValue("MachineGuid") as string;
        }
        catch { }
        if (string.IsNullOrEmpty(machine))
        {
            try
            {
                string idPath = Path.Combine(EcuFamily.RootFolder, "device.id");
                // The fallback id is created once and read back from device.id on later runs, so
                // it stays the same while that file survives.
                if (File.Exists(idPath)) machine = File.ReadAllText(idPath).Trim();
                if (string.IsNullOrEmpty(machine))
                {
                    machine = Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(EcuFamily.RootFolder);
                    File.WriteAllText(idPath, machine);
                }
            }
            catch { machine = "unknown-device"; }
        }
        // Trimmed; "unknown-device" only when creating or reading device.id failed.
        return (machine ?? "unknown-device").Trim();
    }

    // Returns ok=false with reason "network" when the server could not be asked at all or its
    // answer could not be read.
    public static LicenseResult Activate(string loginId, string secret)
    {
        LicenseResult res = new LicenseResult();
        try
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Serialised as {"p_id":…,"p_secret":…,"p_device":…}; null inputs are sent as empty
            // strings.
            var body = new { p_id = (loginId ?? "").Trim(), p_secret = (secret ?? "").Trim(), p_device = Fingerprint() };
            byte[] data = Encoding.UTF8.GetBytes(js.Serialize(body));
            // Supabase serves database functions at /rest/v1/rpc/ followed by the function name.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url + "/rest/v1/rpc/activate");
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Headers["apikey"] = Key;
            req.Headers["Authorization"] = "Bearer " + Key;
            // 15 seconds to get a response and 15 seconds for each read or write of the streams.
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                Parse(js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd()), res);
        }
        catch (WebException wex)
        {
            // A 4xx still carries the server's own {ok:false, reason:...} - read it.
            try
            {
                HttpWebResponse bad = wex.Response as HttpWebResponse;
                // No response object means the server was never reached; a body that is not JSON
                // throws into the catch below, and both end as reason "network".
                if (bad != null)
                    using (StreamReader sr = new StreamReader(bad.GetResponseStream(), Encoding.UTF8))
                        Parse(new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd()), res);
                else { res.Ok = false; res.Reason = "network"; }
            }
            catch { res.Ok = false; res.Reason = "network"; }
        }
        catch
        {
            res.Ok = false;
            res.Reason = "network";
        }
        return res;
    }

    static void Parse(Dictionary<string, object> d, LicenseResult res)
    {
        // Starts from an empty set, so a reused result never keeps doors from an earlier answer.
        res.Doors.Clear();
        object o;
        // "ok" must be a real JSON boolean true; a string "true", a number or a missing key gives
        // false.
        res.Ok = d != null && d.TryGetValue("ok", out o) && o is bool && (bool)o;
        // reason and name are copied whether or not ok is true; a JSON null leaves the earlier
        // value, initially "".
        if (d != null && d.TryGetValue("reason", out o) && o != null) res.Reason = Convert.ToString(o);
        if (d != null && d.TryGetValue("name", out o) && o != null) res.Name = Convert.ToString(o);
        // The doors come as an array of objects: [{"door":"studio"},{"door":"v2"}] gives the doors
        // studio and v2, while items that are not objects or have an empty door are skipped.
        if (res.Ok && d != null && d.TryGetValue("doors", out o) && o is System.Collections.IEnumerable)
            foreach (object item in (System.Collections.IEnumerable)o)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                object door;
                if (row != null && row.TryGetValue("door", out door) && door != null)
                {
                    string name = Convert.ToString(door);
                    if (!string.IsNullOrEmpty(name)) res.Doors.Add(name);
                }
            }
        res.CheckedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Load returns one of these; ActivationDialog fills its boxes from it and checks it at once
    /// when both values are present.
    /// </summary>
    public sealed class Saved { public string Id = ""; public string Secret = ""; }
}

// The activation window: ID + secret code, Activate / Exit.
internal sealed class ActivationDialog : Form
{
    readonly SaveReadDialog.FrameInput idBox;
    readonly SaveReadDialog.FrameInput secretBox;
    readonly Label statusLabel;
    readonly RoundButton activate;
            readonly RoundButton exit;
    readonly License.Saved saved;
    /// <summary>
    /// True from SetBusy until SetReady; Try returns early while it is set, so Enter or a second
    /// click cannot start a second request.
    /// </summary>
    bool busy;

    public ActivationDialog(License.Saved savedCredentials)
    {
        this.saved = savedCredentials;
        bool rtl = L.RightToLeft;

        Text = "Teldevo Pro Tool";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = true;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BackColor = Theme.Surface; ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 10f);
        DoubleBuffered = true; Theme.DarkTitle(this);
        RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No;

        Controls.Add(new DialogHead("", Theme.Accent, L.T("Activation"), L.T("Enter the ID and secret you received"))
        {
            Bounds = Dpi.R(0, 0, 520, 96),
        });

        // y is the next free row, in the unscaled units handed to Dpi.R.
        const int cx = 26;
        int y = 116;

        // Each Field call adds a label and a box and moves y down by 80, so 116 becomes 196 and
        // then 276.
        idBox = Field("ID", saved != null ? saved.Id : "", cx, 468, ref y);
        secretBox = Field("Secret code", saved != null ? saved.Secret : "", cx, 468, ref y);
        y += 2;
        statusLabel = new Label
        {
            Text = "",
            Bounds = Dpi.R(cx, y, 468, 40),
            Font = Fonts.Semi9,
            ForeColor = Theme.Muted,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
            RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No,
        };
        Controls.Add(statusLabel);
        y += 44;

        // After the status row y is 322, so the client height is 386 units, the last 64 of them
        // for the button bar.
        ClientSize = Dpi.Sz(520, y + 64);

        // Placed from the already scaled ClientSize, so the bar's top is the scaled height minus
        // Dpi.S(64).
        DialogBar bar = new DialogBar { Bounds = new Rectangle(0, ClientSize.Height - Dpi.S(64), ClientSize.Width, Dpi.S(64)) };
        // In right-to-left layout both buttons move left: Activate to 160 and Exit to 26, instead
        // of 210 and 370.
        activate = new RoundButton
        {
            Text = L.T("Activate"),
            BackColor = Theme.Accent,            // the studio's primary-button colour
            ForeColor = Color.White,
            Font = Fonts.Button10,
            Highlight = true,
            Bounds = Dpi.R(rtl ? 160 : 210, 13, 150, 38),
        };
        // Its DialogResult closes the dialog with Cancel, without any check being run.
        exit = new RoundButton
        {
            Text = L.T("Exit"),
            BackColor = Theme.Button, BorderColor = Theme.ButtonEdge, ForeColor = Color.White,
            Font = Fonts.Button10,
            DialogResult = DialogResult.Cancel,
            Bounds = Dpi.R(rtl ? 26 : 370, 13, 124, 38),
        };
        // Reads the boxes at click time, not when the dialog is built.
        activate.Click += (s, e) => Try(idBox.Value, secretBox.Value);
        bar.Controls.Add(activate);
        bar.Controls.Add(exit);
        Controls.Add(bar);

        // Enter presses Activate and Esc presses Exit.
        AcceptButton = activate;
        CancelButton = exit;

        // A subscription already on this computer needs no typing: it is checked at once.
        Shown += (s, e) =>
        {
            // An ID saved without a secret puts the caret in the secret box; otherwise the ID box
            // gets it.
            if (saved != null && saved.Id.Length > 0 && saved.Secret.Length > 0) Try(saved.Id, saved.Secret);
            else (saved != null && saved.Id.Length > 0 ? secretBox : idBox).Box.Focus();
        };
    }

    SaveReadDialog.FrameInput Field(string label, string value, int x, int w, ref int y)
    {
        Controls.Add(new Label
        {
            Text = L.T(label),
            Bounds = Dpi.R(x, y, w, 22),
            Font = Fonts.Semi9,
            ForeColor = Theme.Muted,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
            RightToLeft = L.RightToLeft ? RightToLeft.Yes : RightToLeft.No,
        });
        y += 24;
        SaveReadDialog.FrameInput input = new SaveReadDialog.FrameInput(new Font("Segoe UI", 11f), "")
        {
            Bounds = Dpi.R(x, y, w, 42),
            Value = value,
        };
        Controls.Add(input);
        y += 56;
        return input;
    }

    void Try(string id, string secret)
    {
        if (busy) return;
        id = (id ?? "").Trim();
        secret = (secret ?? "").Trim();
        // After trimming, the ID needs at least 2 characters and the secret at least 1; shorter
        // input is reported with no network call.
        if (id.Length < 2 || secret.Length < 1) { SetReady(L.T("Enter the ID and the secret code."), true); return; }
        SetBusy(L.T("Checking your subscription…"));
        // Activate blocks for up to its web timeouts, so it runs on a background thread that does
        // not keep the program alive.
        new Thread(delegate()
        {
            LicenseResult res = License.Activate(id, secret);
            // Controls may only be touched on the UI thread, so the result goes back through
            // BeginInvoke; if the form has closed, the result is dropped and any exception from a
            // disposing form is swallowed.
            try { if (!IsDisposed) BeginInvoke((Action)delegate { Done(id, secret, res); }); }
            catch { }
        }) { IsBackground = true }.Start();
    }

    void Done(string id, string secret, LicenseResult res)
    {
        // Success needs Ok and at least one door; only then is the result made current, the
        // credentials saved and the dialog closed with OK.
        if (res.Ok && res.Doors.Count > 0) { License.Current = res; License.Save(id, secret); DialogResult = DialogResult.OK; Close(); return; }
        // Ok with no doors is shown as expired; any other failure shows the server's reason, or
        // "network" from Activate.
        string reason = res.Ok && res.Doors.Count == 0 ? "expired" : res.Reason;
        SetReady(ReasonText(reason), true);
    }

    void SetBusy(string text)
    {
        busy = true; activate.Enabled = false; idBox.Enabled = false; secretBox.Enabled = false;
        statusLabel.ForeColor = Theme.Muted; statusLabel.Text = text;
        try { Cursor = Cursors.AppStarting; } catch { }
    }

    void SetReady(string text, bool bad)
    {
        busy = false; activate.Enabled = true; idBox.Enabled = true; secretBox.Enabled = true;
        statusLabel.ForeColor = bad ? Theme.Danger : Theme.Muted; statusLabel.Text = text;
        try { Cursor = Cursors.Default; } catch { }
    }

    static string ReasonText(string reason)
    {
        // An empty reason, or any the server sends that is not listed here, falls to the generic
        // text.
        switch (reason)
        {
            case "network": return L.T("No internet connection. Check your connection and try again.");
            case "not_found": return L.T("This ID was not found. Check what you typed.");
            case "bad_secret": return L.T("The secret code is not correct.");
            case "disabled": return L.T("This subscription is stopped. Contact the seller.");
            case "other_device": return L.T("This subscription is already active on another computer.");
            case "expired": return L.T("Your subscription has no active doors. Contact the seller.");
            default: return L.T("Activation did not succeed. Try again.");
        }
    }
}
}
