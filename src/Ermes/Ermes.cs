/*
 * Runs as a tray-only Windows Forms program that either captures a screen area with audio and
 * sends it (server mode) or receives and plays it (client mode). Everything is driven from the
 * notify icon's context menu. configStr holds the session settings. The form keeps one copy in
 * currentConfig, which the configuration dialogs replace when they close and which RunStart reads
 * to build the muxers or demuxers. Switching mode first stops the other mode's streams, and Start
 * and Stop are enabled in turn around each run.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;


using Mux;

namespace Ermes
{
	/// <summary>
	/// Settings for one session: mode, network target, capture area, audio parameters and video
	/// quality. As a struct it is copied on assignment, so the form only sees dialog edits because
	/// they are copied back.
	/// </summary>
	public struct configStr
	{
		/// <summary>
		/// Private, so it changes only through the constructor, setServerMode and setClientMode.
		/// </summary>
		private bool  serverMode;
	
		public  String ipAddress;
		public  int    aPort;
		public  int    vPort;
		
		public System.Drawing.Rectangle area;
		/// <summary>
		/// Starts at -1 from the constructor and is passed as-is to AudioMuxer and AudioDemuxer.
		/// </summary>
		public int devNum;
		public short audioSamples;
		public short audioBits;
		public uint blockAudioBuffer;
		/// <summary>
		/// Used only by the client side, where it is handed to AudioDemuxer.
		/// </summary>
		public int playoutBuffer;
		
		public bool kfqual;
		public ushort kfcnt;
		public int refperiod;
		public int fps;

	/// <summary>
	/// Fills every other field with defaults. With kfqual true, kfcnt 10 and refperiod 166,
	/// getBandW returns 1: 10 is not below 10 but is below 35, and 166 is not below 112.
	/// </summary>
	public configStr(bool mode, Rectangle narea, String nipAddress,
                           int aport, int vport)
	{
		serverMode=mode;
		area=narea;
		ipAddress=nipAddress;
		aPort=aport;
		vPort=vport;
		devNum=-1;
		audioSamples=22050;
		audioBits=16;
		blockAudioBuffer=20480;
		playoutBuffer=3000;
		kfqual=true;
		kfcnt=10;
		refperiod=166;
		fps=6;
	}
	
	public void setServerMode(){ serverMode=true; }
	public void setClientMode(){ serverMode=false; }
	
	public bool isServerMode()
	{
		return serverMode;
	}
	
	
	/// <summary>
	/// Stores the four video settings first, so the returned level always matches the stored
	/// values.
	/// </summary>
	public short SetVQuality(ushort kfcnt,bool kfqual,int refperiod,int fps)
	{		
		this.kfcnt=kfcnt;
		this.kfqual=kfqual;
		this.refperiod=refperiod;
		this.fps=fps;
		return getBandW();
	}
	
	/// <summary>
	/// Maps the video settings to a level from 0 to 3: fewer kfcnt and a shorter refperiod give a
	/// higher level. Examples: kfqual true, kfcnt 5, refperiod 100 gives 3; kfqual false, kfcnt 25,
	/// refperiod 150 gives 0. Each else binds to the nearest if that has none.
	/// </summary>
	public short getBandW()
	{		
		if(kfqual){
  		if(kfcnt<10) 
			if(refperiod<112) return 3;
			else return 2;
		else if(kfcnt<35)
			if(refperiod<112) return 2;
			else return 1;
		else{ 
			// Only the kfcnt of 35 or more branch uses 200 rather than 112 as its limit.
			if(refperiod<200) return 2;
			else return 0;
		}
	}
	else{
  		if(kfcnt<20) 
			if(refperiod<112) return 2;
			else return 1;
		else{ 
			if(refperiod<112) return 1;
			else return 0;
		}
	 }
	}
	
		
	public void setArea(Rectangle narea)
	{
		area=narea;
	}
	
	public string getX0()
	{
		return area.X.ToString();
	}
	
	public string getY0()
	{
		return area.Y.ToString();
	}
	
	/// <summary>
	/// Right edge is X+Width. A rectangle at 0,0 with width 1024 gives "1024".
	/// </summary>
	public string getX1()
	{
		return (area.X+area.Width).ToString();
	}
	
	public string getY1()
	{
		return (area.Y+area.Height).ToString();
	}
	
	/// <summary>
	/// Replaces the address and both ports together.
	/// </summary>
	public void setNetwork(string nipAddress, int aport, int vport)
	{
		ipAddress=nipAddress;
		aPort=aport;
		vPort=vport;
	}
	
}

	/// <summary>
	/// Invisible host form (opacity 0, minimized, disabled, not in the taskbar) that only owns the
	/// tray icon and its menu.
	/// </summary>
	public class Ermes : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;

		private System.Windows.Forms.NotifyIcon ErmesIcon;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem menuItem6;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem menuItem7;
		private System.Windows.Forms.MenuItem menuItem8;
		private System.Windows.Forms.MenuItem menuItem9;
		private System.Windows.Forms.MenuItem menuItem10;
		private System.Windows.Forms.MenuItem menuItem11;
		private System.Windows.Forms.MenuItem menuItem12;
		private System.Windows.Forms.MenuItem menuItem14;
		private System.Windows.Forms.MenuItem menuItem15;
		private System.Windows.Forms.MenuItem menuItem13;
		private System.Windows.Forms.MenuItem menuItem16;
		
		/// <summary>
		/// Thread running the current configuration dialog. The mode switches and Quit test it
		/// before acting.
		/// </summary>
		private Thread CfgThr;
		/// <summary>
		/// Blink timer, created only during a server run.
		/// </summary>
		private System.Threading.Timer timer0;
		private bool timerState=true;

		private Icon ico0, ico1, ico2;
		private configStr currentConfig;
		/*
		 *State variables
		 */
		private About abox;
		private Help hbox;
		private AudioMuxer aMuxer;
		private AudioDemuxer aDemuxer;
		private VideoMuxer vMuxer;
		private VideoDemuxer vDemuxer;

		[STAThread]
		static void Main() 
		{
			// Keeps the message loop going until the form is disposed by Quit.
			Application.Run(new Ermes());
		}

		public Ermes()
		{
			InitializeComponent();
			// The splash form is shown and its reference dropped without closing it here.
			LoadForm loadForm=new LoadForm();
			loadForm.Show();
			loadForm.BringToFront();
			loadForm=null;
			// Relative paths, so the working directory must contain the Graphics folder.
			ico0=new Icon("Graphics\\Running0.ico");
			ico1=new Icon("Graphics\\Running1.ico");
			ico2=new Icon("Graphics\\Ermes.ico");
         // Starts in client mode, capturing the whole primary screen. The address is in the IPv4
         // multicast range, with audio and video on separate ports. This matches the initial menu,
         // where the client-mode and server-configuration items are disabled.
         currentConfig=new configStr(false, Screen.PrimaryScreen.Bounds,
                                         "224.1.1.1", 1234, 1235);

		}
		/*
		 * Dispose
		 */
		protected override void Dispose( bool disposing )
		{
			if( disposing )
				if (components != null) 
					components.Dispose();
			base.Dispose( disposing );
		}
		
		
		/*
		 * Main windows interface and behaviour
		 */
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new 
				System.ComponentModel.ComponentResourceManager(typeof(Ermes));
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.menuItem8 = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			this.menuItem14 = new System.Windows.Forms.MenuItem();
			this.menuItem13 = new System.Windows.Forms.MenuItem();
			this.menuItem16 = new System.Windows.Forms.MenuItem();
			this.menuItem15 = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItem9 = new System.Windows.Forms.MenuItem();
			this.menuItem10 = new System.Windows.Forms.MenuItem();
			this.menuItem11 = new System.Windows.Forms.MenuItem();
			this.menuItem12 = new System.Windows.Forms.MenuItem();
			this.ErmesIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.SuspendLayout();
			// 
			// contextMenu1
			// 
			this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuItem5,
																						 this.menuItem6,
																						 this.menuItem14,
																						 this.menuItem15,
																						 this.menuItem1,
																						 this.menuItem2,
																						 this.menuItem3,
																						 this.menuItem4,
																						 this.menuItem11,
																						 this.menuItem12});
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 0;
			this.menuItem5.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuItem7,
																					   this.menuItem8});
			this.menuItem5.Text = "Ermes v1.0 Client...";
			// 
			// menuItem7
			// 
			this.menuItem7.Index = 0;
			this.menuItem7.Text = "About...";
			this.menuItem7.Click += new System.EventHandler(this.aboutBox);
			// 
			// menuItem8
			// 
			this.menuItem8.Index = 1;
			this.menuItem8.Text = "Help...";
			this.menuItem8.Click += new System.EventHandler(this.helpBox);
			// 
			// menuItem6
			// 
			this.menuItem6.Index = 1;
			this.menuItem6.Text = "-";
			// 
			// menuItem14
			// 
			this.menuItem14.Index = 2;
			this.menuItem14.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuItem13,
																					   this.menuItem16});
			this.menuItem14.Text = "Run...";
			// 
			// menuItem13
			// 
			this.menuItem13.Index = 0;
			this.menuItem13.Text = "Start";
			this.menuItem13.Click += new System.EventHandler(this.RunStart);
			// 
			// menuItem16
			// 
			this.menuItem16.Enabled = false;
			this.menuItem16.Index = 1;
			this.menuItem16.Text = "Stop";
			this.menuItem16.Click += new System.EventHandler(this.RunStop);
			// 
			// menuItem15
			// 
			this.menuItem15.Index = 3;
			this.menuItem15.Text = "-";
			// 
			// menuItem1
			// 
			this.menuItem1.Enabled = false;
			this.menuItem1.Index = 4;
			this.menuItem1.Text = "Set client mode";
			this.menuItem1.Click += new System.EventHandler(this.ClientMode);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 5;
			this.menuItem2.Text = "Set server mode";
			this.menuItem2.Click += new System.EventHandler(this.ServerMode);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 6;
			this.menuItem3.Text = "-";
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 7;
			this.menuItem4.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem9,
																					  this.menuItem10});
			this.menuItem4.Text = "Settings...";
			// 
			// menuItem9
			// 
			this.menuItem9.Enabled = false;
			this.menuItem9.Index = 0;
			this.menuItem9.Text = "Configure server mode";
			this.menuItem9.Click += new System.EventHandler(this.StartConfig);
			// 
			// menuItem10
			// 
			this.menuItem10.Index = 1;
			this.menuItem10.Text = "Configure client mode";
			this.menuItem10.Click += new System.EventHandler(this.StartConfig);
			// 
			// menuItem11
			// 
			this.menuItem11.Index = 8;
			this.menuItem11.Text = "-";
			// 
			// menuItem12
			// 
			this.menuItem12.Index = 9;
			this.menuItem12.Text = "Quit";
			this.menuItem12.Click += new System.EventHandler(this.Quit);
			// 
			// ErmesIcon
			// 
			this.ErmesIcon.ContextMenu = this.contextMenu1;
			this.ErmesIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("ErmesIcon.Icon")));
			this.ErmesIcon.Text = "Ermes v1.0\nClient mode";
			this.ErmesIcon.Visible = true;
			this.ErmesIcon.DoubleClick += new System.EventHandler(this.StartConfig);
			// 
			// Ermes
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(104, 171);
			this.ContextMenu = this.contextMenu1;
			this.ControlBox = false;
			this.Enabled = false;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "Ermes";
			this.Opacity = 0;
			this.ShowInTaskbar = false;
			this.Text = "Server";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.ResumeLayout(false);

		}
		/*
		 * Exec StartConfig subroutine as a filiation
		 */
		private void ExecServConfig()
		{
			// The dialog gets the settings by ref and runs its own message loop on this thread.
			// Its copy is read back only after Application.Run returns, when the dialog has
			// closed.
			ServConfig newConfigServ=new ServConfig(ref currentConfig);
			Application.Run(newConfigServ);
			currentConfig=newConfigServ.currentConfig;
			newConfigServ=null;
		}
		private void ExecClientConfig()
		{
			ClientConfig newConfigClient=new ClientConfig(ref currentConfig);
			Application.Run(newConfigClient);
			currentConfig=newConfigClient.currentConfig;
			newConfigClient=null;
		}
		/*
		 *Taskbar icon blinking function
		 */
		private void BlinkIcon(object sender) 
		{
	  		// Runs on a thread-pool thread every 667 ms and alternates between ico0 and ico1.
	  		if (timerState) { 
				ErmesIcon.Icon=ico0;
				timerState=false;
	   		}
	   		else {
				ErmesIcon.Icon=ico1;
				timerState =true;
	   		}
		}
		/*
		 * Config-Configserver menu actions
		 */
		private void StartConfig(Object sender, System.EventArgs e) 
		{
			// The dialog is chosen by the current mode. Join blocks the UI thread until the dialog
			// closes, so currentConfig is already updated when the handler returns.
			if(currentConfig.isServerMode()){		
				CfgThr=new Thread(new ThreadStart(ExecServConfig));
				CfgThr.Start();
			}
			else{
				CfgThr=new Thread(new ThreadStart(ExecClientConfig));
				CfgThr.Start();
			}
			CfgThr.Join();		
		}
		/*
		 * Info menu actions
		 */
		private void aboutBox(Object sender, System.EventArgs e)
		{ 
			abox=new About();
			abox.Show();
		}
		private void helpBox(Object sender, System.EventArgs e)
		{ 
			hbox=new Help();
			hbox.Show();
		}
		/*
		 * Server-client mode actions
		 */
		private void ServerMode(Object sender, System.EventArgs e)
		{
			// Switching is refused while a dialog thread is alive. Otherwise the thread has
			// finished, and Join returns at once.
			if(CfgThr!=null){
				if(CfgThr.IsAlive){	
			  		MessageBox.Show("Please close the configuration panel before switching mode.","",MessageBoxButtons.OK,MessageBoxIcon.Warning);
			  		return;
				}else{
			  		CfgThr.Join();
				}
	   		}  
			// Stops any client streams before leaving client mode.
			ClientStop();
	  		currentConfig.setServerMode();
			//Manage menu items
	  		menuItem1.Enabled=true;
	  		menuItem2.Enabled=false;
			menuItem9.Enabled=true;
	  		menuItem10.Enabled=false;
			//Taskbar changes
	  		ErmesIcon.Text="Ermes v1.0\nServer mode";
	  		menuItem5.Text="Ermes v1.0 Server...";
	  		// ico1 marks server mode and ico2 marks client mode.
	  		ErmesIcon.Icon=ico1;
		}
		private void ClientMode(Object sender, System.EventArgs e)
		{
			if(CfgThr!=null){
				if(CfgThr.IsAlive){	
			  		MessageBox.Show("Please close the configuration panel before switching mode.","",MessageBoxButtons.OK,MessageBoxIcon.Warning);
			  		return;
				}else{
			  		CfgThr.Join();
				}
	   		}  
			ServerStop();
  			currentConfig.setClientMode();	
	  		menuItem2.Enabled=true;
	  		menuItem1.Enabled=false;
			menuItem9.Enabled=false;
	  		menuItem10.Enabled=true;
	  		ErmesIcon.Text="Ermes v1.0\nClient mode";
	  		menuItem5.Text="Ermes v1.0 Client...";
	  		ErmesIcon.Icon=ico2;
		}
		/*
		 * Run menu subroutines
		 */		
		private void RunStart(Object sender, System.EventArgs e)
		{
			TimerCallback timerDelegate;
			
			if(currentConfig.isServerMode())
			{
  	        		menuItem13.Enabled=false;
		         	menuItem16.Enabled=true;
				ErmesIcon.Text="Ermes v1.0\nServer mode\nNow capturing...";
		        	timerDelegate=new System.Threading.TimerCallback(BlinkIcon);
      			        // Created before the muxers, so a failure path through RunStop still
      			        // disposes it.
      			        timer0=new System.Threading.Timer(timerDelegate,null,0,667);
					
				try{
					// If AudioMuxer throws, vMuxer is never created; ServerStop releases only what
					// exists.
					aMuxer=new AudioMuxer(currentConfig.area,currentConfig.ipAddress,currentConfig.aPort,currentConfig.devNum,currentConfig.audioSamples,currentConfig.audioBits,currentConfig.blockAudioBuffer);
					vMuxer=new VideoMuxer(currentConfig.area, currentConfig.kfqual,currentConfig.kfcnt,currentConfig.refperiod,currentConfig.ipAddress,currentConfig.vPort);
				}catch(Exception ex){
			  		MessageBox.Show("An error occurred while encoding or sending data.\n"+ ex.Message,"",MessageBoxButtons.OK,MessageBoxIcon.Error);
			  		RunStop(this,null);
				}
			}	
			else
			{
	          	menuItem13.Enabled=false;
		       	menuItem16.Enabled=true;
				ErmesIcon.Text="Ermes v1.0\nClient mode\nNow playing...";
				// One queue is shared by both demuxers, linking the audio and video receivers.
				Queue buffer=new Queue(4,1);
				try{
					aDemuxer=new AudioDemuxer(buffer, currentConfig.ipAddress,currentConfig.aPort,currentConfig.devNum,currentConfig.audioSamples,currentConfig.audioBits, currentConfig.playoutBuffer);
		        		vDemuxer=new VideoDemuxer(buffer, currentConfig.ipAddress,currentConfig.vPort);
				}catch(Exception ex){
			  		MessageBox.Show("Problem in receiving or decoding data.\n"+ ex.ToString(),"",MessageBoxButtons.OK,MessageBoxIcon.Error);
			  		RunStop(this,null);
				}
			}
		}
		private void RunStop(Object sender, System.EventArgs e)
		{
			if(currentConfig.isServerMode()){ 
		    		ServerStop(); 
			}
			else{
				ClientStop();
			}
		}
		/// <summary>
		/// Each resource is null-checked, released, then nulled. This lets ClientMode call it when
		/// nothing is running, and repeated calls do nothing.
		/// </summary>
		private void ServerStop()
		{
			if(aMuxer!=null){
		    		aMuxer.AudioInStop();
		    		aMuxer=null;
			}
			if(timer0!=null){
		    		timer0.Dispose();
		    		timer0=null;
			}
			if(vMuxer!=null) {
		    		vMuxer.Stop();
		    		vMuxer=null;
			}
			// Restores the steady server icon after blinking.
			ErmesIcon.Icon=ico1;
			ErmesIcon.Text="Ermes v1.0\nServer mode";
			menuItem13.Enabled=true;
			menuItem16.Enabled=false;
		}
		private void ClientStop()
		{
			if(aDemuxer!=null){
		   		aDemuxer.Stop();
	           		aDemuxer=null;
			}
			if(vDemuxer!=null){
		    		vDemuxer.Stop();
		        	vDemuxer=null;	
		    	}
			ErmesIcon.Icon=ico2;
			ErmesIcon.Text="Ermes v1.0\nClient mode";
			menuItem13.Enabled=true;
			menuItem16.Enabled=false;
		}
		
		/*
		 * Quit menu subroutine
		 */
		private void Quit(Object sender, System.EventArgs e)
		{
			// Streams are stopped before the dialog check, so even when Quit then refuses, the run
			// has already ended.
			if(currentConfig.isServerMode()) ServerStop(); else ClientStop();
			if(CfgThr!=null){
				if(CfgThr.IsAlive){	
		    			MessageBox.Show("Please close the settings panel before quitting.","",MessageBoxButtons.OK,MessageBoxIcon.Warning);
					return;
				}else{
					CfgThr.Join();
		    		}
			}
			abox=null;
			hbox=null;
			// The tray icon is disposed directly. base.Dispose then closes the form, which ends
			// Application.Run in Main.
			ErmesIcon.Dispose(); // Mono's NotifyIcon does not join components
			base.Dispose();
		}
	}
}
