namespace ZallaDor
{
    partial class ZallaDor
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ZallaDor));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.butNext = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.lbStatus = new System.Windows.Forms.Label();
            this.progBar1 = new WinForms.Controls.ProgressBarWithPercentage();
            this.lblRetryInstall = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Top;
            this.pictureBox1.Image = global::ZallaDor.Properties.Resources.MimeRio_Splash;
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(379, 244);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // butNext
            // 
            this.butNext.Location = new System.Drawing.Point(216, 314);
            this.butNext.Name = "butNext";
            this.butNext.Size = new System.Drawing.Size(75, 23);
            this.butNext.TabIndex = 2;
            this.butNext.Text = "Begin";
            this.butNext.UseVisualStyleBackColor = true;
            this.butNext.Visible = false;
            this.butNext.Click += new System.EventHandler(this.butNext_Click);
            // 
            // butCancel
            // 
            this.butCancel.Location = new System.Drawing.Point(297, 312);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(75, 23);
            this.butCancel.TabIndex = 3;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            this.butCancel.Click += new System.EventHandler(this.butCancel_Click);
            // 
            // lbStatus
            // 
            this.lbStatus.AutoSize = true;
            this.lbStatus.Location = new System.Drawing.Point(6, 256);
            this.lbStatus.Name = "lbStatus";
            this.lbStatus.Size = new System.Drawing.Size(80, 13);
            this.lbStatus.TabIndex = 4;
            this.lbStatus.Text = "Ready to Install";
            // 
            // progBar1
            // 
            this.progBar1.Location = new System.Drawing.Point(0, 278);
            this.progBar1.Name = "progBar1";
            this.progBar1.Size = new System.Drawing.Size(379, 23);
            this.progBar1.TabIndex = 5;
            this.progBar1.Text = "0%";
            this.progBar1.TextColor = System.Drawing.Color.Black;
            // 
            // lblRetryInstall
            // 
            this.lblRetryInstall.AutoSize = true;
            this.lblRetryInstall.Location = new System.Drawing.Point(6, 317);
            this.lblRetryInstall.Name = "lblRetryInstall";
            this.lblRetryInstall.Size = new System.Drawing.Size(162, 13);
            this.lblRetryInstall.TabIndex = 6;
            this.lblRetryInstall.Text = "Install Failed. Click Begin to retry.";
            this.lblRetryInstall.Visible = false;
            // 
            // ZallaDor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(379, 381);
            this.Controls.Add(this.lblRetryInstall);
            this.Controls.Add(this.progBar1);
            this.Controls.Add(this.lbStatus);
            this.Controls.Add(this.butCancel);
            this.Controls.Add(this.butNext);
            this.Controls.Add(this.pictureBox1);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ZallaDor";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MimeRio Installer";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ZallaDor_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button butNext;
        private System.Windows.Forms.Button butCancel;
        private System.Windows.Forms.Label lbStatus;
        private WinForms.Controls.ProgressBarWithPercentage progBar1;
        private System.Windows.Forms.Label lblRetryInstall;
    }
}
