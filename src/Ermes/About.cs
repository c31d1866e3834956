/*
 * A fixed, centered dialog that shows the program's description; its OK button, which Enter also
 * presses as the accept button, closes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ermes
{
	/*
	 * About box
	 */
	public class About : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button button1;

		public About()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 10);
			this.label1.Size = new System.Drawing.Size(280, 95);
			this.label1.Text = "Ermes v1.0\n\nShares a screen with sound: the server sends an area of the screen, " +
				"the mouse pointer and the sound card over UDP, the client shows and plays them.";
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(110, 110);
			this.button1.Text = "OK";
			this.button1.Click += new System.EventHandler(this.CloseBox);
			// 
			// About
			// 
			this.AcceptButton = this.button1;
			this.ClientSize = new System.Drawing.Size(300, 145);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.button1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "About Ermes";
		}

		private void CloseBox(Object sender, System.EventArgs e)
		{
			Close();
		}
	}
}
