/*
 * A borderless, centered splash screen that stays out of the taskbar and closes itself on the
 * first tick of a two-second timer, stopping the timer first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ermes
{
	/*
	 * Splash window shown at start: it goes away by itself
	 */
	public class LoadForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Timer timer1;

		public LoadForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer();
			// 
			// label1
			// 
			this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.label1.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Bold);
			this.label1.Text = "Ermes v1.0\nLoading...";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// timer1
			// 
			this.timer1.Interval = 2000;
			this.timer1.Tick += new System.EventHandler(this.Done);
			this.timer1.Enabled = true;
			// 
			// LoadForm
			// 
			this.ClientSize = new System.Drawing.Size(300, 120);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		}

		private void Done(Object sender, System.EventArgs e)
		{
			timer1.Stop();
			Close();
		}
	}
}
