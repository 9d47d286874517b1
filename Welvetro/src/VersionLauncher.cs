/*
 * The version chooser shown after the licence gate: Version 2 (the Flash Manager, door "v2") or
 * Version 3/4 (this studio, door "studio"), each open only while the subscription has its door,
 * with the language and the day/night tick. Version 2 is started from here with the bench power
 * on, and the power goes off again once it has closed; only Version 3/4 returns to DesktopMain.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Welvetro {

    internal enum LauncherChoice { None, Version2, Version34 }

    internal sealed class VersionLauncher : Form {
        public LauncherChoice Choice { get; private set; }

        public VersionLauncher() {
            bool rtl = L.RightToLeft;
            Text = L.Caption(L.T("ECU-Studio"));
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; ShowIcon = false;
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 10f);
            ClientSize = Dpi.Sz(620, 390);
            Theme.DarkTitle(this);

            DialogHead head = new DialogHead("\uE7EF", Theme.Accent, L.T("ECU-Studio"), L.T("Choose the version to open"))
                { Bounds = Dpi.R(0, 0, 620, 92) };
            Controls.Add(head);
            TileButton v2 = Tile(L.T("Version 2"), L.T("Flash Manager"), "\uE8B7", "v2", rtl ? 320 : 26);
            TileButton v34 = Tile(L.T("Version 3 / 4"), "EMS2.3 · EMS2.4", "\uE950", "studio", rtl ? 26 : 320);
            v34.Emphasis = true;
            v2.Click += (s, e) => {
                DoorPower.On("Version 2 opened");
                if (!Version2Launcher.Launch(this)) { DoorPower.Off("Version 2 did not start"); return; }
                DoorPower.OffWhenVersion2Closes();
                Choice = LauncherChoice.Version2;
                Close();
            };
            v34.Click += (s, e) => { Choice = LauncherChoice.Version34; Close(); };

            DialogBar bar = new DialogBar { Bounds = Dpi.R(0, 326, 620, 64) };
            Controls.Add(bar);
            ComboBox language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Surface, ForeColor = Theme.Text, Bounds = Dpi.R(rtl ? 414 : 26, 17, 180, 30) };
            language.Items.AddRange(L.Names);
            language.SelectedIndex = Math.Max(0, Array.IndexOf(L.Codes, L.Code));
            // A new language is saved and shows from the next window on.
            language.SelectedIndexChanged += (s, e) => L.Save(L.Codes[language.SelectedIndex]);
            CheckBox day = new CheckBox { Text = L.T("Day"), Checked = ThemeChoice.Day, ForeColor = Theme.Text, AutoSize = true,
                Location = new Point(Dpi.S(rtl ? 300 : 230), Dpi.S(21)) };
            day.CheckedChanged += (s, e) => {
                ThemeChoice.Day = day.Checked;
                Theme.Apply(ThemeChoice.Day);
                BackColor = Theme.Bg; ForeColor = Theme.Text;
                head.BackColor = language.BackColor = Theme.Surface; bar.BackColor = Theme.Bg;
                language.ForeColor = day.ForeColor = Theme.Text;
                foreach (Control c in Controls) c.Invalidate(true);
            };
            bar.Controls.Add(language);
            bar.Controls.Add(day);
        }

        TileButton Tile(string title, string subtitle, string glyph, string door, int x) {
            bool open = License.Has(door);
            TileButton t = new TileButton { Text = title, Glyph = glyph, Enabled = open, Bounds = Dpi.R(x, 116, 274, 184),
                Subtitle = open ? subtitle : L.T("Not in your subscription") };
            Controls.Add(t);
            return t;
        }
    }
}
