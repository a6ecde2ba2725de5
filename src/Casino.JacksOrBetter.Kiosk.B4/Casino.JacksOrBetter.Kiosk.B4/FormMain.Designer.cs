namespace Casino.JacksOrBetter.Kiosk
{
    public partial class FormMain
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Button buttonFlash;
        private AxShockwaveFlashObjects.AxShockwaveFlash axShockwaveFlash1;
        private System.Windows.Forms.Label labelCredit;
        private System.Windows.Forms.Button buttonGetFrame;
        private System.Windows.Forms.Button buttonAddCredit;
        private System.Windows.Forms.Label labelBank;
        private System.Windows.Forms.Button buttonDoStatsRun;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.buttonFlash = new System.Windows.Forms.Button();
            this.axShockwaveFlash1 = new AxShockwaveFlashObjects.AxShockwaveFlash();
            this.labelCredit = new System.Windows.Forms.Label();
            this.buttonGetFrame = new System.Windows.Forms.Button();
            this.buttonAddCredit = new System.Windows.Forms.Button();
            this.labelBank = new System.Windows.Forms.Label();
            this.buttonDoStatsRun = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.axShockwaveFlash1)).BeginInit();
            this.SuspendLayout();
            //
            // buttonFlash
            //
            this.buttonFlash.Location = new System.Drawing.Point(15, 8);
            this.buttonFlash.Name = "buttonFlash";
            this.buttonFlash.Size = new System.Drawing.Size(53, 27);
            this.buttonFlash.TabIndex = 23;
            this.buttonFlash.Text = "Flash";
            this.buttonFlash.UseVisualStyleBackColor = true;
            this.buttonFlash.Click += new System.EventHandler(this.buttonFlash_Click);
            //
            // axShockwaveFlash1
            //
            this.axShockwaveFlash1.Enabled = true;
            this.axShockwaveFlash1.Location = new System.Drawing.Point(144, 8);
            this.axShockwaveFlash1.Name = "axShockwaveFlash1";
            this.axShockwaveFlash1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axShockwaveFlash1.OcxState")));
            this.axShockwaveFlash1.Size = new System.Drawing.Size(256, 192);
            this.axShockwaveFlash1.TabIndex = 22;
            this.axShockwaveFlash1.FlashCall += new AxShockwaveFlashObjects._IShockwaveFlashEvents_FlashCallEventHandler(this.axShockwaveFlash1_FlashCall);
            //
            // labelCredit
            //
            this.labelCredit.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.labelCredit.Location = new System.Drawing.Point(406, 10);
            this.labelCredit.Name = "labelCredit";
            this.labelCredit.Size = new System.Drawing.Size(113, 25);
            this.labelCredit.TabIndex = 24;
            this.labelCredit.Text = "Credit";
            this.labelCredit.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // buttonGetFrame
            //
            this.buttonGetFrame.Location = new System.Drawing.Point(16, 41);
            this.buttonGetFrame.Name = "buttonGetFrame";
            this.buttonGetFrame.Size = new System.Drawing.Size(91, 25);
            this.buttonGetFrame.TabIndex = 25;
            this.buttonGetFrame.Text = "GetFrame";
            this.buttonGetFrame.UseVisualStyleBackColor = true;
            this.buttonGetFrame.Click += new System.EventHandler(this.buttonGetFrame_Click);
            //
            // buttonAddCredit
            //
            this.buttonAddCredit.Location = new System.Drawing.Point(526, 9);
            this.buttonAddCredit.Name = "buttonAddCredit";
            this.buttonAddCredit.Size = new System.Drawing.Size(53, 25);
            this.buttonAddCredit.TabIndex = 26;
            this.buttonAddCredit.Text = "Add";
            this.buttonAddCredit.UseVisualStyleBackColor = true;
            this.buttonAddCredit.Click += new System.EventHandler(this.buttonAddCredit_Click);
            //
            // labelBank
            //
            this.labelBank.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.labelBank.Location = new System.Drawing.Point(406, 41);
            this.labelBank.Name = "labelBank";
            this.labelBank.Size = new System.Drawing.Size(113, 25);
            this.labelBank.TabIndex = 27;
            this.labelBank.Text = "Bank";
            this.labelBank.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // buttonDoStatsRun
            //
            this.buttonDoStatsRun.Location = new System.Drawing.Point(16, 72);
            this.buttonDoStatsRun.Name = "buttonDoStatsRun";
            this.buttonDoStatsRun.Size = new System.Drawing.Size(91, 25);
            this.buttonDoStatsRun.TabIndex = 28;
            this.buttonDoStatsRun.Text = "Do Stats Run";
            this.buttonDoStatsRun.UseVisualStyleBackColor = true;
            this.buttonDoStatsRun.Click += new System.EventHandler(this.buttonDoStatsRun_Click);
            //
            // FormMain
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(587, 436);
            this.Controls.Add(this.buttonFlash);
            this.Controls.Add(this.axShockwaveFlash1);
            this.Controls.Add(this.labelCredit);
            this.Controls.Add(this.buttonGetFrame);
            this.Controls.Add(this.buttonAddCredit);
            this.Controls.Add(this.labelBank);
            this.Controls.Add(this.buttonDoStatsRun);
            this.Name = "FormMain";
            this.Text = "FormMain";
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.Resize += new System.EventHandler(this.FormMain_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.axShockwaveFlash1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
