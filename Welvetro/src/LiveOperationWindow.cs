/*
 * The operation window of the work window's own runs (Get ID, reads): it stays open beside the
 * work window while the caller feeds it stages, log lines and progress, and shows the result
 * when Finish is called. Log lines become notices through OpNotice.Of; a failure is told in one
 * sentence through OpNotice.Explain. Closing it while the run goes on asks first, and a Yes only
 * calls the stop callback.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Welvetro {

    internal sealed class LiveOperationWindow : OpFormBase {
        readonly Action onStop;
        string lastError;
        bool finished;

        /// <summary>On success the window closes itself shortly after Finish.</summary>
        public bool AutoCloseOnSuccess { get; set; }

        public LiveOperationWindow(string englishName, string shownTitle, Action onStop) : base(englishName, shownTitle) {
            this.onStop = onStop;
            StartPosition = FormStartPosition.CenterParent;
        }

        public void SetStage(string stage) { view.Stage(stage); }

        public void Note(string line) {
            if (line != null && line.StartsWith("ERROR: ", StringComparison.Ordinal)) lastError = line.Substring(7);
            view.Line(line);
        }

        public void SetProgress(int percent, bool marquee) { view.Progress(percent, marquee); }

        public void Finish(bool ok, bool stopped, string note) {
            finished = true;
            string err = note ?? lastError;
            if (!ok && !stopped) note = err != null ? OpNotice.Explain(err, view.Kind) : L.T(OpNotice.DidNotFinish);
            view.Finish(ok ? OpEnd.Ok : stopped ? OpEnd.Stopped : OpEnd.Failed, note);
            ButtonsForResult();
            if (!ok || !AutoCloseOnSuccess) return;
            Timer t = new Timer { Interval = 1500 };
            t.Tick += delegate { t.Dispose(); if (!IsDisposed) Close(); };
            t.Start();
        }

        public void SetSaved(string folder) { view.Saved(folder); }

        // Finishes pending layout and painting, so a capture shows the final state.
        public void Settle() { PerformLayout(); Refresh(); }

        // Opens Explorer with the file selected; a failure is ignored.
        public static void ShowInFolder(string path) {
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (!finished && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                if (MessageBox.Show(this, L.T("The operation is still running.\r\n\r\nStop it now?"), L.T("ECU-Studio"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                    onStop();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
