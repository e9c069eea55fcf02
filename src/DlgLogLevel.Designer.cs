namespace DDCommTestApp
{
	partial class DlgLogLevel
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
			this.label1 = new System.Windows.Forms.Label();
			this.radioLLFatal = new System.Windows.Forms.RadioButton();
			this.radioLLErrors = new System.Windows.Forms.RadioButton();
			this.radioLLWarnings = new System.Windows.Forms.RadioButton();
			this.radioLLInformation = new System.Windows.Forms.RadioButton();
			this.radioLLDebug = new System.Windows.Forms.RadioButton();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(157, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Select the desired logging level:";
			// 
			// radioLLFatal
			// 
			this.radioLLFatal.AutoSize = true;
			this.radioLLFatal.Location = new System.Drawing.Point(16, 27);
			this.radioLLFatal.Name = "radioLLFatal";
			this.radioLLFatal.Size = new System.Drawing.Size(99, 17);
			this.radioLLFatal.TabIndex = 1;
			this.radioLLFatal.TabStop = true;
			this.radioLLFatal.Text = "&Fatal errors only";
			this.radioLLFatal.UseVisualStyleBackColor = true;
			this.radioLLFatal.CheckedChanged += new System.EventHandler(this.OnLoggingLevelChecked);
			// 
			// radioLLErrors
			// 
			this.radioLLErrors.AutoSize = true;
			this.radioLLErrors.Location = new System.Drawing.Point(16, 50);
			this.radioLLErrors.Name = "radioLLErrors";
			this.radioLLErrors.Size = new System.Drawing.Size(107, 17);
			this.radioLLErrors.TabIndex = 2;
			this.radioLLErrors.Text = "Log &errors as well";
			this.radioLLErrors.UseVisualStyleBackColor = true;
			this.radioLLErrors.CheckedChanged += new System.EventHandler(this.OnLoggingLevelChecked);
			// 
			// radioLLWarnings
			// 
			this.radioLLWarnings.AutoSize = true;
			this.radioLLWarnings.Location = new System.Drawing.Point(16, 73);
			this.radioLLWarnings.Name = "radioLLWarnings";
			this.radioLLWarnings.Size = new System.Drawing.Size(106, 17);
			this.radioLLWarnings.TabIndex = 3;
			this.radioLLWarnings.Text = "Log &warnings too";
			this.radioLLWarnings.UseVisualStyleBackColor = true;
			this.radioLLWarnings.CheckedChanged += new System.EventHandler(this.OnLoggingLevelChecked);
			// 
			// radioLLInformation
			// 
			this.radioLLInformation.AutoSize = true;
			this.radioLLInformation.Location = new System.Drawing.Point(16, 96);
			this.radioLLInformation.Name = "radioLLInformation";
			this.radioLLInformation.Size = new System.Drawing.Size(186, 17);
			this.radioLLInformation.TabIndex = 3;
			this.radioLLInformation.Text = "&Information messages also, please";
			this.radioLLInformation.UseVisualStyleBackColor = true;
			this.radioLLInformation.CheckedChanged += new System.EventHandler(this.OnLoggingLevelChecked);
			// 
			// radioLLDebug
			// 
			this.radioLLDebug.AutoSize = true;
			this.radioLLDebug.Location = new System.Drawing.Point(16, 119);
			this.radioLLDebug.Name = "radioLLDebug";
			this.radioLLDebug.Size = new System.Drawing.Size(258, 17);
			this.radioLLDebug.TabIndex = 3;
			this.radioLLDebug.Text = "And don\'t forget &debug traces: log EVERYTHING";
			this.radioLLDebug.UseVisualStyleBackColor = true;
			this.radioLLDebug.CheckedChanged += new System.EventHandler(this.OnLoggingLevelChecked);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.radioLLDebug);
			this.groupBox1.Controls.Add(this.radioLLFatal);
			this.groupBox1.Controls.Add(this.radioLLInformation);
			this.groupBox1.Controls.Add(this.radioLLErrors);
			this.groupBox1.Controls.Add(this.radioLLWarnings);
			this.groupBox1.Location = new System.Drawing.Point(15, 37);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(284, 157);
			this.groupBox1.TabIndex = 4;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Logging levels";
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(314, 142);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 5;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = true;
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(314, 171);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// DlgLogLevel
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(403, 209);
			this.ControlBox = false;
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.label1);
			this.Name = "DlgLogLevel";
			this.Text = "Select Logging Level";
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.RadioButton radioLLFatal;
		private System.Windows.Forms.RadioButton radioLLErrors;
		private System.Windows.Forms.RadioButton radioLLWarnings;
		private System.Windows.Forms.RadioButton radioLLInformation;
		private System.Windows.Forms.RadioButton radioLLDebug;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
	}
}
