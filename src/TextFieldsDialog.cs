/*
 * Builds a dialog from a title and one label per text box, stacking label-and-box rows from the
 * top with OK and Cancel below and sizing the window to fit. Subclasses read and set the boxes
 * through m_fields, in the order their labels were passed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DDCommTestApp
{
	/// <summary>
	/// A dialog of labelled text boxes, one under another, with OK and Cancel, laid out like ParameterForm.
	/// </summary>
	public class TextFieldsDialog : Form
	{
		protected System.Windows.Forms.TextBox[] m_fields;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		protected TextFieldsDialog(string title, params string[] labels)
		{
			this.SuspendLayout();
			m_fields = new TextBox[labels.Length];
			// Each row is 52 pixels tall, with the box 16 below its label; with two labels the
			// rows start at 9 and 61, the buttons sit at 113 and the client height is 148.
			int y = 9;
			for (int i = 0; i < labels.Length; ++i)
			{
				Label label = new Label();
				label.AutoSize = true;
				label.Location = new System.Drawing.Point(12, y);
				// Each label's tab index comes just before its box, so a mnemonic such as &Value
				// moves focus to that box.
				label.TabIndex = 2 * i;
				label.Text = labels[i];
				m_fields[i] = new TextBox();
				m_fields[i].Location = new System.Drawing.Point(15, y + 16);
				m_fields[i].Size = new System.Drawing.Size(295, 20);
				m_fields[i].TabIndex = 2 * i + 1;
				this.Controls.Add(label);
				this.Controls.Add(m_fields[i]);
				y += 52;
			}
			this.btnOK = new System.Windows.Forms.Button();
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(154, y);
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 2 * labels.Length;
			this.btnOK.Text = "OK";
			this.btnCancel = new System.Windows.Forms.Button();
			// Cancel closes the dialog even while a box holds text that does not validate.
			this.btnCancel.CausesValidation = false;
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(235, y);
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 2 * labels.Length + 1;
			this.btnCancel.Text = "Cancel";
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			// Enter presses OK and Esc presses Cancel, each closing the dialog with its
			// DialogResult.
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(322, y + 35);
			this.ControlBox = false;
			this.Text = title;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
