/*
 * A dialog for the client's address, ports and playout buffer, built with ServConfig's shared Row,
 * Buttons and Numbers helpers. OK writes to currentConfig only once every numeric entry parses.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ermes
{
	/*
	 * Client mode settings: network and playout buffer
	 */
	public class ClientConfig : System.Windows.Forms.Form
	{
		public configStr currentConfig;

		private System.Windows.Forms.TextBox addressBox, aPortBox, vPortBox, playoutBox;

		public ClientConfig(ref configStr config)
		{
			currentConfig = config;
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.addressBox = ServConfig.Row(this, "Address", currentConfig.ipAddress, 0);
			this.aPortBox = ServConfig.Row(this, "Audio port", currentConfig.aPort.ToString(), 1);
			this.vPortBox = ServConfig.Row(this, "Video port", currentConfig.vPort.ToString(), 2);
			this.playoutBox = ServConfig.Row(this, "Playout buffer (ms)", currentConfig.playoutBuffer.ToString(), 3);
			ServConfig.Buttons(this, 4, new System.EventHandler(this.OK));
			this.Text = "Ermes v1.0 Client settings";
		}

		private void OK(Object sender, System.EventArgs e)
		{
			int[] v;
			// Only the three numeric boxes are parsed; setNetwork gets the address text as typed.
			if (!ServConfig.Numbers(new System.Windows.Forms.TextBox[] { aPortBox, vPortBox, playoutBox }, out v, false))
				return;
			currentConfig.setNetwork(addressBox.Text, v[0], v[1]);
			currentConfig.playoutBuffer = v[2];
			Close();
		}
	}
}
