/*
 * A fixed, centered, read-only help window that describes the tray menu; its Close button, which
 * Enter also presses as the accept button, closes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ermes
{
	/*
	 * Help window
	 */
	public class Help : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Button button1;

		public Help()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.button1 = new System.Windows.Forms.Button();
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(10, 10);
			this.textBox1.Multiline = true;
			this.textBox1.ReadOnly = true;
			this.textBox1.TabStop = false;
			this.textBox1.Size = new System.Drawing.Size(380, 190);
			this.textBox1.Text = "Ermes lives in the tray: right-click its icon for the menu.\r\n\r\n" +
				"Set server mode / Set client mode: the server sends its screen and sound, " +
				"the client shows and plays what a server sends.\r\n\r\n" +
				"Settings...: the server's capture area, address, ports, audio device and video quality; " +
				"the client's address, ports and playout buffer. Both sides use the same address and ports.\r\n\r\n" +
				"Run... Start / Stop: starts and stops sending or receiving. While the server sends, its icon blinks.";
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(160, 210);
			this.button1.Text = "Close";
			this.button1.Click += new System.EventHandler(this.CloseBox);
			// 
			// Help
			// 
			this.AcceptButton = this.button1;
			this.ClientSize = new System.Drawing.Size(400, 245);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.button1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Ermes Help";
		}

		private void CloseBox(Object sender, System.EventArgs e)
		{
			Close();
		}
	}
}
