namespace Vocom2SysTray.Controls
{
    partial class VocomUpdateNotificationControl
    {
        /// <summary> 
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Komponenten-Designer generierter Code

        /// <summary> 
        /// Erforderliche Methode für die Designerunterstützung. 
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.BackPanel = new System.Windows.Forms.Panel();
            this.VocomItemsScrollPanel = new System.Windows.Forms.Panel();
            this.VocomItemsPanel = new System.Windows.Forms.Panel();
            this.TextAndSetReminderPanel = new System.Windows.Forms.Panel();
            this.DongleUpdateLabel = new System.Windows.Forms.Label();
            this.SetReminderPanel = new System.Windows.Forms.Panel();
            this.SetReminder120Button = new System.Windows.Forms.Button();
            this.SetReminder60Button = new System.Windows.Forms.Button();
            this.SetReminder30Button = new System.Windows.Forms.Button();
            this.SetReminder15Button = new System.Windows.Forms.Button();
            this.SetReminderSeparator = new System.Windows.Forms.Panel();
            this.SetReminderLabel = new System.Windows.Forms.Label();
            this.WlanUpdateLabel = new System.Windows.Forms.Label();
            this.HeadlineLabel = new System.Windows.Forms.Label();
            this.UsbUpdateLabel = new System.Windows.Forms.Label();
            this.BorderPanel = new System.Windows.Forms.Panel();
            this.BackPanel.SuspendLayout();
            this.VocomItemsScrollPanel.SuspendLayout();
            this.TextAndSetReminderPanel.SuspendLayout();
            this.SetReminderPanel.SuspendLayout();
            this.BorderPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // BackPanel
            // 
            this.BackPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.BackPanel.Controls.Add(this.VocomItemsScrollPanel);
            this.BackPanel.Controls.Add(this.TextAndSetReminderPanel);
            this.BackPanel.Location = new System.Drawing.Point(23, 23);
            this.BackPanel.Name = "BackPanel";
            this.BackPanel.Size = new System.Drawing.Size(644, 363);
            this.BackPanel.TabIndex = 0;
            // 
            // VocomItemsScrollPanel
            // 
            this.VocomItemsScrollPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.VocomItemsScrollPanel.Controls.Add(this.VocomItemsPanel);
            this.VocomItemsScrollPanel.Location = new System.Drawing.Point(0, 0);
            this.VocomItemsScrollPanel.Name = "VocomItemsScrollPanel";
            this.VocomItemsScrollPanel.Size = new System.Drawing.Size(68, 363);
            this.VocomItemsScrollPanel.TabIndex = 2;
            // 
            // VocomItemsPanel
            // 
            this.VocomItemsPanel.Location = new System.Drawing.Point(0, 0);
            this.VocomItemsPanel.Name = "VocomItemsPanel";
            this.VocomItemsPanel.Size = new System.Drawing.Size(68, 284);
            this.VocomItemsPanel.TabIndex = 1;
            // 
            // TextAndSetReminderPanel
            // 
            this.TextAndSetReminderPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TextAndSetReminderPanel.Controls.Add(this.DongleUpdateLabel);
            this.TextAndSetReminderPanel.Controls.Add(this.SetReminderPanel);
            this.TextAndSetReminderPanel.Controls.Add(this.WlanUpdateLabel);
            this.TextAndSetReminderPanel.Controls.Add(this.HeadlineLabel);
            this.TextAndSetReminderPanel.Controls.Add(this.UsbUpdateLabel);
            this.TextAndSetReminderPanel.Location = new System.Drawing.Point(80, 0);
            this.TextAndSetReminderPanel.Name = "TextAndSetReminderPanel";
            this.TextAndSetReminderPanel.Size = new System.Drawing.Size(564, 363);
            this.TextAndSetReminderPanel.TabIndex = 0;
            // 
            // DongleUpdateLabel
            // 
            this.DongleUpdateLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.DongleUpdateLabel.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DongleUpdateLabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.DongleUpdateLabel.Location = new System.Drawing.Point(0, 203);
            this.DongleUpdateLabel.Name = "DongleUpdateLabel";
            this.DongleUpdateLabel.Size = new System.Drawing.Size(564, 79);
            this.DongleUpdateLabel.TabIndex = 5;
            this.DongleUpdateLabel.Text = "A firmware update is required for the VOCOM II Dongle device. Please start the VO" +
    "COM II Configuration Application and update the dongle manually.";
            this.DongleUpdateLabel.Visible = false;
            // 
            // SetReminderPanel
            // 
            this.SetReminderPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SetReminderPanel.Controls.Add(this.SetReminder120Button);
            this.SetReminderPanel.Controls.Add(this.SetReminder60Button);
            this.SetReminderPanel.Controls.Add(this.SetReminder30Button);
            this.SetReminderPanel.Controls.Add(this.SetReminder15Button);
            this.SetReminderPanel.Controls.Add(this.SetReminderSeparator);
            this.SetReminderPanel.Controls.Add(this.SetReminderLabel);
            this.SetReminderPanel.Location = new System.Drawing.Point(0, 299);
            this.SetReminderPanel.Name = "SetReminderPanel";
            this.SetReminderPanel.Size = new System.Drawing.Size(564, 64);
            this.SetReminderPanel.TabIndex = 3;
            // 
            // SetReminder120Button
            // 
            this.SetReminder120Button.AutoSize = true;
            this.SetReminder120Button.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(247)))), ((int)(((byte)(208)))));
            this.SetReminder120Button.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(247)))), ((int)(((byte)(208)))));
            this.SetReminder120Button.FlatAppearance.BorderSize = 0;
            this.SetReminder120Button.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(170)))), ((int)(((byte)(208)))), ((int)(((byte)(135)))));
            this.SetReminder120Button.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(236)))), ((int)(((byte)(159)))));
            this.SetReminder120Button.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.SetReminder120Button.Font = new System.Drawing.Font("Segoe UI Semibold", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SetReminder120Button.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(108)))), ((int)(((byte)(100)))));
            this.SetReminder120Button.Location = new System.Drawing.Point(360, 36);
            this.SetReminder120Button.Name = "SetReminder120Button";
            this.SetReminder120Button.Size = new System.Drawing.Size(108, 28);
            this.SetReminder120Button.TabIndex = 7;
            this.SetReminder120Button.Text = "2 hours";
            this.SetReminder120Button.UseVisualStyleBackColor = false;
            this.SetReminder120Button.AutoSizeChanged += new System.EventHandler(this.SetReminderButton_AutoSizeChanged);
            this.SetReminder120Button.Click += new System.EventHandler(this.SetReminderButton_Click);
            // 
            // SetReminder60Button
            // 
            this.SetReminder60Button.AutoSize = true;
            this.SetReminder60Button.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(247)))), ((int)(((byte)(208)))));
            this.SetReminder60Button.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(247)))), ((int)(((byte)(208)))));
            this.SetReminder60Button.FlatAppearance.BorderSize = 0;
            this.SetReminder60Button.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(170)))), ((int)(((byte)(208)))), ((int)(((byte)(135)))));
            this.SetReminder60Button.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(236)))), ((int)(((byte)(159)))));
            this.SetReminder60Button.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.SetReminder60Button.Font = new System.Drawing.Font("Segoe UI Semibold", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SetReminder60Button.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(108)))), ((int)(((byte)(100)))));
            this.SetReminder60Button.Location = new System.Drawing.Point(240, 36);
            this.SetReminder60Button.Name = "SetReminder60Button";
            this.SetReminder60Button.Size = new System.Drawing.Size(108, 28);
            this.SetReminder60Button.TabIndex = 6;
            this.SetReminder60Button.Text = "1 hour";
            this.SetReminder60Button.UseVisualStyleBackColor = false;
            this.SetReminder60Button.AutoSizeChanged += new System.EventHandler(this.SetReminderButton_AutoSizeChanged);
            this.SetReminder60Button.Click += new System.EventHandler(this.SetReminderButton_Click);
            // 
            // SetReminder30Button
            // 
            this.SetReminder30Button.AutoSize = true;
            this.SetReminder30Button.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(247)))), ((int)(((byte)(208)))));
            this.SetReminder30Button.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(247)))), ((int)(((byte)(208)))));
            this.SetReminder30Button.FlatAppearance.BorderSize = 0;
            this.SetReminder30Button.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(170)))), ((int)(((byte)(208)))), ((int)(((byte)(135)))));
            this.SetReminder30Button.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(236)))), ((int)(((byte)(159)))));
            this.SetReminder30Button.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.SetReminder30Button.Font = new System.Drawing.Font("Segoe UI Semibold", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SetReminder30Button.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(108)))), ((int)(((byte)(100)))));
            this.SetReminder30Button.Location = new System.Drawing.Point(120, 36);
            this.SetReminder30Button.Name = "SetReminder30Button";
            this.SetReminder30Button.Size = new System.Drawing.Size(108, 28);
            this.SetReminder30Button.TabIndex = 5;
            this.SetReminder30Button.Text = "30 minutes";
            this.SetReminder30Button.UseVisualStyleBackColor = false;
            this.SetReminder30Button.AutoSizeChanged += new System.EventHandler(this.SetReminderButton_AutoSizeChanged);
            this.SetReminder30Button.Click += new System.EventHandler(this.SetReminderButton_Click);
            // 
            // SetReminder15Button
            // 
            this.SetReminder15Button.AutoSize = true;
            this.SetReminder15Button.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(247)))), ((int)(((byte)(208)))));
            this.SetReminder15Button.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(247)))), ((int)(((byte)(208)))));
            this.SetReminder15Button.FlatAppearance.BorderSize = 0;
            this.SetReminder15Button.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(170)))), ((int)(((byte)(208)))), ((int)(((byte)(135)))));
            this.SetReminder15Button.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(236)))), ((int)(((byte)(159)))));
            this.SetReminder15Button.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.SetReminder15Button.Font = new System.Drawing.Font("Segoe UI Semibold", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SetReminder15Button.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(108)))), ((int)(((byte)(100)))));
            this.SetReminder15Button.Location = new System.Drawing.Point(0, 36);
            this.SetReminder15Button.Name = "SetReminder15Button";
            this.SetReminder15Button.Size = new System.Drawing.Size(108, 28);
            this.SetReminder15Button.TabIndex = 4;
            this.SetReminder15Button.Text = "15 minutes";
            this.SetReminder15Button.UseVisualStyleBackColor = false;
            this.SetReminder15Button.AutoSizeChanged += new System.EventHandler(this.SetReminderButton_AutoSizeChanged);
            this.SetReminder15Button.Click += new System.EventHandler(this.SetReminderButton_Click);
            // 
            // SetReminderSeparator
            // 
            this.SetReminderSeparator.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SetReminderSeparator.BackColor = System.Drawing.SystemColors.ControlDark;
            this.SetReminderSeparator.Location = new System.Drawing.Point(0, 24);
            this.SetReminderSeparator.Name = "SetReminderSeparator";
            this.SetReminderSeparator.Size = new System.Drawing.Size(564, 1);
            this.SetReminderSeparator.TabIndex = 3;
            // 
            // SetReminderLabel
            // 
            this.SetReminderLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SetReminderLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SetReminderLabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.SetReminderLabel.Location = new System.Drawing.Point(0, 0);
            this.SetReminderLabel.Name = "SetReminderLabel";
            this.SetReminderLabel.Size = new System.Drawing.Size(564, 21);
            this.SetReminderLabel.TabIndex = 2;
            this.SetReminderLabel.Text = "SET REMINDER";
            // 
            // WlanUpdateLabel
            // 
            this.WlanUpdateLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.WlanUpdateLabel.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.WlanUpdateLabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.WlanUpdateLabel.Location = new System.Drawing.Point(0, 130);
            this.WlanUpdateLabel.Name = "WlanUpdateLabel";
            this.WlanUpdateLabel.Size = new System.Drawing.Size(564, 79);
            this.WlanUpdateLabel.TabIndex = 4;
            this.WlanUpdateLabel.Text = "A firmware update is required for the WLAN connected device. Please connect the d" +
    "evice to the USB port of your computer to automatically start the update.";
            this.WlanUpdateLabel.Visible = false;
            this.WlanUpdateLabel.TextChanged += new System.EventHandler(this.UpdateLabel_TextChanged);
            this.WlanUpdateLabel.VisibleChanged += new System.EventHandler(this.UpdateLabel_VisibleChanged);
            // 
            // HeadlineLabel
            // 
            this.HeadlineLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.HeadlineLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.HeadlineLabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.HeadlineLabel.Location = new System.Drawing.Point(0, 0);
            this.HeadlineLabel.Margin = new System.Windows.Forms.Padding(0);
            this.HeadlineLabel.Name = "HeadlineLabel";
            this.HeadlineLabel.Size = new System.Drawing.Size(564, 54);
            this.HeadlineLabel.TabIndex = 0;
            this.HeadlineLabel.Text = "Firmware update required";
            // 
            // UsbUpdateLabel
            // 
            this.UsbUpdateLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.UsbUpdateLabel.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.UsbUpdateLabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.UsbUpdateLabel.Location = new System.Drawing.Point(0, 54);
            this.UsbUpdateLabel.Name = "UsbUpdateLabel";
            this.UsbUpdateLabel.Size = new System.Drawing.Size(564, 79);
            this.UsbUpdateLabel.TabIndex = 1;
            this.UsbUpdateLabel.Text = "A firmware update is required for the connected VOCOM II device. Please close the" +
    " application using it and the update will start automatically.";
            this.UsbUpdateLabel.Visible = false;
            this.UsbUpdateLabel.TextChanged += new System.EventHandler(this.UpdateLabel_TextChanged);
            this.UsbUpdateLabel.VisibleChanged += new System.EventHandler(this.UpdateLabel_VisibleChanged);
            // 
            // BorderPanel
            // 
            this.BorderPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.BorderPanel.BackColor = System.Drawing.Color.White;
            this.BorderPanel.Controls.Add(this.BackPanel);
            this.BorderPanel.Location = new System.Drawing.Point(1, 1);
            this.BorderPanel.Name = "BorderPanel";
            this.BorderPanel.Size = new System.Drawing.Size(678, 397);
            this.BorderPanel.TabIndex = 1;
            // 
            // VocomUpdateNotificationControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.Controls.Add(this.BorderPanel);
            this.Name = "VocomUpdateNotificationControl";
            this.Size = new System.Drawing.Size(680, 399);
            this.BackPanel.ResumeLayout(false);
            this.VocomItemsScrollPanel.ResumeLayout(false);
            this.TextAndSetReminderPanel.ResumeLayout(false);
            this.SetReminderPanel.ResumeLayout(false);
            this.SetReminderPanel.PerformLayout();
            this.BorderPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel BackPanel;
        private System.Windows.Forms.Panel TextAndSetReminderPanel;
        private System.Windows.Forms.Label SetReminderLabel;
        private System.Windows.Forms.Label UsbUpdateLabel;
        private System.Windows.Forms.Label HeadlineLabel;
        private System.Windows.Forms.Panel VocomItemsPanel;
        private System.Windows.Forms.Panel SetReminderPanel;
        private System.Windows.Forms.Button SetReminder120Button;
        private System.Windows.Forms.Button SetReminder60Button;
        private System.Windows.Forms.Button SetReminder30Button;
        private System.Windows.Forms.Button SetReminder15Button;
        private System.Windows.Forms.Panel SetReminderSeparator;
        private System.Windows.Forms.Label WlanUpdateLabel;
        private System.Windows.Forms.Panel VocomItemsScrollPanel;
        private System.Windows.Forms.Label DongleUpdateLabel;
        private System.Windows.Forms.Panel BorderPanel;
    }
}
