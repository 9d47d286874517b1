namespace Vocom2SysTray.Controls
{
    partial class VocomUpdateItemControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.VocomVariantIcon = new System.Windows.Forms.PictureBox();
            this.SerialNumberLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.VocomVariantIcon)).BeginInit();
            this.SuspendLayout();
            // 
            // VocomVariantIcon
            // 
            this.VocomVariantIcon.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.VocomVariantIcon.BackColor = System.Drawing.Color.White;
            this.VocomVariantIcon.Location = new System.Drawing.Point(0, 0);
            this.VocomVariantIcon.Name = "VocomVariantIcon";
            this.VocomVariantIcon.Size = new System.Drawing.Size(68, 60);
            this.VocomVariantIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.VocomVariantIcon.TabIndex = 0;
            this.VocomVariantIcon.TabStop = false;
            this.VocomVariantIcon.Click += new System.EventHandler(this.VocomVariantIcon_Click);
            this.VocomVariantIcon.MouseDown += new System.Windows.Forms.MouseEventHandler(this.VocomVariantIcon_MouseDown);
            this.VocomVariantIcon.MouseMove += new System.Windows.Forms.MouseEventHandler(this.VocomVariantIcon_MouseMove);
            this.VocomVariantIcon.MouseUp += new System.Windows.Forms.MouseEventHandler(this.VocomVariantIcon_MouseUp);
            // 
            // SerialNumberLabel
            // 
            this.SerialNumberLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SerialNumberLabel.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SerialNumberLabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.SerialNumberLabel.Location = new System.Drawing.Point(-4, 63);
            this.SerialNumberLabel.Name = "SerialNumberLabel";
            this.SerialNumberLabel.Size = new System.Drawing.Size(76, 37);
            this.SerialNumberLabel.TabIndex = 1;
            this.SerialNumberLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.SerialNumberLabel.Click += new System.EventHandler(this.SerialNumberLabel_Click);
            this.SerialNumberLabel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.SerialNumberLabel_MouseDown);
            this.SerialNumberLabel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.SerialNumberLabel_MouseMove);
            this.SerialNumberLabel.MouseUp += new System.Windows.Forms.MouseEventHandler(this.SerialNumberLabel_MouseUp);
            // 
            // VocomUpdateItemControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.SerialNumberLabel);
            this.Controls.Add(this.VocomVariantIcon);
            this.Name = "VocomUpdateItemControl";
            this.Size = new System.Drawing.Size(68, 100);
            ((System.ComponentModel.ISupportInitialize)(this.VocomVariantIcon)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.PictureBox VocomVariantIcon;
        private System.Windows.Forms.Label SerialNumberLabel;
    }
}
