/*
 * Talks to a remote AI service over HTTP and lets the user set up and see the results of that
 * link. AiClient's static constructor loads the server, the licence and a 'worked' flag from
 * ai.ini, Save cleans and stores new values, and Post sends JSON with the licence header and turns
 * HTTP failures into AiException. Fault, Ask and ReadVinFromPhoto each post to their own path and
 * read strings or string lists from the returned dictionary through Str, Line and Lines, so a
 * missing or wrong-typed key gives an empty value instead of an error. AiSettingsDialog edits the
 * two settings and calls Save on OK, and MessageBox shows a NoticeBox from any thread, falling
 * back to the standard box if anything throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Welvetro
{
    /// <summary>
    /// An error from the AI server link.
    /// The address and the licence are written in ai.ini next to the program.
    /// </summary>
    public sealed class AiException : Exception
    {
        // The messages shown to the user.
        public const string NoServer = "The AI service cannot be reached. Check the internet connection and try again.";
        public const string NoLicence = "This licence is not active for the AI service.";
        public const string TooMany = "Too many questions. Try again in a little while.";
        public const string NoAnswer = "The AI service did not answer. Try again in a moment.";
        public const string PhotoTooLarge = "The photo is too large. Choose one under 8 MB.";
        public const string NotActive = "The AI service is not active at the moment.";

        /// <summary>
        /// Holds one of the constants above, the text meant for the user, while Message carries the
        /// technical detail such as the status code or the server's error text.
        /// </summary>
        public readonly string UserKey;
        public AiException(string message, string userKey) : base(message) { UserKey = userKey; }
    }

    /// <summary>
    /// The AI server's answer about a fault code: the code with its details, symptoms, causes,
    ///  checks and fixes.
    /// </summary>
    public sealed class FaultAnswer
    {
        /// <summary>
        /// Filled by ParseFault, which sets it only when the server's "understood" value is a JSON
        /// boolean true; a missing key or a string "true" leaves it false.
        /// </summary>
        public bool Understood;
        public string Code = "";
        public string Title = "";
        public string Severity = "";
        public string Drive = "";
        public string What = "";
        public string Where = "";
        public string Sure = "";
        public string Note = "";
        /// <summary>
        /// The lists are never null and ParseFault fills them through Lines, which drops blank
        /// entries, so callers can loop over them without checks.
        /// </summary>
        public List<string> Symptoms = new List<string>();
        public List<string> Causes = new List<string>();
        public List<string> Checks = new List<string>();
        public List<string> Fix = new List<string>();
    }

    public static class AiClient
    {
        /// <summary>
        /// Both stay non-null: the static constructor sets defaults, and Save stores only what
        /// Plain and Address return, which is never null.
        /// </summary>
        public static string Server;       // the AI server address
        public static string License;      // the shop's own licence code

        // Whether the server has answered with the current server and licence.
        internal static bool Worked = false;

        private static string IniPath { get { return Path.Combine(EcuFamily.RootFolder, "ai.ini"); } }

        /// <summary>
        /// Defaults are set before reading, so a missing or unreadable ai.ini still leaves the
        /// local address and an empty licence; any read error is swallowed.
        /// </summary>
        static AiClient()
        {
            Server = "http://127.0.0.1:5080"; License = "";
            try
            {
                if (File.Exists(IniPath))
                    foreach (string l in File.ReadAllLines(IniPath))
                    {
                        int e = l.IndexOf('='); if (e < 0) continue;
                        string k = l.Substring(0, e).Trim().ToLowerInvariant();
                        string v = l.Substring(e + 1).Trim();
                        if (k == "server" && v.Length > 0) Server = Address(v);
                        else if (k == "license") License = Plain(v);
                        else if (k == "worked") Worked = v == "1";
                    }
            }
            catch { }
            // TLS 1.2 is added to the enabled protocols so https addresses can use it on .NET 4.5,
            // where it is not on by default; a failure here is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
        }

        public static void Save(string server, string license)
        {
            // Inputs are cleaned the same way as on loading, so the comparison below sees like
            // with like: a licence that differs only by a pasted non-breaking space keeps Worked.
            server = Address(server); license = Plain(license);

            // Only a changed licence or server resets the 'worked' mark.
            if (server != Server || license != License) Worked = false;

            // Memory is updated before Write, and Write swallows failures, so the new settings
            // hold for this run even when the file can't be written.
            Server = server; License = license;
            Write();
        }
        // Writes the server, the licence and the 'worked' mark to ai.ini.
        private static void Write()
        {
            try
            {
                Directory.CreateDirectory(EcuFamily.RootFolder);
                // The worked line is written only when true, so its absence loads as false.
                File.WriteAllText(IniPath, "server=" + Server + "\r\nlicense=" + License + "\r\n" + (Worked ? "worked=1\r\n" : ""));
            }
            catch { }
        }

        // The licence codes count as PLAIN TEXT - everything else goes, including the invisible
        //  marks WORD puts into copied text (non-breaking space, non-breaking hyphen and so on).
        //  Those made the header bytes not ASCII, even though the licence looked right.
        private static string Plain(string s)
        {
            StringBuilder o = new StringBuilder();
            foreach (char c in s ?? "") if (c >= 0x20 && c < 0x7F) o.Append(c);
            return o.ToString().Trim();
        }
        private static string Address(string s)
        {
            s = Plain(s).TrimEnd('/');
            if (s.Length == 0 || s.IndexOf("://", StringComparison.Ordinal) >= 0) return s;
            // An address written without a scheme is taken as http.
            return "http://" + s;
        }

        /// <summary>
        /// True only when both values are non-empty; it says nothing about whether the server
        /// answers.
        /// </summary>
        public static bool Configured { get { return Server.Length > 0 && License.Length > 0; } }

        // Posts a JSON body to the server with the licence in the X-License header.
        private static Dictionary<string, object> Post(string path, object body, int timeoutMs)
        {
            // 33554432 is 32 × 1024 × 1024 characters, well above the roughly 11.2 million base64
            // characters of an 8 MB photo.
            JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 33554432 };
            byte[] data = Encoding.UTF8.GetBytes(js.Serialize(body));
            HttpWebRequest req;
            try
            {
                // A malformed address or a header value the request rejects throws here and is
                // reported with the NoServer text.
                req = (HttpWebRequest)WebRequest.Create(Server + path);
                req.Method = "POST"; req.ContentType = "application/json; charset=utf-8";
                // Timeout bounds getting the stream and the response, ReadWriteTimeout bounds the
                // reads and writes, so a slow body is limited too.
                req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
                req.Headers["X-License"] = License;
            }
            catch (Exception ex) { throw new AiException("bad server address or licence: " + ex.Message, AiException.NoServer); }

            try
            {
                // The body is written and the stream closed before GetResponse, which throws a
                // WebException for non-success statuses handled below.
                using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    // A JSON "null" body gives a null dictionary, which Str, Lines and ParseFault
                    // treat as empty; a body that is not JSON throws from Deserialize and is not
                    // turned into an AiException here.
                    var d = js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());

                    // The first answer marks the server and licence as working.
                    if (!Worked && d != null) { Worked = true; Write(); }
                    return d;
                }
            }
            catch (WebException ex)
            {
                // No response means the connection itself failed: a timeout gets the NoAnswer
                // text, anything else NoServer.
                HttpWebResponse r = ex.Response as HttpWebResponse;
                if (r == null) throw new AiException("Server not reachable (" + Server + "): " + ex.Message,
                    ex.Status == WebExceptionStatus.Timeout ? AiException.NoAnswer : AiException.NoServer);
                // Only the "error" key of an error body is used; if the body can't be read or
                // parsed, serverError stays empty.
                string serverError = "";
                try { using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) {
                        var d = js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                        if (d != null && d.ContainsKey("error")) serverError = Convert.ToString(d["error"]); } }
                catch { }
                // Statuses map as 401 to NoLicence, 429 to TooMany, 503 to NotActive and all
                // others to NoAnswer, so a 500 reads "Server error 500 " plus the error text.
                if (r.StatusCode == HttpStatusCode.Unauthorized)
                    throw new AiException("Licence not accepted by the server. " + serverError,
                        AiException.NoLicence);
                if ((int)r.StatusCode == 429) throw new AiException("Too many requests - try again later.",
                    AiException.TooMany);
                if (r.StatusCode == HttpStatusCode.ServiceUnavailable)
                    throw new AiException("Server not active (no key or no credit). " + serverError,
                        AiException.NotActive);
                throw new AiException("Server error " + (int)r.StatusCode + " " + serverError,
                    AiException.NoAnswer);
            }
        }

        private static string Str(Dictionary<string, object> d, string k)
        {
            if (d == null) return "";
            // Returns "" for a null dictionary, a missing key or a null value; other values go
            // through Convert.ToString, so a number 17 gives "17".
            object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
        }

        /// <summary>
        /// Sends a photo of the chassis data plate to the server, which reads the VIN.
        /// Returns the VIN the server read; the server's note is given back in <paramref name="note"/>.
        /// </summary>
        public static string ReadVinFromPhoto(string imagePath, out string note)
        {
            // The whole file is read before the size check. The limit is 8 × 1024 × 1024 =
            // 8,388,608 bytes, and a larger file throws before any request. Read errors come out
            // as plain IO exceptions.
            byte[] img = File.ReadAllBytes(imagePath);
            if (img.Length > 8 * 1024 * 1024) throw new AiException("photo " + img.Length + " bytes",
                AiException.PhotoTooLarge); // 8 MB at most
            string ext = Path.GetExtension(imagePath).ToLowerInvariant();
            // The type comes from the extension alone: anything but .png, .webp or .gif, including
            // .jpg or no extension, is sent as image/jpeg.
            string mime = ext == ".png" ? "image/png" : ext == ".webp" ? "image/webp"
                        : ext == ".gif" ? "image/gif" : "image/jpeg";

            // 120000 ms gives the server two minutes.
            var d = Post("/api/vin-photo", new
            {
                image = Convert.ToBase64String(img),
                type = mime,
                lang = L.Code,
            }, 120000);

            // Both are "" when absent, and the VIN is returned exactly as the server sent it.
            note = Str(d, "note");
            return Str(d, "vin");
        }

        // A value from the answer as a single line, with line breaks turned into spaces.
        private static string Line(Dictionary<string, object> d, string k) { return Str(d, k).Replace("\r", " ").Replace("\n", " ").Trim(); }
        /// <summary>
        /// Accepts any non-string enumerable such as a JSON array, so a plain string value gives an
        /// empty list rather than one entry per character. Each item becomes one line and blanks
        /// are dropped: ["a\nb", "", null] gives ["a b"].
        /// </summary>
        private static List<string> Lines(Dictionary<string, object> d, string k)
        {
            var o = new List<string>();
            object v;
            if (d != null && d.TryGetValue(k, out v) && v is System.Collections.IEnumerable && !(v is string))
                foreach (object x in (System.Collections.IEnumerable)v)
                {
                    string t = Convert.ToString(x).Replace("\r", " ").Replace("\n", " ").Trim();
                    if (t.Length > 0) o.Add(t);
                }
            return o;
        }

        /// <summary>
        /// Asks the server about a fault code for the given truck and ECU.
        /// </summary>
        public static FaultAnswer Fault(string query, string truck, string ecu)
        {
            // 300000 ms gives five minutes; null truck or ecu is sent as "".
            var d = Post("/api/fault", new { query = query, lang = L.Code, truck = truck ?? "", ecu = ecu ?? "" }, 300000);
            return ParseFault(d);
        }

        internal static FaultAnswer ParseFault(Dictionary<string, object> d)
        {
            object u;
            // A null dictionary gives an answer with Understood false, empty strings and empty
            // lists.
            return new FaultAnswer
            {
                Understood = d != null && d.TryGetValue("understood", out u) && u is bool && (bool)u,
                Code = Line(d, "code"),
                Title = Line(d, "title"),
                Severity = Line(d, "severity"),
                Drive = Line(d, "drive"),
                What = Line(d, "what"),
                Where = Line(d, "where"),
                Sure = Line(d, "sure"),
                Note = Line(d, "note"),
                Symptoms = Lines(d, "symptoms"),
                Causes = Lines(d, "causes"),
                Checks = Lines(d, "checks"),
                Fix = Lines(d, "fix"),
            };
        }

        /// <summary>
        /// Asks the server one free question.
        /// </summary>
        public static string Ask(string question, string vin)
        {
            // Returns "" when the answer has no "answer" key.
            var d = Post("/api/ask", new { question = question, lang = L.Code, vin = vin ?? "" }, 300000);
            return Str(d, "answer");
        }
    }

    // ------------------- Window ------------------

    /// <summary>
    /// The window for the AI server address and the licence code.
    /// </summary>
    internal sealed class AiSettingsDialog : Form
    {
        public AiSettingsDialog()
        {
            // Right-to-left swaps the buttons: Save at 160 and Cancel at 26 instead of 270 and
            // 430.
            bool rtl = L.RightToLeft;
            Text = L.Caption(L.T("AI settings"));
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; ShowIcon = false;
            BackColor = Theme.Surface; ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 10f);
            DoubleBuffered = true;
            Theme.DarkTitle(this);

            Controls.Add(new DialogHead("\uE713", Theme.Accent, L.T("AI settings"), null) { Bounds = Dpi.R(0, 0, 580, 96) });

            // y is the running top edge; each Field adds 80, so after two fields y is 276, plus 8
            // gives 284 and a client height of 348 before scaling, the last 64 of it holding the
            // bar.
            int y = 116;
            var server = Field("Server address", "\uE774", AiClient.Server, 26, 528, ref y);
            var licence = Field("Licence code", "\uE8D7", AiClient.License, 26, 528, ref y);
            y += 8;

            ClientSize = Dpi.Sz(580, y + 64);

            // ClientSize is already scaled, so only the 64 bar height goes through Dpi.S.
            var bar = new DialogBar { Bounds = new Rectangle(0, ClientSize.Height - Dpi.S(64), ClientSize.Width, Dpi.S(64)) };
            var ok = new RoundButton
            {
                Text = L.T("Save"), Glyph = "\uE74E",
                BackColor = Theme.Accent, ForeColor = Color.White, Font = Fonts.Button10, Highlight = true,
                DialogResult = DialogResult.OK, Bounds = Dpi.R(rtl ? 160 : 270, 13, 150, 38),
            };
            var cancel = new RoundButton
            {
                Text = L.T("Cancel"), BackColor = Theme.Button, BorderColor = Theme.ButtonEdge, ForeColor = Color.White,
                Font = Fonts.Button10, DialogResult = DialogResult.Cancel, Bounds = Dpi.R(rtl ? 26 : 430, 13, 124, 38),
            };
            // Save runs in Click before the OK result closes the form; the raw box texts are
            // passed and Save cleans them. Cancel saves nothing.
            ok.Click += delegate { AiClient.Save(server.Value, licence.Value); };
            bar.Controls.Add(ok); bar.Controls.Add(cancel);
            Controls.Add(bar);
            AcceptButton = ok; CancelButton = cancel;

            // Focus goes to the licence box when it is empty, otherwise to the server box.
            Shown += delegate { (licence.Value.Length == 0 ? licence : server).Box.Focus(); };
        }

        /// <summary>
        /// Adds a label and an input at x and y, moves y down 80 in all and returns the input so
        /// its Value can be read later.
        /// </summary>
        private SaveReadDialog.FrameInput Field(string label, string glyph, string value, int x, int w, ref int y)
        {
            Controls.Add(new Label { Text = L.T(label), Bounds = Dpi.R(x, y, w, 22),
                    Font = Fonts.Semi9, ForeColor = Theme.Muted, BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft, RightToLeft = L.RightToLeft ? RightToLeft.Yes : RightToLeft.No });
            y += 24;
            var inp = new SaveReadDialog.FrameInput(new Font("Segoe UI", 11f), glyph) { Bounds = Dpi.R(x, y, w, 42), Value = value };
            Controls.Add(inp);
            y += 56;
            return inp;
        }
    }

    // ------------------- Message box ------------------

    internal static class MessageBox
    {
        // Used to restore a minimized owner window before the message is shown.
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmd);

        /// <summary>
        /// Inside this namespace the name hides the standard MessageBox, so plain calls get this
        /// one; the fallback below names the standard one in full so it doesn't call itself.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption = "",
            MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None,
            MessageBoxDefaultButton first = MessageBoxDefaultButton.Button1,
            MessageBoxOptions options = 0)
        {
            // options is used only by the fallback box in the catch.
            try
            {
                Control oc = owner as Control;
                // From another thread the call re-runs on the owner's thread through Invoke and
                // blocks until the box is closed.
                if (oc != null && !oc.IsDisposed && oc.IsHandleCreated && oc.InvokeRequired)
                    return (DialogResult)oc.Invoke((Func<DialogResult>)(() => Show(owner, text, caption, buttons, icon, first, options)));

                // An owner that is disposed, has no handle or is hidden cannot own the box.
                if (oc != null && (oc.IsDisposed || !oc.IsHandleCreated || !oc.Visible)) owner = null;

                Form f = owner as Form;
                // The minimized owner is restored first so the box doesn't appear tied to a hidden
                // window.
                if (f != null && f.WindowState == FormWindowState.Minimized) ShowWindow(f.Handle, 9); // SW_RESTORE
                // With no usable owner the active form is used, but only when it belongs to the
                // current thread.
                if (owner == null && Form.ActiveForm != null && !Form.ActiveForm.InvokeRequired) owner = Form.ActiveForm;

                using (var d = new NoticeBox(text, caption, buttons, icon, first))
                {
                    // Only error and warning boxes play a sound.
                    if (icon == MessageBoxIcon.Error || icon == MessageBoxIcon.Warning) System.Media.SystemSounds.Exclamation.Play();
                    if (owner == null)
                    {
                        // Without an owner the box is centred on the screen, shown in the taskbar and kept on top.
                        d.StartPosition = FormStartPosition.CenterScreen;
                        d.ShowInTaskbar = true;
                        d.TopMost = true;
                    }
                    // The using block disposes the NoticeBox once ShowDialog returns its result.
                    return d.ShowDialog(owner);
                }
            }
            catch (Exception)
            {
                // Falls back to the standard Windows message box.
                return System.Windows.Forms.MessageBox.Show(text, caption, buttons, icon, first, options);
            }
        }
    }
}
