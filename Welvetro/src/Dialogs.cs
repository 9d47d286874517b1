/*
 * The themed message box behind Welvetro.MessageBox. It takes the same text, caption, buttons,
 * icon and default button as the standard box, shows the icon as a coloured glyph beside the
 * wrapped text and closes with the DialogResult of the pressed button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Welvetro {

    /// <summary>
    /// Builds a fixed-width themed message dialog in its constructor: an optional coloured icon
    /// glyph, the word-wrapped text, and a DialogBar holding one RoundButton for each DialogResult
    /// of the chosen MessageBoxButtons. The text is measured first, so the form's height fits it,
    /// and the bar sits in the bottom Dpi.S(64) of that height. Each button carries its
    /// DialogResult, which closes a modally shown form with that result. The default button becomes
    /// AcceptButton and takes focus. Right-to-left mode mirrors the glyph, text and button
    /// positions.
    /// </summary>
    internal sealed class NoticeBox : Form {
        public NoticeBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1) {
            bool rtl = L.RightToLeft;
            Text = L.Caption(caption ?? "");
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; ShowIcon = false;
            BackColor = Theme.Surface; ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 10f);
            Theme.DarkTitle(this);

            // The icon's glyph and colour; MessageBoxIcon's values alias in pairs (Error = Hand = Stop).
            string glyph = icon == MessageBoxIcon.Error ? "\uEA39" : icon == MessageBoxIcon.Warning ? "\uE7BA"
                : icon == MessageBoxIcon.Question ? "\uE9CE" : icon == MessageBoxIcon.Information ? "\uE946" : null;
            Color tone = icon == MessageBoxIcon.Error ? Theme.Bad : icon == MessageBoxIcon.Warning ? Theme.Warn : Theme.Accent;
            // lead reserves room beside the text only when there is a glyph and an icon font to
            // draw it, so MessageBoxIcon.None gives the text the full width.
            int side = Dpi.S(26), lead = glyph != null && Theme.IconFont != null ? Dpi.S(48) : 0, width = Dpi.S(540);
            int textW = width - 2 * side - lead;
            // The text is wrapped within the fixed width textW, and 10000 only bounds the height.
            // A short message still gets at least Dpi.S(40).
            int textH = Math.Max(Dpi.S(40), TextRenderer.MeasureText(text ?? "", Font, new Size(textW, 10000),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height);
            ClientSize = new Size(width, side + textH + side + Dpi.S(64));
            if (lead > 0)
                Controls.Add(new Label { Text = glyph, Font = new Font(Theme.IconFont.FontFamily, 20f), ForeColor = tone,
                    Bounds = new Rectangle(rtl ? width - side - Dpi.S(36) : side, side, Dpi.S(36), Dpi.S(40)) });
            Controls.Add(new Label { Text = L.Bidi(text ?? ""), UseMnemonic = false,
                Bounds = new Rectangle(rtl ? side : side + lead, side, textW, textH + Dpi.S(4)),
                RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No });

            DialogBar bar = new DialogBar { Bounds = new Rectangle(0, ClientSize.Height - Dpi.S(64), width, Dpi.S(64)) };
            Controls.Add(bar);
            DialogResult[] results = buttons == MessageBoxButtons.OKCancel ? new[] { DialogResult.OK, DialogResult.Cancel }
                : buttons == MessageBoxButtons.AbortRetryIgnore ? new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore }
                : buttons == MessageBoxButtons.YesNoCancel ? new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }
                : buttons == MessageBoxButtons.YesNo ? new[] { DialogResult.Yes, DialogResult.No }
                : buttons == MessageBoxButtons.RetryCancel ? new[] { DialogResult.Retry, DialogResult.Cancel }
                : new[] { DialogResult.OK };
            // MessageBoxDefaultButton values step by 256, so Button2 maps to index 1. Button3 with
            // YesNo gives 2, which is clamped to the last index, 1.
            int def = Math.Min(results.Length - 1, (int)defaultButton / 256);
            // Buttons are laid from the trailing edge inward, in reading order.
            int x = width - side;
            for (int i = results.Length - 1; i >= 0; i--) {
                RoundButton b = new RoundButton { Text = L.T(results[i].ToString()), DialogResult = results[i], Font = Fonts.Button10,
                    BackColor = i == def ? Theme.Accent : Theme.Button, BorderColor = i == def ? Color.Empty : Theme.ButtonEdge,
                    Highlight = i == def };
                b.Width = b.FitWidth(Dpi.S(110), b.Text);
                x -= b.Width;
                // x counts from the right edge. For width 540, side 26 and a 110-wide button, x is
                // 404: left 404 in left-to-right mode, and 540-404-110 = 26 in right-to-left mode.
                b.Bounds = new Rectangle(rtl ? width - x - b.Width : x, Dpi.S(13), b.Width, Dpi.S(38));
                x -= Dpi.S(10);
                bar.Controls.Add(b);
                if (i == def) { AcceptButton = b; ActiveControl = b; }
                // The loop runs from the last button, so for YesNoCancel, Cancel claims Escape
                // before No. AbortRetryIgnore sets no CancelButton.
                if (CancelButton == null && (results[i] == DialogResult.Cancel || results[i] == DialogResult.No || results.Length == 1)) CancelButton = b;
            }
        }
    }
}
