/*
 * Stand-in for the maker's shared loading-screen library TeldevoShared, which cannot be had. Start
 * shows a borderless window on a thread of its own: the emblem and wordmark the caller passes (a
 * blank placeholder where one is missing), two text lines and a status with moving dots and bar.
 * WaitMinimum holds it for its minimum time, Finish fades it out onto the given window and hands
 * that window the focus, CloseNow closes it at once. DevFrames draws the animation into PNG files
 * offline; DevLive shows the real window and saves what it draws every 100 ms.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TeldevoShared
{
    public class SplashOptions
    {
        public byte[] EmblemPng;
        public byte[] WordmarkPng;
        public string Line1;
        public string Line2;
        public string Status;
        public bool RightToLeft;
        public Action<string> Log;
    }

    public static class TeldevoSplash
    {
        const int MinimumMs = 1500;
        const int StepMs = 100;
        static SplashWindow window;
        static Stopwatch since;

        public static bool IsActive { get { return window != null; } }

        public static void Start(SplashOptions o)
        {
            if (window != null) return;
            since = Stopwatch.StartNew();
            ManualResetEvent up = new ManualResetEvent(false);
            // Under Mono the first WindowsFormsSynchronizationContext made decides which thread
            // receives every post (BackgroundWorker completions too): make it on the caller's.
            new WindowsFormsSynchronizationContext();
            Thread t = new Thread(() =>
            {
                SplashWindow w = new SplashWindow(o);
                w.FormClosed += delegate { window = null; Say(o, "closed"); };
                w.Shown += delegate { window = w; up.Set(); };
                Application.Run(w);
                up.Set();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            up.WaitOne(5000);
            Say(o, "started");
        }

        public static void WaitMinimum()
        {
            if (window == null) return;
            long left = MinimumMs - since.ElapsedMilliseconds;
            if (left > 0) Thread.Sleep((int)left);
        }

        public static void Expect(IntPtr targetHandle)
        {
            SplashWindow w = window;
            if (w != null) Say(w.Options, "expecting window " + targetHandle);
        }

        public static void Finish(IntPtr targetHandle)
        {
            SplashWindow w = window;
            if (w == null) return;
            Say(w.Options, "fading onto window " + targetHandle);
            w.BeginInvoke((Action)(() => w.FadeOnto(targetHandle)));
        }

        public static void CloseNow()
        {
            SplashWindow w = window;
            if (w == null) return;
            try { w.Invoke((Action)w.Close); } catch { }
        }

        public static void DevFrames(SplashOptions o, string outPath, double seconds)
        {
            Directory.CreateDirectory(outPath);
            using (Bitmap emblem = Picture(o.EmblemPng, 96, 96))
            using (Bitmap wordmark = Picture(o.WordmarkPng, 240, 40))
                for (int i = 0; i * StepMs <= seconds * 1000; i++)
                    using (Bitmap b = new Bitmap(SplashWindow.Area.Width, SplashWindow.Area.Height))
                    {
                        using (Graphics g = Graphics.FromImage(b)) Draw(g, o, i * StepMs / 1000.0, emblem, wordmark);
                        b.Save(Path.Combine(outPath, "frame-" + i.ToString("000") + ".png"), ImageFormat.Png);
                    }
        }

        public static void DevLive(SplashOptions o, string outPath, int ms)
        {
            Directory.CreateDirectory(outPath);
            Start(o);
            try
            {
                for (int i = 0; window != null && i * StepMs <= ms; i++)
                {
                    SplashWindow w = window;
                    using (Bitmap b = new Bitmap(w.Width, w.Height))
                    {
                        w.Invoke((Action)(() => w.DrawToBitmap(b, new Rectangle(Point.Empty, w.Size))));
                        b.Save(Path.Combine(outPath, "live-" + i.ToString("000") + ".png"), ImageFormat.Png);
                    }
                    Thread.Sleep(StepMs);
                }
            }
            finally { CloseNow(); }
        }

        static void Say(SplashOptions o, string text)
        {
            try { if (o.Log != null) o.Log("splash: " + text + " at " + since.ElapsedMilliseconds + " ms"); } catch { }
        }

        // The caller's picture at the given size, or a blank one when there is none.
        internal static Bitmap Picture(byte[] png, int width, int height)
        {
            Bitmap b = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(b))
            {
                if (png == null) g.Clear(Color.FromArgb(60, 66, 78));
                else using (Image i = Image.FromStream(new MemoryStream(png))) g.DrawImage(i, 0, 0, width, height);
            }
            return b;
        }

        // One frame, t seconds after the start: the pictures fade in over 0.6 s, then the dots and bar move.
        internal static void Draw(Graphics g, SplashOptions o, double t, Image emblem, Image wordmark)
        {
            Size area = SplashWindow.Area;
            g.Clear(Color.FromArgb(18, 22, 30));
            using (ImageAttributes fade = new ImageAttributes())
            {
                fade.SetColorMatrix(new ColorMatrix { Matrix33 = (float)Math.Min(1, t / 0.6) });
                g.DrawImage(emblem, new Rectangle((area.Width - 96) / 2, 28, 96, 96), 0, 0, 96, 96, GraphicsUnit.Pixel, fade);
                g.DrawImage(wordmark, new Rectangle((area.Width - 240) / 2, 136, 240, 40), 0, 0, 240, 40, GraphicsUnit.Pixel, fade);
            }
            using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center })
            using (Font line = new Font(FontFamily.GenericSansSerif, 10f))
            {
                if (o.RightToLeft) centre.FormatFlags = StringFormatFlags.DirectionRightToLeft;
                g.DrawString(o.Line1 ?? "", line, Brushes.White, new RectangleF(0, 190, area.Width, 22), centre);
                g.DrawString(o.Line2 ?? "", line, Brushes.Silver, new RectangleF(0, 214, area.Width, 22), centre);
                g.DrawString((o.Status ?? "") + new string('.', (int)(t * 3) % 4), line, Brushes.Gray, new RectangleF(0, 256, area.Width, 22), centre);
            }
            int x = (int)(t * 200) % (area.Width + 120) - 120;
            g.FillRectangle(Brushes.SteelBlue, x, area.Height - 6, 120, 6);
        }
    }

    // The loading screen itself; repaints every 40 ms on its own thread.
    sealed class SplashWindow : Form
    {
        internal static readonly Size Area = new Size(560, 320);
        internal readonly SplashOptions Options;
        readonly Bitmap emblem, wordmark;
        readonly Stopwatch shown = Stopwatch.StartNew();
        readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 40 };

        internal SplashWindow(SplashOptions o)
        {
            Options = o;
            emblem = TeldevoSplash.Picture(o.EmblemPng, 96, 96);
            wordmark = TeldevoSplash.Picture(o.WordmarkPng, 240, 40);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = Area;
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;
            tick.Tick += delegate { Invalidate(); };
            tick.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TeldevoSplash.Draw(e.Graphics, Options, shown.ElapsedMilliseconds / 1000.0, emblem, wordmark);
        }

        // Lowers the opacity step by step, closes, and gives the target window the focus.
        internal void FadeOnto(IntPtr target)
        {
            tick.Tick += delegate
            {
                if (Opacity > 0.1) { Opacity -= 0.1; return; }
                tick.Stop();
                Close();
                Form f = Control.FromHandle(target) as Form;
                if (f != null && !f.IsDisposed) f.BeginInvoke((Action)f.Activate);
            };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { tick.Dispose(); emblem.Dispose(); wordmark.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
