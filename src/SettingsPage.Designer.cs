namespace Restreamer
{
    partial class SettingsPage
    {
        private System.ComponentModel.IContainer components = null;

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
            this.components = new System.ComponentModel.Container();
            this.comboBoxTargetPlugin = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.panelTarget = new System.Windows.Forms.Panel();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.labelEvalTimer = new System.Windows.Forms.Label();
            this.buttonLicense = new System.Windows.Forms.Button();
            this.labelLicensed = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.groupBoxMisc = new System.Windows.Forms.GroupBox();
            this.checkBoxRenumberSegments = new System.Windows.Forms.CheckBox();
            this.checkBoxAutoStartStreams = new System.Windows.Forms.CheckBox();
            this.numericUpDownSegmentCount = new System.Windows.Forms.NumericUpDown();
            this.label1 = new System.Windows.Forms.Label();
            this.labelVersion = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBoxMisc.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSegmentCount)).BeginInit();
            this.SuspendLayout();
            // 
            // comboBoxTargetPlugin
            // 
            this.comboBoxTargetPlugin.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxTargetPlugin.FormattingEnabled = true;
            this.comboBoxTargetPlugin.Items.AddRange(new object[] {
            "Local/Network Folder",
            "SFTP",
            "FTP"});
            this.comboBoxTargetPlugin.Location = new System.Drawing.Point(77, 19);
            this.comboBoxTargetPlugin.Name = "comboBoxTargetPlugin";
            this.comboBoxTargetPlugin.Size = new System.Drawing.Size(149, 21);
            this.comboBoxTargetPlugin.TabIndex = 34;
            this.comboBoxTargetPlugin.SelectedIndexChanged += new System.EventHandler(this.comboBoxTargetPlugin_SelectedIndexChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(6, 22);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(67, 13);
            this.label5.TabIndex = 33;
            this.label5.Text = "Web Target:";
            // 
            // panelTarget
            // 
            this.panelTarget.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelTarget.Location = new System.Drawing.Point(6, 43);
            this.panelTarget.Name = "panelTarget";
            this.panelTarget.Size = new System.Drawing.Size(572, 101);
            this.panelTarget.TabIndex = 35;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.comboBoxTargetPlugin);
            this.groupBox1.Controls.Add(this.panelTarget);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Location = new System.Drawing.Point(10, 70);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(884, 153);
            this.groupBox1.TabIndex = 36;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Publishing Settings";
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.labelVersion);
            this.groupBox2.Controls.Add(this.labelEvalTimer);
            this.groupBox2.Controls.Add(this.buttonLicense);
            this.groupBox2.Controls.Add(this.labelLicensed);
            this.groupBox2.Location = new System.Drawing.Point(10, 10);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(884, 51);
            this.groupBox2.TabIndex = 37;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Licensing";
            // 
            // labelEvalTimer
            // 
            this.labelEvalTimer.AutoSize = true;
            this.labelEvalTimer.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelEvalTimer.ForeColor = System.Drawing.Color.Red;
            this.labelEvalTimer.Location = new System.Drawing.Point(388, 22);
            this.labelEvalTimer.Name = "labelEvalTimer";
            this.labelEvalTimer.Size = new System.Drawing.Size(57, 13);
            this.labelEvalTimer.TabIndex = 3;
            this.labelEvalTimer.Text = "01:00:00";
            this.labelEvalTimer.Visible = false;
            // 
            // buttonLicense
            // 
            this.buttonLicense.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonLicense.Location = new System.Drawing.Point(468, 17);
            this.buttonLicense.Name = "buttonLicense";
            this.buttonLicense.Size = new System.Drawing.Size(219, 23);
            this.buttonLicense.TabIndex = 19;
            this.buttonLicense.Text = "Click here to license Restream4ME";
            this.buttonLicense.UseVisualStyleBackColor = true;
            this.buttonLicense.Click += new System.EventHandler(this.buttonLicense_Click);
            // 
            // labelLicensed
            // 
            this.labelLicensed.AutoSize = true;
            this.labelLicensed.ForeColor = System.Drawing.Color.Red;
            this.labelLicensed.Location = new System.Drawing.Point(5, 22);
            this.labelLicensed.Name = "labelLicensed";
            this.labelLicensed.Size = new System.Drawing.Size(355, 13);
            this.labelLicensed.TabIndex = 0;
            this.labelLicensed.Text = "This install is unlicensed, and running as an evaluation with time limitations";
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // groupBoxMisc
            // 
            this.groupBoxMisc.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxMisc.Controls.Add(this.label1);
            this.groupBoxMisc.Controls.Add(this.numericUpDownSegmentCount);
            this.groupBoxMisc.Controls.Add(this.checkBoxRenumberSegments);
            this.groupBoxMisc.Controls.Add(this.checkBoxAutoStartStreams);
            this.groupBoxMisc.Location = new System.Drawing.Point(10, 229);
            this.groupBoxMisc.Name = "groupBoxMisc";
            this.groupBoxMisc.Size = new System.Drawing.Size(884, 82);
            this.groupBoxMisc.TabIndex = 38;
            this.groupBoxMisc.TabStop = false;
            this.groupBoxMisc.Text = "Misc";
            // 
            // checkBoxRenumberSegments
            // 
            this.checkBoxRenumberSegments.AutoSize = true;
            this.checkBoxRenumberSegments.Location = new System.Drawing.Point(9, 38);
            this.checkBoxRenumberSegments.Name = "checkBoxRenumberSegments";
            this.checkBoxRenumberSegments.Size = new System.Drawing.Size(193, 17);
            this.checkBoxRenumberSegments.TabIndex = 1;
            this.checkBoxRenumberSegments.Text = "Renumber M3U8 segment numbers";
            this.checkBoxRenumberSegments.UseVisualStyleBackColor = true;
            this.checkBoxRenumberSegments.CheckedChanged += new System.EventHandler(this.checkBoxRenumberSegments_CheckedChanged);
            // 
            // checkBoxAutoStartStreams
            // 
            this.checkBoxAutoStartStreams.AutoSize = true;
            this.checkBoxAutoStartStreams.Location = new System.Drawing.Point(9, 19);
            this.checkBoxAutoStartStreams.Name = "checkBoxAutoStartStreams";
            this.checkBoxAutoStartStreams.Size = new System.Drawing.Size(157, 17);
            this.checkBoxAutoStartStreams.TabIndex = 0;
            this.checkBoxAutoStartStreams.Text = "Auto-start streams at startup";
            this.checkBoxAutoStartStreams.UseVisualStyleBackColor = true;
            this.checkBoxAutoStartStreams.CheckedChanged += new System.EventHandler(this.checkBoxAutoStartStreams_CheckedChanged);
            // 
            // numericUpDownSegmentCount
            // 
            this.numericUpDownSegmentCount.Location = new System.Drawing.Point(9, 56);
            this.numericUpDownSegmentCount.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.numericUpDownSegmentCount.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.numericUpDownSegmentCount.Name = "numericUpDownSegmentCount";
            this.numericUpDownSegmentCount.Size = new System.Drawing.Size(52, 20);
            this.numericUpDownSegmentCount.TabIndex = 2;
            this.numericUpDownSegmentCount.Value = new decimal(new int[] {
            20,
            0,
            0,
            0});
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(64, 59);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(109, 13);
            this.label1.TabIndex = 34;
            this.label1.Text = "M3U8 segment count";
            // 
            // labelVersion
            // 
            this.labelVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelVersion.ForeColor = System.Drawing.Color.DimGray;
            this.labelVersion.Location = new System.Drawing.Point(800, 22);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(74, 15);
            this.labelVersion.TabIndex = 20;
            this.labelVersion.Text = "version";
            this.labelVersion.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // SettingsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBoxMisc);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Name = "SettingsPage";
            this.Size = new System.Drawing.Size(908, 323);
            this.Load += new System.EventHandler(this.SettingsPage_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBoxMisc.ResumeLayout(false);
            this.groupBoxMisc.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSegmentCount)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.ComboBox comboBoxTargetPlugin;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Panel panelTarget;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label labelEvalTimer;
        private System.Windows.Forms.Button buttonLicense;
        private System.Windows.Forms.Label labelLicensed;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.GroupBox groupBoxMisc;
        private System.Windows.Forms.CheckBox checkBoxAutoStartStreams;
        private System.Windows.Forms.CheckBox checkBoxRenumberSegments;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown numericUpDownSegmentCount;
        private System.Windows.Forms.Label labelVersion;
    }
}
