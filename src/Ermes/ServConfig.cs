/*
 * A server settings dialog, with the static layout and parsing helpers that the client dialog also
 * uses. Row and Buttons place controls on 26-pixel rows and size the form, and Numbers parses
 * entries. The entries start from currentConfig. The bandwidth label is recomputed whenever key
 * frame count, quality, refresh period or fps change. OK writes area, network, device and quality
 * back to currentConfig only after every numeric entry parses.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using AudioLowLevel;

namespace Ermes
{
	/*
	 * Server mode settings: capture area, network, audio device and video quality
	 */
	public class ServConfig : System.Windows.Forms.Form
	{
		public configStr currentConfig;

		private System.Windows.Forms.TextBox x0Box, y0Box, x1Box, y1Box;
		private System.Windows.Forms.TextBox addressBox, aPortBox, vPortBox;
		private System.Windows.Forms.ComboBox deviceBox;
		private System.Windows.Forms.TextBox kfcntBox, refperiodBox, fpsBox;
		private System.Windows.Forms.CheckBox kfqualBox;
		private System.Windows.Forms.Label bandLabel;
		/// <summary>
		/// Runs parallel to deviceBox's items: index 0 holds -1 for the default device, then each
		/// listed device number, so SelectedIndex maps straight to a device number.
		/// </summary>
		private ArrayList devNums = new ArrayList();

		private static string[] bandNames = { "low", "medium", "high", "very high" };

		public ServConfig(ref configStr config)
		{
			currentConfig = config;
			InitializeComponent();
		}

		/// <summary>
		/// Rows 7 and 9 hold a hand-placed combo box and check box, so Row gets a null value there
		/// and draws only the label. The bandwidth label takes row 12 and the buttons row 13.
		/// Device listing stops at the first device numbered -1, and a saved device missing from
		/// the list falls back to the default entry.
		/// </summary>
		private void InitializeComponent()
		{
			this.x0Box = Row(this, "Area X0", currentConfig.getX0(), 0);
			this.y0Box = Row(this, "Area Y0", currentConfig.getY0(), 1);
			this.x1Box = Row(this, "Area X1", currentConfig.getX1(), 2);
			this.y1Box = Row(this, "Area Y1", currentConfig.getY1(), 3);
			this.addressBox = Row(this, "Address", currentConfig.ipAddress, 4);
			this.aPortBox = Row(this, "Audio port", currentConfig.aPort.ToString(), 5);
			this.vPortBox = Row(this, "Video port", currentConfig.vPort.ToString(), 6);
			this.kfcntBox = Row(this, "Key frame count", currentConfig.kfcnt.ToString(), 8);
			this.refperiodBox = Row(this, "Refresh period (ms)", currentConfig.refperiod.ToString(), 10);
			this.fpsBox = Row(this, "Frames per second", currentConfig.fps.ToString(), 11);
			this.deviceBox = new System.Windows.Forms.ComboBox();
			this.kfqualBox = new System.Windows.Forms.CheckBox();
			this.bandLabel = new System.Windows.Forms.Label();
			// 
			// deviceBox: the default device, then those of the sound card
			// 
			this.deviceBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.deviceBox.Location = new System.Drawing.Point(150, 7 * 26 + 10);
			this.deviceBox.Name = "Audio device";
			this.deviceBox.Size = new System.Drawing.Size(180, 21);
			this.deviceBox.Items.Add("Default device");
			devNums.Add(-1);
			Device devices = new Device();
			for (Device.aDevice dev = devices.getNextDevice(); dev.num != -1; dev = devices.getNextDevice())
			{
				this.deviceBox.Items.Add(dev.name.TrimEnd('\0'));
				devNums.Add(dev.num);
			}
			this.deviceBox.SelectedIndex = Math.Max(0, devNums.IndexOf(currentConfig.devNum));
			Row(this, "Audio device", null, 7);
			// 
			// kfqualBox
			// 
			this.kfqualBox.Checked = currentConfig.kfqual;
			this.kfqualBox.Location = new System.Drawing.Point(150, 9 * 26 + 10);
			this.kfqualBox.Name = "High quality key frames";
			this.kfqualBox.Text = "High quality";
			this.kfqualBox.CheckedChanged += new System.EventHandler(this.ShowBandwidth);
			Row(this, "Key frame quality", null, 9);
			// 
			// bandLabel
			// 
			this.bandLabel.Location = new System.Drawing.Point(10, 12 * 26 + 10);
			this.bandLabel.Name = "Bandwidth";
			this.bandLabel.Size = new System.Drawing.Size(320, 20);
			this.kfcntBox.TextChanged += new System.EventHandler(this.ShowBandwidth);
			this.refperiodBox.TextChanged += new System.EventHandler(this.ShowBandwidth);
			this.fpsBox.TextChanged += new System.EventHandler(this.ShowBandwidth);
			ShowBandwidth(this, null);
			// 
			// ServConfig
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] { this.deviceBox, this.kfqualBox, this.bandLabel });
			Buttons(this, 13, new System.EventHandler(this.OK));
			this.Text = "Ermes v1.0 Server settings";
		}

		/*
		 * A labelled entry on the given row of a settings form
		 */
		internal static System.Windows.Forms.TextBox Row(Form form, string name, string value, int row)
		{
			// The label sits 3 pixels below its box, so the two line up. Example: row 4 puts the
			// box at y 114 and the label at y 117.
			System.Windows.Forms.Label label = new System.Windows.Forms.Label();
			label.Location = new System.Drawing.Point(10, row * 26 + 13);
			label.Size = new System.Drawing.Size(135, 20);
			label.Text = name;
			form.Controls.Add(label);
			// A null value means the caller places its own control on this row, so no box is made
			// and null is returned.
			if (value == null)
				return null;
			System.Windows.Forms.TextBox box = new System.Windows.Forms.TextBox();
			box.Location = new System.Drawing.Point(150, row * 26 + 10);
			box.Name = name;
			box.Size = new System.Drawing.Size(180, 20);
			box.Text = value;
			form.Controls.Add(box);
			return box;
		}

		/*
		 * OK and Cancel on the given row; Cancel closes the form and drops the changes
		 */
		internal static void Buttons(Form form, int row, System.EventHandler ok)
		{
			System.Windows.Forms.Button okButton = new System.Windows.Forms.Button();
			System.Windows.Forms.Button cancelButton = new System.Windows.Forms.Button();
			okButton.Location = new System.Drawing.Point(170, row * 26 + 20);
			okButton.Name = okButton.Text = "OK";
			okButton.Click += ok;
			cancelButton.Location = new System.Drawing.Point(255, row * 26 + 20);
			cancelButton.Name = cancelButton.Text = "Cancel";
			cancelButton.Click += delegate { form.Close(); };
			form.AcceptButton = okButton;
			form.CancelButton = cancelButton;
			form.Controls.AddRange(new System.Windows.Forms.Control[] { okButton, cancelButton });
			form.ClientSize = new System.Drawing.Size(340, row * 26 + 55);
			form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			form.MaximizeBox = false;
			form.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		}

		/*
		 * The entries as numbers; an entry that is not one is refused with a message
		 */
		internal static bool Numbers(System.Windows.Forms.TextBox[] boxes, out int[] values, bool quiet)
		{
			// Parsing stops at the first failing entry, leaving later values at 0. With quiet set,
			// as while typing, no message box appears.
			values = new int[boxes.Length];
			for (int i = 0; i < boxes.Length; i++)
				if (!int.TryParse(boxes[i].Text, out values[i]))
				{
					if (!quiet)
					{
						MessageBox.Show(boxes[i].Name + " must be a number.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						boxes[i].Focus();
					}
					return false;
				}
			return true;
		}

		private void ShowBandwidth(Object sender, System.EventArgs e)
		{
			int[] v;
			configStr shown = currentConfig;
			if (Numbers(new System.Windows.Forms.TextBox[] { kfcntBox, refperiodBox, fpsBox }, out v, true))
				bandLabel.Text = "Bandwidth: " + bandNames[shown.SetVQuality((ushort)v[0], kfqualBox.Checked, v[1], v[2])];
		}

		private void OK(Object sender, System.EventArgs e)
		{
			int[] v;
			if (!Numbers(new System.Windows.Forms.TextBox[] { x0Box, y0Box, x1Box, y1Box, aPortBox, vPortBox,
					kfcntBox, refperiodBox, fpsBox }, out v, false))
				return;
			// FromLTRB takes corners, so X1 and Y1 are the right and bottom edges, not a width and
			// height.
			currentConfig.setArea(Rectangle.FromLTRB(v[0], v[1], v[2], v[3]));
			currentConfig.setNetwork(addressBox.Text, v[4], v[5]);
			currentConfig.devNum = (int)devNums[deviceBox.SelectedIndex];
			currentConfig.SetVQuality((ushort)v[6], kfqualBox.Checked, v[7], v[8]);
			Close();
		}
	}
}
