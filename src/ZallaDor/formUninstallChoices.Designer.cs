namespace ZallaDor
{
    partial class formUninstallChoices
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
            this.lblQuestion = new System.Windows.Forms.Label();
            this.butUninstall = new System.Windows.Forms.Button();
            this.butRollBack = new System.Windows.Forms.Button();
            this.butRepair = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblQuestion
            // 
            this.lblQuestion.AutoSize = true;
            this.lblQuestion.Location = new System.Drawing.Point(12, 15);
            this.lblQuestion.Name = "lblQuestion";
            this.lblQuestion.Size = new System.Drawing.Size(190, 13);
            this.lblQuestion.TabIndex = 0;
            this.lblQuestion.Text = "What do you want to do with MimeRio?";
            // 
            // butUninstall
            // 
            this.butUninstall.Location = new System.Drawing.Point(12, 44);
            this.butUninstall.Name = "butUninstall";
            this.butUninstall.Size = new System.Drawing.Size(75, 23);
            this.butUninstall.TabIndex = 1;
            this.butUninstall.Text = "Uninstall";
            this.butUninstall.UseVisualStyleBackColor = true;
            this.butUninstall.Click += new System.EventHandler(this.butUninstall_Click);
            // 
            // butRollBack
            // 
            this.butRollBack.Location = new System.Drawing.Point(93, 44);
            this.butRollBack.Name = "butRollBack";
            this.butRollBack.Size = new System.Drawing.Size(75, 23);
            this.butRollBack.TabIndex = 2;
            this.butRollBack.Text = "Roll back";
            this.butRollBack.UseVisualStyleBackColor = true;
            this.butRollBack.Click += new System.EventHandler(this.butRollBack_Click);
            // 
            // butRepair
            // 
            this.butRepair.Location = new System.Drawing.Point(174, 44);
            this.butRepair.Name = "butRepair";
            this.butRepair.Size = new System.Drawing.Size(75, 23);
            this.butRepair.TabIndex = 3;
            this.butRepair.Text = "Repair";
            this.butRepair.UseVisualStyleBackColor = true;
            this.butRepair.Click += new System.EventHandler(this.butRepair_Click);
            // 
            // butCancel
            // 
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.Location = new System.Drawing.Point(255, 44);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(75, 23);
            this.butCancel.TabIndex = 4;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // formUninstallChoices
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(342, 79);
            this.Controls.Add(this.butCancel);
            this.Controls.Add(this.butRepair);
            this.Controls.Add(this.butRollBack);
            this.Controls.Add(this.butUninstall);
            this.Controls.Add(this.lblQuestion);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "formUninstallChoices";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MimeRio";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.formUninstallChoices_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblQuestion;
        private System.Windows.Forms.Button butUninstall;
        private System.Windows.Forms.Button butRollBack;
        private System.Windows.Forms.Button butRepair;
        private System.Windows.Forms.Button butCancel;
    }
}
