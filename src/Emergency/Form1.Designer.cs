namespace Emergency {
   partial class Form1 {
      private System.ComponentModel.IContainer components = null;

      private void InitializeComponent() {
         this.tbLog = new System.Windows.Forms.TextBox();
         this.cbVerbose = new System.Windows.Forms.CheckBox();
         this.cbAutoScroll = new System.Windows.Forms.CheckBox();
         this.pbActivity = new System.Windows.Forms.ProgressBar();
         this.lbFunction = new System.Windows.Forms.ListBox();
         this.bOk = new System.Windows.Forms.Button();
         this.SuspendLayout();
         //
         // tbLog
         //
         this.tbLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
         this.tbLog.BackColor = System.Drawing.Color.White;
         this.tbLog.Location = new System.Drawing.Point(3, 55);
         this.tbLog.Multiline = true;
         this.tbLog.Name = "tbLog";
         this.tbLog.ReadOnly = true;
         this.tbLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
         this.tbLog.Size = new System.Drawing.Size(234, 211);
         this.tbLog.TabIndex = 0;
         //
         // cbVerbose
         //
         this.cbVerbose.Location = new System.Drawing.Point(3, 3);
         this.cbVerbose.Name = "cbVerbose";
         this.cbVerbose.Size = new System.Drawing.Size(123, 20);
         this.cbVerbose.TabIndex = 1;
         this.cbVerbose.Text = "Verbose Output";
         this.cbVerbose.CheckStateChanged += new System.EventHandler(this.bVerbose_CheckStateChanged);
         //
         // cbAutoScroll
         //
         this.cbAutoScroll.Checked = true;
         this.cbAutoScroll.CheckState = System.Windows.Forms.CheckState.Checked;
         this.cbAutoScroll.Location = new System.Drawing.Point(144, 3);
         this.cbAutoScroll.Name = "cbAutoScroll";
         this.cbAutoScroll.Size = new System.Drawing.Size(93, 20);
         this.cbAutoScroll.TabIndex = 4;
         this.cbAutoScroll.Text = "Auto Scroll";
         //
         // pbActivity
         //
         this.pbActivity.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
         this.pbActivity.Location = new System.Drawing.Point(3, 29);
         this.pbActivity.Name = "pbActivity";
         this.pbActivity.Size = new System.Drawing.Size(234, 20);
         this.pbActivity.TabIndex = 8;
         //
         // lbFunction
         //
         this.lbFunction.Location = new System.Drawing.Point(3, 3);
         this.lbFunction.Name = "lbFunction";
         this.lbFunction.Size = new System.Drawing.Size(234, 238);
         this.lbFunction.TabIndex = 6;
         //
         // bOk
         //
         this.bOk.Location = new System.Drawing.Point(3, 246);
         this.bOk.Name = "bOk";
         this.bOk.Size = new System.Drawing.Size(234, 20);
         this.bOk.TabIndex = 7;
         this.bOk.Text = "OK";
         this.bOk.Click += new System.EventHandler(this.bOk_Click);
         //
         // Form1
         //
         this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
         this.ClientSize = new System.Drawing.Size(240, 269);
         this.Controls.Add(this.bOk);
         this.Controls.Add(this.lbFunction);
         this.Controls.Add(this.pbActivity);
         this.Controls.Add(this.cbAutoScroll);
         this.Controls.Add(this.cbVerbose);
         this.Controls.Add(this.tbLog);
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "Form1";
         this.Text = "Emergency";
         this.Load += new System.EventHandler(this.Form1_Load);
         this.ResumeLayout(false);
         this.PerformLayout();
      }

      private System.Windows.Forms.TextBox tbLog;
      private System.Windows.Forms.CheckBox cbVerbose;
      private System.Windows.Forms.CheckBox cbAutoScroll;
      private System.Windows.Forms.ProgressBar pbActivity;
      private System.Windows.Forms.ListBox lbFunction;
      public System.Windows.Forms.Button bOk;
   }
}
