/*
 * Stand-in for Version 2, the host program "Teldevo Flash Manager.exe" that Version2Launcher starts
 * with "--lang EN|AR --theme DAY|NIGHT". It opens one window under that name, in the language and
 * colours it was given, and stays until it is closed; DoorPower sees it by its process name.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

static class FlashManager
{
    [STAThread]
    static void Main(string[] args)
    {
        string lang = "EN", theme = "DAY";
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--lang") lang = args[i + 1];
            if (args[i] == "--theme") theme = args[i + 1];
        }
        bool night = theme == "NIGHT";
        Form f = new Form { Text = "Teldevo Flash Manager", Size = new Size(480, 240), BackColor = night ? Color.FromArgb(30, 30, 30) : Color.White };
        f.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = night ? Color.White : Color.Black,
            RightToLeft = lang == "AR" ? RightToLeft.Yes : RightToLeft.No,
            Text = "Version 2\nlanguage " + lang + ", theme " + theme,
        });
        Application.Run(f);
    }
}
