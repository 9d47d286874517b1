/*
 * Writes timestamped lines to one session log file and supplies the progress window that runs an
 * operation on a background worker. SessionLog picks the file name on first use and appends under
 * a lock, swallowing every error so that logging never makes a caller fail. OperationDialog starts
 * its worker once the window is shown. It sends each line to the log as filtered text and to the
 * view as raw text, and it refuses to close while the worker runs; a stop request only runs the
 * registered cancel hooks. When the worker ends, the result is shown, and from then on Escape or
 * Enter closes the window.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Collections.Generic;

namespace Welvetro
{
    static class SessionLog
    {
        static readonly object Gate = new object();
        static string _path;
        public static string FilePath
        {
            get
            {
                // The path is fixed on first access, so one run writes one file. If the folder
                // cannot be created, the path becomes empty and stays empty, which turns logging
                // off for the rest of the run.
                if (_path == null)
                {
                    try
                    {
                        string d = System.IO.Path.Combine(EcuFamily.RootFolder, "logs");
                        Directory.CreateDirectory(d);
                        // The stamp has one-second precision. Two runs started in the same second
                        // share one file name, and AppendAllText then appends to that file.
                        _path = System.IO.Path.Combine(d, "session-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                    }
                    catch { _path = ""; }
                }
                return _path;
            }
        }

        /// <summary>
        /// A null line, or a null result from LogPrivacy.Safe, writes nothing, and every exception
        /// is swallowed.
        /// </summary>
        public static void Write(string line)
        {
            // Redacting in Write itself keeps callers from having to remember to redact.
            try { line = LogPrivacy.Safe(line); if (line == null) return; WriteFiltered(line); } catch { }
        }

        // Callers that have already passed their line through LogPrivacy use this one, so a text is
        // redacted only once.
        public static void WriteFiltered(string line)
        {
            try
            {
                if (line == null) return;
                string p = FilePath;
                if (p.Length == 0) return;
                // The lock keeps appends from the worker thread and the UI thread from
                // interleaving, so each line is written whole. Every line starts with a time given
                // to the millisecond.
                lock (Gate) File.AppendAllText(p, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + line + Environment.NewLine);
            }
            catch { }
        }
    }

    abstract class OpFormBase : Form
    {
        protected readonly OpView view;
        bool resultShown;
        protected readonly bool rtl = L.RightToLeft;

        protected OpFormBase(string englishName, string shownTitle)
        {
            Text = L.Caption(shownTitle);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = false;
            Font = new Font("Segoe UI", 10f);
            BackColor = Theme.Surface;
            ForeColor = Theme.Text;
            DoubleBuffered = true;
            KeyPreview = true;
            Theme.DarkTitle(this);
            view = new OpView(englishName);
            ClientSize = new Size(view.Width, view.Height);
            Controls.Add(view);
        }

        // Escape / Enter close the window once the result is shown.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Until ButtonsForResult sets resultShown, these keys get the default handling.
            if (resultShown && (keyData == Keys.Escape || keyData == Keys.Return))
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected void ButtonsForResult() { resultShown = true; }

        public void AddResultButton(string englishText, string glyph, Action click)
        {
            if (IsDisposed) return;
            view.AddResult(englishText, glyph, () =>
            {
                // An exception from a result action is shown in a message box instead of escaping
                // into the UI thread.
                try { click(); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, L.T("ECU-Studio"), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, 0);
                }
            });
        }
    }

    /// <summary>One operation at a time: a worker thread with a progress window that must be closed.</summary>
    sealed class OperationDialog : OpFormBase
    {
        /// <summary>
        /// Run in the order they were registered, on the UI thread, when the user confirms a stop.
        /// </summary>
        readonly List<Action> cancelHooks = new List<Action>();

        readonly Action<OperationDialog> operation;
        /// <summary>
        /// Set in Start and cleared in the completion handler. Both run on the UI thread, which is
        /// also where OnFormClosing reads it.
        /// </summary>
        bool operationRunning;
        string runningCloseText;
        bool keepOpenWhileRunning;
        /// <summary>
        /// Static, so it holds the message from the latest failed operation of any dialog. A
        /// success or a stop resets it to null.
        /// </summary>
        public static string LastErrorRaw;
        readonly string logTitle;
        bool finished;
        /// <summary>
        /// Written by FinishWithWarning, possibly from the worker thread, and read by the
        /// completion handler on the UI thread.
        /// </summary>
        volatile bool endWarning;

        public OperationDialog(string title, Action<OperationDialog> operation) : base(title, EcuDashboard.DisplayName(title))
        {
            this.operation = operation;
            logTitle = title;
            StartPosition = FormStartPosition.CenterParent;
            // The worker starts only after the window is shown, so the view already exists when
            // the first Append arrives.
            Shown += (o, e) => Start();
        }

        // remaining time while the worker is still running, or null when it is not running
        public TimeSpan? RemainingEstimate { get { return operationRunning ? view.Remaining : null; } }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // After SetStopRule, closes forced by Task Manager, by the owner form or by shutdown
            // are cancelled while the worker runs. Without SetStopRule they fall through to the
            // base handling and the window closes.
            if (operationRunning && keepOpenWhileRunning
                && (e.CloseReason == CloseReason.TaskManagerClosing
                    || e.CloseReason == CloseReason.FormOwnerClosing
                    || e.CloseReason == CloseReason.WindowsShutDown))
            {
                // the owning window is shutting down mid-write: refuse, the window stays open.
                e.Cancel = true;
                Append("  (this window was asked to close while the write is running - it stays open until the write is finished)");
                return;
            }
            if (operationRunning && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                // Text given to SetStopRule replaces the default prompt. The default button is No,
                // so pressing Enter lets the operation keep running.
                var r = MessageBox.Show(this, runningCloseText ??
                    L.T("This operation is still RUNNING.\r\n\r\nClosing the window now can leave the ECU half-written, so it stays open.\r\n\r\nYES = ask the operation to stop (it stops before the next erase/program block).\r\nNO  = let it keep running."),
                    L.T("ECU-Studio"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2, (L.RightToLeft ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : 0));
                if (r == DialogResult.Yes)
                {
                    foreach (Action h in cancelHooks) h();
                    Append("-- stop requested --");
                    // do NOT close here: the operation must reach a safe exit point on its own,
                    // or the ECU can be left half-written. The window stays until the worker is done.
                }
                return;
            }
            base.OnFormClosing(e);
        }

        public void SetStopRule(string stopTip, string runningCloseText)
        {
            // Turns on the refusal of non-user closes while the worker runs, and sets the text of
            // the prompt shown on a user close.
            this.runningCloseText = runningCloseText;
            keepOpenWhileRunning = true;
        }

        public void SetCancelTarget(BenchRead br)
        {
            // The hook only sets br.CancelRequested. Nothing here waits for the read to end.
            cancelHooks.Add(delegate { br.CancelRequested = true; });
        }

        /// <summary>Called when the user asks the running operation to stop.</summary>
        public void AddCancelHook(Action hook)
        {
            cancelHooks.Add(hook);
        }

        /// <summary>A threadsafe log line.</summary>
        public void Append(string s)
        {
            if (s == null) return;
            // The log gets the filtered text tagged with the dialog title. AppendUi gets both
            // copies, so the view shows the raw text while stage detection uses the filtered one.
            string safe = LogPrivacy.Safe(s);
            if (safe != null) SessionLog.WriteFiltered("[" + logTitle + "] " + safe);
            if (InvokeRequired)
            {
                // From the worker, the UI update is queued with BeginInvoke, so Append never
                // blocks. If the window handle is gone, the exception is ignored and the line
                // exists only in the log.
                try { BeginInvoke(new Action<string, string>(AppendUi), s, safe); } catch { }
                return;
            }
            AppendUi(s, safe);
        }

        void AppendUi(string raw, string safe)
        {
            if (IsDisposed) return;
            // detect on the filtered text - the safe copy - so the banner agrees with the session log
            string stage = (finished || safe == null) ? null : StageTracker.Detect(safe);
            if (stage != null) view.Stage(stage);
            view.Line(raw);
        }

        public void SetProgress(int pct)
        {
            // Re-posts itself to the UI thread, and drops the update once the window is disposed.
            if (InvokeRequired) { try { BeginInvoke(new Action<int>(SetProgress), pct); } catch { } return; }
            if (!IsDisposed) view.Progress(pct, false);
        }

        public void FinishWithWarning()
        {
            endWarning = true;
        }

        void Start()
        {
            operationRunning = true;
            var worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += delegate { operation(this); };
            worker.RunWorkerCompleted += delegate (object s, System.ComponentModel.RunWorkerCompletedEventArgs e)
            {
                operationRunning = false;
                bool stopped = false;
                // An OperationCanceledException counts as a stop, not a failure. Any other
                // exception is logged as ERROR with its message.
                if (e.Error is OperationCanceledException) stopped = true;
                LastErrorRaw = e.Error != null && !stopped ? e.Error.Message : null;
                if (e.Error != null && !stopped) Append("ERROR: " + e.Error.Message);
                else if (stopped) Append("-- stopped --");
                // from here on stage detection must not latch onto the window's own summary words
                finished = true;
                // The end state is Warning when there was no error and FinishWithWarning was
                // called, and Ok when there was no error otherwise. A cancellation gives Stopped,
                // and anything else gives Failed plus a note.
                view.Finish(e.Error == null
                    ? (endWarning ? OpEnd.Warning : OpEnd.Ok)
                    : (stopped ? OpEnd.Stopped : OpEnd.Failed),
                    e.Error != null && !stopped ? L.T("The operation did not finish.") : null);
                // operationRunning is already false at this point, so OnFormClosing lets the
                // window close, and from now on Escape and Enter close it.
                ButtonsForResult();
                worker.Dispose();
            };
            worker.RunWorkerAsync();
        }
    }
}
