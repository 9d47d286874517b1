using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Vocom2SysTray.Animation
{
    /// <summary>
    /// Moves and sizes controls step by step with a timer on the owner's UI thread. Each tracked
    /// control has one <see cref="WindowAnimationControl"/>. AnimationStarted is raised when a value
    /// starts moving while all were still, AnimationStopped when the last one has reached its
    /// target; a value that is already at its target raises neither.
    /// </summary>
    class WindowAnimationController
    {
        private readonly Dictionary<Control, WindowAnimationControl> items = new Dictionary<Control, WindowAnimationControl>();
        private readonly Timer timer = new Timer { Interval = 15 };

        public event EventHandler ItemAdded;
        public event EventHandler ItemRemoved;
        public event EventHandler AnimationStarted;
        public event EventHandler AnimationStopped;

        public WindowAnimationController(Control owner)
        {
            timer.Tick += (sender, e) => Step();
            owner.Disposed += (sender, e) => timer.Dispose();
        }

        /// <summary>
        /// Returns the entry of <paramref name="control"/>; a missing one is created when
        /// <paramref name="create"/> is set, otherwise null is returned.
        /// </summary>
        public WindowAnimationControl GetItem(Control control, bool create)
        {
            WindowAnimationControl item;
            if (!items.TryGetValue(control, out item) && create)
            {
                item = new WindowAnimationControl(this, control);
                items.Add(control, item);
                ItemAdded?.Invoke(this, EventArgs.Empty);
            }
            return item;
        }

        internal void Start()
        {
            if (!timer.Enabled)
            {
                timer.Start();
                AnimationStarted?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void Remove(WindowAnimationControl item)
        {
            items.Remove(item.Control);
            // Dispose also takes the control out of its parent.
            item.Control.Dispose();
            ItemRemoved?.Invoke(this, EventArgs.Empty);
        }

        private void Step()
        {
            foreach (var item in items.Values.ToArray())
            {
                item.Step();
                if (item.DisposePending && !item.IsAnimating)
                    Remove(item);
            }
            if (!items.Values.Any(item => item.IsAnimating))
            {
                timer.Stop();
                AnimationStopped?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The animated bounds of one control. The values start at the control's current bounds.
    /// </summary>
    class WindowAnimationControl
    {
        private readonly WindowAnimationController controller;

        internal WindowAnimationControl(WindowAnimationController controller, Control control)
        {
            this.controller = controller;
            Control = control;
            Left = new AnimatedValue(controller, control.Left, value => control.Left = value);
            Top = new AnimatedValue(controller, control.Top, value => control.Top = value);
            Width = new AnimatedValue(controller, control.Width, value => control.Width = value);
            Height = new AnimatedValue(controller, control.Height, value => control.Height = value);
        }

        internal Control Control { get; }
        internal bool DisposePending { get; private set; }
        internal bool IsAnimating => Values.Any(value => value.IsAnimating);

        public AnimatedValue Left { get; }
        public AnimatedValue Top { get; }
        public AnimatedValue Width { get; }
        public AnimatedValue Height { get; }

        private AnimatedValue[] Values => new[] { Left, Top, Width, Height };

        /// <summary>
        /// Ends the running animation at once: every value jumps to its target.
        /// </summary>
        public void StopAnimation()
        {
            foreach (var value in Values)
                value.Finish();
        }

        /// <summary>
        /// Removes and disposes the control when its animation has ended, at once if it is still.
        /// </summary>
        public void DisposeWhenFinished()
        {
            if (IsAnimating)
                DisposePending = true;
            else
                controller.Remove(this);
        }

        internal void Step()
        {
            foreach (var value in Values)
                value.Step();
        }
    }

    /// <summary>
    /// One animated coordinate or size of a control. Each step covers 1/speed of the remaining
    /// distance, at least one pixel.
    /// </summary>
    class AnimatedValue
    {
        private readonly WindowAnimationController controller;
        private readonly Action<int> apply;
        private int value;
        private int target;
        private int speed = 1;

        internal AnimatedValue(WindowAnimationController controller, int value, Action<int> apply)
        {
            this.controller = controller;
            this.apply = apply;
            this.value = target = value;
        }

        internal bool IsAnimating => value != target;

        /// <summary>
        /// Sets the value at once and ends its animation.
        /// </summary>
        public void SetValue(int value)
        {
            this.value = target = value;
            apply(value);
        }

        public int GetValue()
        {
            return value;
        }

        public void StartAnimation(int start, int target, int speed)
        {
            SetValue(start);
            StartAnimation(target, speed);
        }

        public void StartAnimation(int target, int speed)
        {
            this.target = target;
            this.speed = speed;
            if (IsAnimating)
                controller.Start();
        }

        internal void Finish()
        {
            SetValue(target);
        }

        internal void Step()
        {
            if (IsAnimating)
            {
                int step = (target - value) / speed;
                value += step != 0 ? step : Math.Sign(target - value);
                apply(value);
            }
        }
    }
}
