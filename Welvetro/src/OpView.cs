/*
 * The body of the operation windows and what feeds it. OpView shows the stage, the progress with
 * an estimate of the time left, the latest notice for the technician, the raw log lines, the end
 * state and the result buttons. Each log line is graded by OpNotice into a Notice; a boot-block
 * alarm stays on screen until another alarm replaces it. StageTracker names the stage a log line
 * starts, LogPrivacy keeps chassis numbers out of the session log and out of notices, and
 * PowerCycleWindow is the small notice of the guided power cycle.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Welvetro {

    internal enum OpKind { Read, Write }

    internal enum OpEnd { Ok, Warning, Stopped, Failed }

    /// <summary>None is a notice that only carries a Duration.</summary>
    internal enum NoticeLevel { None, Stop, Warn, Good, Info }

    // One notice for the technician; Passing notices are steps that the next one replaces.
    internal sealed class Notice {
        public NoticeLevel Level;
        public string Message, Title, Duration;
        public bool Alarm, Passing;
        public Notice() { }
        public Notice(NoticeLevel level, string message) { Level = level; Message = message; }
    }

    internal static class StageTracker {
        // The first log line of each stage, and the stage it starts.
        static readonly string[][] Starts = {
            new[] { @"^\s*Phase 2: reading", "Reading" },
            new[] { @"^\s*Phase 3: verifying", "Verifying read" },
            new[] { @"^\s*QUICK BACKUP [12]/3", "Backup: read" },
            new[] { @"^\s*Comparing ECU with file", "Comparing" },
            new[] { @"^\s*(Window|Block) 0x", "Writing" },
            new[] { @"^\s*(FAST VERIFY|BYTE CHECK):", "Verifying" },
        };

        public static string Detect(string line) {
            if (line == null) return null;
            foreach (string[] s in Starts) if (Regex.IsMatch(line, s[0])) return s[1];
            return null;
        }
    }

    internal static class LogPrivacy {
        public static bool DevMode;
        // A 17-character chassis number (no I, O or Q) holding letters and digits; group 1 is the
        // model part, the last six characters are the serial.
        static readonly Regex Vin = new Regex(@"\b(?=[A-HJ-NPR-Z0-9]*[A-HJ-NPR-Z])(?=[A-HJ-NPR-Z0-9]*[0-9])([A-HJ-NPR-Z0-9]{11})[A-HJ-NPR-Z0-9]{6}\b");

        // The session log keeps the model part of a chassis number and hides its serial.
        public static string Safe(string line) { return line == null || DevMode ? line : Vin.Replace(line, "$1******"); }

        // A notice shows no chassis number at all: the text is cut before it.
        public static string Filter(string line) {
            Match m = string.IsNullOrEmpty(line) ? Match.Empty : Vin.Match(line);
            return m.Success ? line.Substring(0, m.Index).TrimEnd(' ', ':', '-', ',') + " - details hidden." : line;
        }
    }

    internal sealed class OpView : Panel {
        public readonly OpKind Kind;
        readonly Label stage = new Label(), info = new Label(), notice = new Label();
        readonly AccentProgressBar bar = new AccentProgressBar { Style = ProgressBarStyle.Marquee };
        readonly TextBox log = new TextBox();
        readonly FlowLayoutPanel results = new FlowLayoutPanel();
        readonly bool rtl = L.RightToLeft;
        Notice shown;
        int pct, p0 = -1;
        DateTime t0;
        bool running = true;
        string duration, saved;

        public OpView(string englishName) {
            Kind = englishName.IndexOf("writ", StringComparison.OrdinalIgnoreCase) >= 0 ? OpKind.Write : OpKind.Read;
            Size = Dpi.Sz(620, 470);
            BackColor = Theme.Surface;
            RightToLeft rd = rtl ? RightToLeft.Yes : RightToLeft.No;
            stage.Font = new Font("Segoe UI Semibold", 15f); stage.ForeColor = Theme.Text; stage.AutoEllipsis = true;
            stage.Text = L.T("Please wait ..."); stage.RightToLeft = rd; stage.Bounds = Dpi.R(24, 18, 572, 36);
            bar.Bounds = Dpi.R(24, 62, 572, 6); bar.Backdrop = Theme.Surface;
            info.ForeColor = Theme.Muted; info.Font = Fonts.Body95; info.AutoEllipsis = true; info.RightToLeft = rd;
            info.Bounds = Dpi.R(24, 74, 572, 24);
            notice.Font = new Font("Segoe UI", 10.5f); notice.Padding = Dpi.Pad(12, 8, 12, 8); notice.Visible = false;
            notice.RightToLeft = rd; notice.Bounds = Dpi.R(24, 106, 572, 70); notice.UseMnemonic = false;
            log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.BorderStyle = BorderStyle.None;
            log.BackColor = Theme.LogBg; log.ForeColor = Theme.Muted; log.Font = new Font("Consolas", 9f); log.Dock = DockStyle.Fill;
            LogFrame frame = new LogFrame { Bounds = Dpi.R(24, 186, 572, 206) };
            frame.Controls.Add(log);
            results.Bounds = Dpi.R(24, 404, 572, 48);
            results.FlowDirection = rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            Controls.AddRange(new Control[] { stage, bar, info, notice, frame, results });
        }

        /// <summary>The time left, estimated from the progress made since the first report.</summary>
        public TimeSpan? Remaining {
            get {
                if (!running || p0 < 0 || pct <= p0 || pct >= 100) return null;
                return TimeSpan.FromTicks((DateTime.Now - t0).Ticks / (pct - p0) * (100 - pct));
            }
        }

        public void Stage(string s) { if (running) stage.Text = L.T(s); }

        public void Line(string raw) {
            if (raw == null) return;
            log.AppendText((log.TextLength > 0 ? "\r\n" : "") + raw);
            Tell(OpNotice.Of(raw, Kind));
        }

        public void Progress(int percent, bool marquee) {
            bar.Style = marquee ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            pct = Math.Max(0, Math.Min(100, percent));
            bar.Value = pct;
            if (!marquee && p0 < 0) { p0 = pct; t0 = DateTime.Now; }
            ShowInfo();
        }

        public void Finish(OpEnd end, string note) {
            running = false;
            stage.Text = L.T(end == OpEnd.Ok ? "Finished" : end == OpEnd.Warning ? "Finished with a warning" : end == OpEnd.Stopped ? "Stopped" : "Failed");
            stage.ForeColor = end == OpEnd.Ok ? Theme.Ok : end == OpEnd.Failed ? Theme.Bad : Theme.Warn;
            bar.Style = ProgressBarStyle.Continuous;
            if (end == OpEnd.Ok || end == OpEnd.Warning) bar.Value = 100;
            if (note != null) Tell(new Notice(end == OpEnd.Failed ? NoticeLevel.Stop : end == OpEnd.Ok ? NoticeLevel.Good : NoticeLevel.Warn, note));
            ShowInfo();
        }

        public void Saved(string folder) { saved = folder; ShowInfo(); }

        public void AddResult(string text, string glyph, Action click) {
            RoundButton b = new RoundButton { Text = L.T(text), Glyph = glyph, Font = Fonts.Button10, BackColor = Theme.Button,
                BorderColor = Theme.ButtonEdge, Height = Dpi.S(38), Backdrop = Theme.Surface };
            b.Width = b.FitWidth(Dpi.S(140), b.Text);
            b.Click += delegate { click(); };
            results.Controls.Add(b);
        }

        // Shows a notice. Its Duration goes to the information line; an alarm is never replaced
        // by a lesser notice.
        public void Tell(Notice n) {
            if (n == null) return;
            if (n.Duration != null) { duration = n.Duration; ShowInfo(); }
            if (n.Level == NoticeLevel.None || (shown != null && shown.Alarm && !n.Alarm)) return;
            shown = n;
            Color tone = n.Level == NoticeLevel.Stop ? Theme.Bad : n.Level == NoticeLevel.Warn ? Theme.Warn
                : n.Level == NoticeLevel.Good ? Theme.Ok : Theme.Accent;
            notice.BackColor = Theme.Mix(Theme.Surface, tone, n.Alarm ? 0.3f : 0.12f);
            notice.ForeColor = Theme.Day ? Theme.Text : Theme.Mix(tone, Color.White, 0.4f);
            notice.Text = L.Bidi(n.Title != null && n.Message != null ? n.Title + "\n" + n.Message : n.Title ?? n.Message ?? "");
            notice.Visible = notice.Text.Length > 0;
        }

        void ShowInfo() {
            string s = running && bar.Style == ProgressBarStyle.Continuous ? pct + " %" : "";
            TimeSpan? left = Remaining;
            if (left != null) s += "  ·  " + string.Format(L.T("about {0} min left"), Math.Max(1, (int)Math.Round(left.Value.TotalMinutes)));
            if (duration != null) s = L.T("Duration") + ": " + duration;
            if (saved != null) s += (s.Length > 0 ? "  ·  " : "") + L.T("Saved") + ": " + L.Ltr(saved);
            info.Text = s;
        }
    }

    // The guided power-cycle notice: what to do now, the seconds left and the try's number.
    // Phases: 6 OFF in n s, 1 ON now, 8 the moment was missed, 7 once more, 2 answered,
    // 3 no answer, 9 the final notice. The two last ones close on a click.
    internal sealed class PowerCycleWindow : Form {
        static readonly string[] Titles = { null, "Switch the ECU ON now", "The ECU answered", "The ECU did not answer", null, null,
            "Switch the ECU OFF", "Once more", "The moment was missed", "Power cycle finished" };
        static readonly string[] Lines = { null, "{0} s left", OpNotice.KeepConnected, OpNotice.NoAnswer, null, null,
            "in {0} s", "in {0} s", "Switch the ECU OFF and wait - {0} s", OpNotice.KeepConnected };
        static readonly Font Big = new Font("Segoe UI Semibold", 15f);
        string title = "", line = "", count = "";
        int phase;

        public PowerCycleWindow() {
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false; TopMost = true; DoubleBuffered = true;
            BackColor = Theme.Surface; ClientSize = Dpi.Sz(420, 140);
            Click += delegate { if (phase == 3 || phase == 9) Close(); };
        }

        public void SetPhase(int phase, int seconds, int cycle, int cycles) {
            if (phase < 0 || phase >= Titles.Length || Titles[phase] == null) return;
            this.phase = phase;
            title = L.T(Titles[phase]);
            line = string.Format(L.T(Lines[phase]), seconds);
            count = cycles > 0 ? string.Format(L.T("Try {0} of {1}"), cycle, cycles) : cycle > 0 ? string.Format(L.T("Try {0}"), cycle) : "";
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Color tone = phase == 2 || phase == 9 ? Theme.Ok : phase == 3 ? Theme.Bad : Theme.Warn;
            using (var rim = new Pen(tone, Dpi.S(2f))) g.DrawRectangle(rim, 1, 1, Width - 3, Height - 3);
            TextFormatFlags f = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            int side = Dpi.S(22), w = Width - 2 * side;
            TextRenderer.DrawText(g, title, Big, new Rectangle(side, Dpi.S(18), w, Dpi.S(34)), tone, f | Theme.TextSide(title));
            TextRenderer.DrawText(g, line, Fonts.Body95, new Rectangle(side, Dpi.S(56), w, Dpi.S(44)), Theme.Text, f | Theme.TextSide(line));
            TextRenderer.DrawText(g, count, Fonts.Body9, new Rectangle(side, Dpi.S(106), w, Dpi.S(20)), Theme.Muted, f | Theme.TextSide(count));
        }
    }
}
