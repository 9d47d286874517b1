using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Welvetro;
using Xunit;

// Mono's Windows Forms has one message queue for every thread: tests that pump it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices { sealed class ModuleInitializerAttribute : Attribute { } }

namespace Tests
{
    static class Machine
    {
        // Mono plays the notices' system sounds on a pool thread that never ends, and spins, where
        // ALSA has no card: the test run gets a silent default device before its first test.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void NoSoundCard()
        {
            string conf = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(conf, "pcm.!default { type null }\n");
            Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", conf);
        }
    }

    // Shows a dialog modally and answers it from a timer: each tick closes any other open window
    // (a notice the dialog raised) and records its text, or else runs the next step.
    static class Ui
    {
        public static DialogResult Drive(Form dialog, List<string> notices, params Action[] steps)
        {
            int next = 0;
            var timer = new Timer { Interval = 150 };
            timer.Tick += delegate
            {
                if (!dialog.Visible) return;
                Form other = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != dialog && f.Visible && f.Modal);
                if (other != null) { notices.Add(string.Join(" ", All(other).OfType<Label>().Select(l => l.Text))); other.Close(); }
                else if (next < steps.Length) { Action a = steps[next++]; dialog.BeginInvoke(a); }
            };
            timer.Start();
            try { return dialog.ShowDialog(); } finally { timer.Dispose(); }
        }

        // Pumps the UI until done holds, for at most ms.
        public static void Until(Func<bool> done, int ms = 15000)
        {
            int end = Environment.TickCount + ms;
            while (!done() && Environment.TickCount < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            Assert.True(done());
        }

        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls) { yield return k; foreach (Control d in All(k)) yield return d; }
        }

        public static T Find<T>(Control c, string text = null) where T : Control
        {
            return All(c).OfType<T>().First(k => text == null || k.Text == text);
        }
    }

    [Collection("Dialogs")]
    public class DialogTests
    {
        [Fact]
        public void NoticeBoxReturnsThePressedButton()
        {
            using (var box = new NoticeBox("Stop it now?", "ECU-Studio", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2))
            {
                Assert.Equal("No", ((Button)box.AcceptButton).Text);
                Assert.Equal(DialogResult.Yes, Ui.Drive(box, new List<string>(), () => Ui.Find<Button>(box, "Yes").PerformClick()));
            }
        }

        [Fact]
        public void OtherLanguagesShowTheEnglishTextAndKeepWindowsPathsLeftToRight()
        {
            try
            {
                L.Code = "de";
                Assert.Equal("Read", L.T("short:Read"));
                Assert.Equal("Save the read", L.T("Save the read"));
                L.Code = "ar";
                Assert.Contains("\u200FC:\\Users\\a.mpc\u200F", L.Bidi("ملف C:\\Users\\a.mpc"));
            }
            finally { L.Code = "en"; }
        }
    }
}
