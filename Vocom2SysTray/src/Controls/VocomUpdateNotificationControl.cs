/*
 * Shows a notification panel with a scrollable left column of per-item controls and a right column
 * of update messages above reminder buttons. SetObservedItems routes collection changes into
 * Items_CollectionChanged, which adds or removes item controls, animates them into place and works
 * out which message labels are wanted. Nearly every change then calls CalculateDimensions, which
 * queues one deferred CalculateDimensionsInt pass on the UI thread to size the item column, stack
 * the visible labels and animate this control's height and position against the parent form's
 * bottom-right corner. ShowNotification and HideNotification slide the control in from, or out
 * past, the right edge, and AnimationStopped hides the parent form once the control is hidden.
 * Each reminder button raises ReminderButtonClicked with its number of minutes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Vocom2SysTray.Animation;
using Vocom2SysTray.ViewModel.Data;

namespace Vocom2SysTray.Controls
{
    public partial class VocomUpdateNotificationControl : UserControl
    {
        /// <summary>
        /// Animates item controls, the item panel and this control. With true, GetItem's result is
        /// used without a null check; with false the code checks for null.
        /// </summary>
        private readonly WindowAnimationController animation;
        /// <summary>
        /// Created from this control's handle and used only to measure label text in
        /// CalculateLabel.
        /// </summary>
        private readonly Graphics graphics;
        /// <summary>
        /// Height of everything that is not in <see cref="BackPanel"/> (can therefore not be calculated form).
        /// </summary>
        private readonly int borderHeight;
        /// <summary>
        /// Set when a recalculation is queued and cleared when it runs, so many requests within one
        /// message cycle give one pass and one SuspendLayoutAll/ResumeLayoutAll pair.
        /// </summary>
        private bool calculateDimensions;
        /// <summary>
        /// Wanted visibility, changed before any animation finishes; ParentForm.Visible follows it
        /// in AnimationStarted and AnimationStopped.
        /// </summary>
        private bool formVisible;
        /// <summary>
        /// One-shot flag: the next CalculateDimensionsInt puts the control off the right edge
        /// before sliding it in.
        /// </summary>
        private bool showPending;

        /// <summary>
        /// Wanted label visibility from the collection. Labels are made visible in CalculateLabel
        /// but hidden only in AnimationStopped, so a label stays in the layout until the animation
        /// ends.
        /// </summary>
        private bool usbUpdateLabelVisible;
        private bool wlanUpdateLabelVisible;
        private bool dongleUpdateLabelVisible;

        /// <summary>
        /// mouseDragY is the Y of the left-button press in the sender's coordinates.
        /// </summary>
        private bool mouseDragActive;
        private int mouseDragY;

        public event EventHandler<ReminderButtonClickedEventArgs> ReminderButtonClicked;
        private void OnReminderButtonClicked(int minutes)
        {
            // Copied to a local so the handler cannot become null between the check and the call.
            var handler = ReminderButtonClicked;
            if (handler != null)
                handler.Invoke(this, new ReminderButtonClickedEventArgs { Minutes = minutes });
        }

        public VocomUpdateNotificationControl()
        {
            InitializeComponent();
            // No parent form exists yet, so the CalculateDimensions call inside returns without
            // work.
            UpdateLocalization();
            ItemControls = new SortedList<VocomUpdateItem, VocomUpdateItemControl>();
            animation = new WindowAnimationController(this);
            animation.ItemAdded += AnimationListChanged;
            animation.ItemRemoved += AnimationListChanged;
            animation.AnimationStarted += AnimationStarted;
            animation.AnimationStopped += AnimationStopped;
            // Attached before CreateControl, which raises Load.
            Load += (sender, e) =>
            {
                // Registers the item panel with the animation at the scroll panel's full size
                // before the first layout pass.
                var animatedControl = animation.GetItem(VocomItemsPanel, true);
                animatedControl.Left.SetValue(0);
                animatedControl.Top.SetValue(0);
                animatedControl.Width.SetValue(VocomItemsScrollPanel.Width);
                animatedControl.Height.SetValue(VocomItemsScrollPanel.Height);
                CalculateDimensions();
            };
            CreateControl();
            // Needs the handle that CreateControl has just created.
            graphics = Graphics.FromHwnd(Handle);
            // Space outside BackPanel; with the designer sizes, 399 - 363 = 36.
            borderHeight = Height - BackPanel.Height;
            // Wired on both panels so dragging and the wheel also work over empty space below the
            // items.
            VocomItemsPanel.MouseDown += VocomItemsMouseDown;
            VocomItemsPanel.MouseMove += VocomItemsMouseMove;
            VocomItemsPanel.MouseUp += VocomItemsMouseUp;
            VocomItemsPanel.MouseWheel += VocomItemsMouseWheel;
            VocomItemsScrollPanel.MouseDown += VocomItemsMouseDown;
            VocomItemsScrollPanel.MouseMove += VocomItemsMouseMove;
            VocomItemsScrollPanel.MouseUp += VocomItemsMouseUp;
            VocomItemsScrollPanel.MouseWheel += VocomItemsMouseWheel;
        }

        /// <summary>
        /// Replaces all texts with localized resources, then re-lays out because label heights
        /// depend on their text.
        /// </summary>
        public void UpdateLocalization()
        {
            HeadlineLabel.Text = LangResources.Vocom2SysTrayLanguageResources.Reminder_Caption;
            UsbUpdateLabel.Text = LangResources.Vocom2SysTrayLanguageResources.Reminder_UsbMessage;
            WlanUpdateLabel.Text = LangResources.Vocom2SysTrayLanguageResources.Reminder_WlanMessage;
            DongleUpdateLabel.Text = LangResources.Vocom2SysTrayLanguageResources.Reminder_DongleMessage;
            SetReminderLabel.Text = LangResources.Vocom2SysTrayLanguageResources.Reminder_SetReminder_Caption;
            SetReminder15Button.Text = LangResources.Vocom2SysTrayLanguageResources.Reminder_SetReminder_15Minutes;
            SetReminder30Button.Text = LangResources.Vocom2SysTrayLanguageResources.Reminder_SetReminder_30Minutes;
            SetReminder60Button.Text = LangResources.Vocom2SysTrayLanguageResources.Reminder_SetReminder_60Minutes;
            SetReminder120Button.Text = LangResources.Vocom2SysTrayLanguageResources.Reminder_SetReminder_120Minutes;
            CalculateDimensions();
        }

        /// <summary>
        /// Sorted by item with the default comparer, so items must be comparable; this order sets
        /// the top-to-bottom order of the item controls.
        /// </summary>
        private SortedList<VocomUpdateItem, VocomUpdateItemControl> ItemControls { get; set; }

        /// <summary>
        /// The animated wrapper of this control itself, whose Left, Top and Height move it within
        /// the parent form.
        /// </summary>
        private WindowAnimationControl AnimatedNotificationControl
        {
            get
            {
                return animation.GetItem(this, true);
            }
        }

        public void SetObservedItems(ObservableCollection<VocomUpdateItem> items)
        {
            // Items already in the collection get their controls now, as if just added; later
            // changes arrive through the event.
            Items_CollectionChanged(items, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items.ToList()));
            items.CollectionChanged += Items_CollectionChanged;
        }

        /// <summary>
        /// Does nothing while already shown or without a parent form. Task.Run plus Invoke runs the
        /// body on the UI thread after the current call returns; the pool thread waits for it to
        /// finish.
        /// </summary>
        public void ShowNotification()
        {
            if (!formVisible && ParentForm != null)
            {
                Task.Run(() => Invoke(new Action(() =>
                {
                    ParentForm.Visible = formVisible = true;
                    showPending = true;
                    CalculateDimensions();
                })));
            }
        }

        /// <summary>
        /// Only starts a slide to ParentForm.Width, past the right edge; the parent form is hidden
        /// later in AnimationStopped.
        /// </summary>
        public void HideNotification()
        {
            if (formVisible && ParentForm != null)
            {
                formVisible = false;
                showPending = false;
                AnimatedNotificationControl.Left.StartAnimation(ParentForm.Width, 5);
            }
        }

        /// <summary>
        /// Adds the control.
        /// </summary>
        /// <param name="item">The item.</param>
        private void AddControl(VocomUpdateItem item)
        {
            // Duplicates are ignored, so one item never gets two controls.
            if (!ItemControls.ContainsKey(item))
            {
                var control = new VocomUpdateItemControl(item);
                control.MouseDown += VocomItemsMouseDown;
                control.MouseMove += VocomItemsMouseMove;
                control.MouseUp += VocomItemsMouseUp;
                ItemControls.Add(item, control);
            }
        }

        /// <summary>
        /// y is a running offset: each item found advances it by its control's height. New controls
        /// start at -Width and slide to Left 0; existing ones move their Top to y.
        /// </summary>
        private void StartAnimation(VocomUpdateItem item, bool isAddedControl, ref int y)
        {
            if (ItemControls.ContainsKey(item))
            {
                var control = ItemControls[item];
                if (isAddedControl)
                {
                    control.Top = y;
                    control.Left = -control.Width;
                    VocomItemsPanel.Controls.Add(control);
                    control.SendToBack();
                    animation.GetItem(control, true).Left.StartAnimation(-control.Width, 0, 10);
                    // With a single item there is nothing to slide past, so its animation is
                    // stopped straight away.
                    if (ItemControls.Count == 1)
                        animation.GetItem(control, true).StopAnimation();
                }
                else
                {
                    animation.GetItem(control, true).Top.StartAnimation(y, 10);
                }
                y += control.Height;
            }
        }

        private void RemoveControlStartAnimation(VocomUpdateItem item)
        {
            if (ItemControls.ContainsKey(item))
            {
                var control = ItemControls[item];
                // Moved behind the other items before sliding out; removing it from ItemControls
                // keeps it out of the next layout pass.
                control.SendToBack();
                control.MouseDown -= VocomItemsMouseDown;
                control.MouseMove -= VocomItemsMouseMove;
                control.MouseUp -= VocomItemsMouseUp;
                ItemControls.Remove(item);
                var animatedControl = animation.GetItem(control, false);
                if (animatedControl != null)
                {
                    animatedControl.Left.StartAnimation(-control.Width, 10);
                    animatedControl.DisposeWhenFinished();
                }
            }
        }

        /// <summary>
        /// Repeated calls before the queued pass runs do nothing, so three changes in one handler
        /// give one recalculation. Needs a parent form.
        /// </summary>
        private void CalculateDimensions()
        {
            if (!calculateDimensions && ParentForm != null)
            {
                SuspendLayoutAll(ParentForm);
                calculateDimensions = true;
                Task.Run(() =>
                {
                    Invoke(new Action(CalculateDimensionsInt));
                });
            }
        }

        private void CalculateDimensionsInt()
        {
            // A pass can already have run for this request, so a second queued call returns here.
            if (!calculateDimensions)
                return;
            calculateDimensions = false;

            #region Calculate and animate scroll items

            var scrollPanelContentHeight = 0;
            // Calculate actual used height
            foreach (Control control in VocomItemsPanel.Controls)
                scrollPanelContentHeight += control.Height;
            // At least the scroll panel's height: two items of 60 give 120, but with a 363-high
            // scroll panel the panel stays 363.
            animation.GetItem(VocomItemsPanel, true).Height.SetValue(Math.Max(scrollPanelContentHeight, VocomItemsScrollPanel.Height));
            // A zero delta only clamps Top into range after the content height changed.
            VocomItemsScroll(0, true); // Correct top position, if required

            #endregion

            #region Calculate remainder dimensions

            var rightHeight = 0;
            rightHeight += HeadlineLabel.Height;
            CalculateLabel(UsbUpdateLabel, usbUpdateLabelVisible, ref rightHeight);
            CalculateLabel(WlanUpdateLabel, wlanUpdateLabelVisible, ref rightHeight);
            CalculateLabel(DongleUpdateLabel, dongleUpdateLabelVisible, ref rightHeight);
            rightHeight += SetReminderPanel.Height;

            #endregion

            #region Update and animate main form

            var parentFormSize = ParentForm.Size;
            // The item column may grow to a third of the form, the text column decides otherwise.
            // Form height 900 and borderHeight 36 cap items at 264; with items 120 and rightHeight
            // 300, height is max(min(120, 264), 300) + 36 = 336.
            var height = Math.Max(Math.Min(scrollPanelContentHeight, parentFormSize.Height / 3 - borderHeight), rightHeight) + borderHeight;
            // Keeps a 12-pixel margin from the parent form's right and bottom edges.
            var location = new Point(parentFormSize.Width - Width - 12, parentFormSize.Height - height - 12);
            if (showPending)
            {
                showPending = false;
                AnimatedNotificationControl.StopAnimation();
                AnimatedNotificationControl.Left.SetValue(parentFormSize.Width);
                AnimatedNotificationControl.Top.SetValue(location.Y);
                AnimatedNotificationControl.Left.StartAnimation(location.X, 5);
            }
            AnimatedNotificationControl.Top.StartAnimation(location.Y, 5);
            AnimatedNotificationControl.Height.StartAnimation(height, 5);

            #endregion

            ResumeLayoutAll(ParentForm);
        }

        private void CalculateLabel(Label updateLabel, bool updateLabelVisible, ref int rightHeight)
        {
            // A label is counted while wanted or while still visible from before, so it keeps its
            // space until AnimationStopped hides it. It is only made visible while this control is
            // visible.
            if (updateLabelVisible || updateLabel.Visible)
            {
                if (Visible && !updateLabel.Visible)
                    updateLabel.Visible = true;
                updateLabel.Top = rightHeight;
                // Measured 8 pixels narrower than the label and padded by 24 pixels of height.
                var height = (int)graphics.MeasureString(updateLabel.Text, updateLabel.Font, updateLabel.Width - 8, StringFormat.GenericTypographic).Height + 24;
                updateLabel.Height = height;
                rightHeight += height;
            }
        }

        private void SuspendLayoutAll(Control control)
        {
            control.SuspendLayout();
            foreach (Control childControl in control.Controls)
            {
                SuspendLayoutAll(childControl);
            }
        }

        private void ResumeLayoutAll(Control control)
        {
            foreach (Control childControl in control.Controls)
            {
                ResumeLayoutAll(childControl);
            }
            // Children resume before their parent, the reverse of SuspendLayoutAll.
            control.ResumeLayout(true);
        }

        /// <summary>
        /// Recomputes the wanted labels from the whole collection, removes old items, adds new
        /// ones, then lays out every remaining control from y = 0 in sorted order, sliding in only
        /// the newly added ones.
        /// </summary>
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var collection = (ObservableCollection<VocomUpdateItem>)sender;
            usbUpdateLabelVisible = collection.Any(item => item.IsUsbDeviceToNotify());
            wlanUpdateLabelVisible = collection.Any(item => item.IsWlanDeviceToNotify());
            dongleUpdateLabelVisible = collection.Any(item => item.IsDongleDeviceToNotify());
            var y = 0;
            if (e != null && e.OldItems != null)
                foreach (VocomUpdateItem removedItem in e.OldItems)
                    RemoveControlStartAnimation(removedItem);
            if (e != null && e.NewItems != null)
                foreach (VocomUpdateItem addedItem in e.NewItems)
                    AddControl(addedItem);
            foreach (VocomUpdateItem item in ItemControls.Keys)
                StartAnimation(item, e != null && e.NewItems != null && e.NewItems.Contains(item), ref y);
            CalculateDimensions();
        }

        /// <summary>
        /// The parent form is shown and raised while an animation runs, but only if the
        /// notification is meant to be visible.
        /// </summary>
        private void AnimationStarted(object sender, EventArgs e)
        {
            CalculateDimensions();
            if (formVisible && ParentForm != null)
            {
                ParentForm.Visible = true;
                ParentForm.BringToFront();
            }
        }

        /// <summary>
        /// Labels no longer wanted are hidden only now, and the parent form is hidden only after a
        /// hide animation ends.
        /// </summary>
        private void AnimationStopped(object sender, EventArgs e)
        {
            if (!usbUpdateLabelVisible)
                UsbUpdateLabel.Visible = false;
            if (!wlanUpdateLabelVisible)
                WlanUpdateLabel.Visible = false;
            if (!dongleUpdateLabelVisible)
                DongleUpdateLabel.Visible = false;
            CalculateDimensions();
            if (!formVisible && ParentForm != null)
                ParentForm.Visible = false;
            // Reports the control's bottom-right corner in screen coordinates, or Point.Empty while
            // hidden.
            if (formVisible)
                UpdateFormInteraction.SetBottomRightLocation(this.PointToScreen(new Point(Width, Height)));
            else
                UpdateFormInteraction.SetBottomRightLocation(Point.Empty);
        }

        private void AnimationListChanged(object sender, EventArgs e)
        {
            CalculateDimensions();
        }

        private void UpdateLabel_TextChanged(object sender, EventArgs e)
        {
            CalculateDimensions();
        }

        private void UpdateLabel_VisibleChanged(object sender, EventArgs e)
        {
            CalculateDimensions();
        }

        /// <summary>
        /// Chains the buttons with 12-pixel gaps after autosizing: a 108-wide first button at 0
        /// puts the second at 120, as in the designer layout.
        /// </summary>
        private void SetReminderButton_AutoSizeChanged(object sender, EventArgs e)
        {
            SetReminder30Button.Left = SetReminder15Button.Left + SetReminder15Button.Width + 12;
            SetReminder60Button.Left = SetReminder30Button.Left + SetReminder30Button.Width + 12;
            SetReminder120Button.Left = SetReminder60Button.Left + SetReminder60Button.Width + 12;
        }

        /// <summary>
        /// Maps the clicked button to its minutes; any other sender raises nothing.
        /// </summary>
        private void SetReminderButton_Click(object sender, EventArgs e)
        {
            if (sender == SetReminder15Button)
                OnReminderButtonClicked(15);
            else if (sender == SetReminder30Button)
                OnReminderButtonClicked(30);
            else if (sender == SetReminder60Button)
                OnReminderButtonClicked(60);
            else if (sender == SetReminder120Button)
                OnReminderButtonClicked(120);
        }

        private void VocomItemsMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                mouseDragActive = true;
                mouseDragY = e.Y;
            }
        }

        private void VocomItemsMouseMove(object sender, MouseEventArgs e)
        {
            // Adds the pointer's offset from the press point and applies it at once.
            if (mouseDragActive)
                VocomItemsScroll(e.Y - mouseDragY, true);
        }

        private void VocomItemsMouseUp(object sender, MouseEventArgs e)
        {
            mouseDragActive = false;
        }

        private void VocomItemsMouseWheel(object sender, MouseEventArgs e)
        {
            // One notch scrolls by the height of the first item control in the wheel's direction;
            // with no items it uses half the delta.
            VocomItemsScroll(VocomItemsPanel.Controls.Count == 0 ? e.Delta / 2 : VocomItemsPanel.Controls[0].Height * Math.Sign(e.Delta));
        }

        /// <summary>
        /// Clamps Top to the range from scroll height minus content height up to 0: content 500
        /// high in a 363-high scroll panel gives -137 to 0; content no taller than the scroll panel
        /// pins Top at 0.
        /// </summary>
        private void VocomItemsScroll(int delta, bool applyImmediately = false)
        {
            var animatedControl = animation.GetItem(VocomItemsPanel, true);
            var top = animatedControl.Top.GetValue() + delta;
            if (top > 0 || animatedControl.Height.GetValue() <= VocomItemsScrollPanel.Height)
                top = 0;
            else if (top < VocomItemsScrollPanel.Height - animatedControl.Height.GetValue())
                top = VocomItemsScrollPanel.Height - animatedControl.Height.GetValue();
            if (top != animatedControl.Top.GetValue())
            {
                animatedControl.Top.StartAnimation(top, 5);
                // Stopping straight after starting is used for drags and clamping, where no delay
                // is wanted.
                if (applyImmediately)
                    animatedControl.StopAnimation();
            }
        }
    }
}
