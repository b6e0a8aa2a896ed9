/*
 * A WinForms window listens for UDP multicast datagrams on a background thread and records each
 * one in two places: a text queue and a per-second hit counter array. A one-second statistic timer
 * advances a sweep cursor through the counters and repaints a scrolling line chart. A navigate
 * timer on the UI thread dequeues one message at a time and parses it into user, client IP, server
 * and ASPX fields. It shows those fields and adds new values to the filter combo boxes. It opens
 * the message in the embedded browser when all four filters match and the message is an http or
 * https URL. The filter lists are loaded from text files at startup and written back when the form
 * closes.
 */
namespace SyvoVik {
    using System;
    using System.Drawing;
    using System.Threading;
    using System.Collections;
    using System.ComponentModel;
    using System.Windows.Forms;
    using SHDocVw;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Net;
    using System.Net.Sockets;
    using System.Net.NetworkInformation;
    using System.IO;
    public class frmMonitor : System.Windows.Forms.Form {
        /// <summary>
        /// Spacing in pixels between the green grid lines drawn in pnlGrid_Paint, horizontally and
        /// vertically.
        /// </summary>
        private const float mDeltaX = 10f;
        private const float mDeltaY = 10f;
        private AxSHDocVw.AxWebBrowser axWebBrowser1;
        
        //UDP members
        private int mPORT =  8324;
        /// <summary>
        /// Bound to mPORT in the constructor and shared by Listener for receiving and by
        /// SendCloseCommand for sending.
        /// </summary>
        private UdpClient mUDPClient;
         
        //UDP State
        private bool m_Done =  false;

        // entry point for thread
        private Thread mListnerThread;                 
       
        //UDP Multicast Group address
        private IPAddress mGroupAddress;
        
        /// <summary>
        /// Raised from the listener thread, so its handler Data_Arrived runs off the UI thread and
        /// must only touch the locked collections.
        /// </summary>
        private event EventHandler OnDataArrived ;
        private System.Windows.Forms.ListBox lstConsole;
        /// <summary>
        /// Raw message strings passed from the listener thread to tmrNavigate_Tick; every access is
        /// under lock on the queue itself.
        /// </summary>
        private System.Collections.Queue mHtmlQueue = new System.Collections.Queue();
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.Label lblUser;
        private System.Windows.Forms.Label lblClientIP;
        private System.Windows.Forms.Label lblASPX;
        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.Panel pnlGrid;
        private System.Windows.Forms.GroupBox gbStatistic;
        private System.Windows.Forms.GroupBox gbMonitor;
        private System.Windows.Forms.Timer tmrStatistic;
        private System.Windows.Forms.TabPage tabMonitor;
        private System.Windows.Forms.TabPage tabConsole;
        private System.Windows.Forms.TabPage tabMonitorSetting;
        private System.Windows.Forms.GroupBox gbMonitorSetting;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.ComboBox cmbServer;
        private System.Windows.Forms.ComboBox cmbUser;
        private System.Windows.Forms.ComboBox cmbClientIP;
        private System.Windows.Forms.ComboBox cmbASPX;
        private System.Windows.Forms.Label lblMonitorOn;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Timer tmrNavigate;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Horizontal pixels per chart sample: sample i is plotted at x = i * 2.
        /// </summary>
        int mnTimeInterval =  2;
        /// <summary>
        /// One hit counter per chart sample, indexed by mnIndex and guarded by lock on the list;
        /// each received message adds 2 to the current slot.
        /// </summary>
        internal ArrayList mGridData = new ArrayList();
        internal int mnIndex =  0;
        /// <summary>
        /// Number of samples that fit across the panel; it sets where the sweep wraps back to zero.
        /// </summary>
        int mnMaxEntries =  0;
        /// <summary>
        /// Set once the sweep has wrapped, so paint also draws the older samples to the right of
        /// the cursor.
        /// </summary>
        bool mbTurnOver =  false;
        /// <summary>
        /// Active filters in the order server, client IP, user, ASPX; "All" disables that filter.
        /// </summary>
        string[] mMonitorOn = new string[] {"All", "All", "All", "All"};

        public frmMonitor() {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Fills the counter list with zeros from the primary screen width; for example, a
            // 1920-pixel-wide screen gives 1920 / 2 + 1 = 961 entries.
            for (int i =  0; (i <= (Screen.PrimaryScreen.Bounds.Width / mnTimeInterval)); i++) {
                mGridData.Add(0);
            }
            // With the designer panel width of 408, this gives 204 samples.
            mnMaxEntries = (this.pnlGrid.ClientRectangle.Width / mnTimeInterval);

            //Load Server List
            if (File.Exists("monitor_on_server.txt")) {
                // Each line of the file becomes one combo item; the four list files are read the
                // same way.
                FileStream fsServer = new FileStream("monitor_on_server.txt", FileMode.OpenOrCreate, System.IO.FileAccess.Read);
                StreamReader sr = new StreamReader(fsServer);
                string s =  "";
                while ((s = sr.ReadLine()) != null) {
                    cmbServer.Items.Add(s);
                }
                fsServer.Close();
            }
            // Guarantees an "All" entry exists whether or not the file had one, so selecting it
            // below succeeds and the matching filter starts disabled.
            if (cmbServer.FindStringExact("All") == -1)
                cmbServer.Items.Add("All");
            this.cmbServer.SelectedItem = "All";

            //Load Client IP List
            if (File.Exists("monitor_on_clientip.txt")) {
                FileStream fsClientIP = new FileStream("monitor_on_clientip.txt", FileMode.OpenOrCreate, System.IO.FileAccess.Read);
                StreamReader sr = new StreamReader(fsClientIP);
                string s =  "";
                while ((s = sr.ReadLine()) != null) {
                    cmbClientIP.Items.Add(s);
                }
                fsClientIP.Close();
            }
            if (cmbClientIP.FindStringExact("All") == -1)
                cmbClientIP.Items.Add("All");
            this.cmbClientIP.SelectedItem = "All";

            //Load User List
            if (File.Exists("monitor_on_user.txt")) {
                FileStream fsUser = new FileStream("monitor_on_user.txt", FileMode.OpenOrCreate, System.IO.FileAccess.Read);
                StreamReader sr = new StreamReader(fsUser);
                string s =  "";
                while ((s = sr.ReadLine()) != null) {
                    cmbUser.Items.Add(s);
                }
                fsUser.Close();
            }
            if (cmbUser.FindStringExact("All") == -1)
                cmbUser.Items.Add("All");
            this.cmbUser.SelectedItem = "All";

            //Load ASPX List
            if (File.Exists("monitor_on_aspx.txt")) {
                FileStream fsASPX = new FileStream("monitor_on_aspx.txt", FileMode.OpenOrCreate, System.IO.FileAccess.Read);
                StreamReader sr = new StreamReader(fsASPX);
                string s =  "";
                while ((s = sr.ReadLine()) != null) {
                    cmbASPX.Items.Add(s);
                }
                fsASPX.Close();
            }
            if (cmbASPX.FindStringExact("All") == -1)
                cmbASPX.Items.Add("All");
            this.cmbASPX.SelectedItem = "All";

            // Subscribed before the listener thread starts, because Listener invokes OnDataArrived
            // without a null check.
            OnDataArrived += new EventHandler(Data_Arrived);

            // Create a multicast sender/listener 
            mUDPClient = new UdpClient(mPORT);

            //Initialize the multicast address group and join the group.
            mGroupAddress = System.Net.IPAddress.Parse("224.0.0.1");
            mUDPClient.JoinMulticastGroup(mGroupAddress);
            //listen using another thread 
            mListnerThread = new Thread(new ThreadStart(Listener));
            // Started last, after the client has joined the group and the event has a handler.
            mListnerThread.Start();
        }

        //Clean up any resources being used.
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmMonitor));
            this.axWebBrowser1 = new AxSHDocVw.AxWebBrowser();
            this.btnExit = new System.Windows.Forms.Button();
            this.lstConsole = new System.Windows.Forms.ListBox();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabMonitor = new System.Windows.Forms.TabPage();
            this.gbMonitor = new System.Windows.Forms.GroupBox();
            this.label9 = new System.Windows.Forms.Label();
            this.lblMonitorOn = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.lblUser = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.lblASPX = new System.Windows.Forms.Label();
            this.lblServer = new System.Windows.Forms.Label();
            this.lblClientIP = new System.Windows.Forms.Label();
            this.gbStatistic = new System.Windows.Forms.GroupBox();
            this.pnlGrid = new System.Windows.Forms.Panel();
            this.tabMonitorSetting = new System.Windows.Forms.TabPage();
            this.gbMonitorSetting = new System.Windows.Forms.GroupBox();
            this.cmbASPX = new System.Windows.Forms.ComboBox();
            this.cmbClientIP = new System.Windows.Forms.ComboBox();
            this.cmbUser = new System.Windows.Forms.ComboBox();
            this.cmbServer = new System.Windows.Forms.ComboBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.tabConsole = new System.Windows.Forms.TabPage();
            this.tmrStatistic = new System.Windows.Forms.Timer(this.components);
            this.tmrNavigate = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.axWebBrowser1)).BeginInit();
            this.tabControl1.SuspendLayout();
            this.tabMonitor.SuspendLayout();
            this.gbMonitor.SuspendLayout();
            this.gbStatistic.SuspendLayout();
            this.tabMonitorSetting.SuspendLayout();
            this.gbMonitorSetting.SuspendLayout();
            this.tabConsole.SuspendLayout();
            this.SuspendLayout();
            // 
            // axWebBrowser1
            // 
            this.axWebBrowser1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.axWebBrowser1.ContainingControl = this;
            this.axWebBrowser1.Enabled = true;
            this.axWebBrowser1.Location = new System.Drawing.Point(8, 99);
            this.axWebBrowser1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axWebBrowser1.OcxState")));
            this.axWebBrowser1.Size = new System.Drawing.Size(528, 221);
            this.axWebBrowser1.TabIndex = 0;
            this.axWebBrowser1.NavigateComplete2 += new AxSHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler(this.axWebBrowser1_NavigateComplete2);
            // 
            // btnExit
            // 
            this.btnExit.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.btnExit.Location = new System.Drawing.Point(440, 20);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(80, 24);
            this.btnExit.TabIndex = 1;
            this.btnExit.Text = "&Exit";
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // lstConsole
            // 
            this.lstConsole.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstConsole.BackColor = System.Drawing.Color.Black;
            this.lstConsole.ColumnWidth = 100;
            this.lstConsole.ForeColor = System.Drawing.Color.Lime;
            this.lstConsole.HorizontalScrollbar = true;
            this.lstConsole.ItemHeight = 16;
            this.lstConsole.Location = new System.Drawing.Point(8, 8);
            this.lstConsole.Name = "lstConsole";
            this.lstConsole.ScrollAlwaysVisible = true;
            this.lstConsole.Size = new System.Drawing.Size(544, 424);
            this.lstConsole.TabIndex = 2;
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Controls.Add(this.tabMonitor);
            this.tabControl1.Controls.Add(this.tabMonitorSetting);
            this.tabControl1.Controls.Add(this.tabConsole);
            this.tabControl1.Location = new System.Drawing.Point(8, 8);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(568, 464);
            this.tabControl1.TabIndex = 4;
            // 
            // tabMonitor
            // 
            this.tabMonitor.Controls.Add(this.gbMonitor);
            this.tabMonitor.Controls.Add(this.gbStatistic);
            this.tabMonitor.Location = new System.Drawing.Point(4, 25);
            this.tabMonitor.Name = "tabMonitor";
            this.tabMonitor.Size = new System.Drawing.Size(560, 435);
            this.tabMonitor.TabIndex = 0;
            this.tabMonitor.Text = "Monitor";
            // 
            // gbMonitor
            // 
            this.gbMonitor.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gbMonitor.Controls.Add(this.label9);
            this.gbMonitor.Controls.Add(this.lblMonitorOn);
            this.gbMonitor.Controls.Add(this.axWebBrowser1);
            this.gbMonitor.Controls.Add(this.label1);
            this.gbMonitor.Controls.Add(this.lblUser);
            this.gbMonitor.Controls.Add(this.label4);
            this.gbMonitor.Controls.Add(this.label3);
            this.gbMonitor.Controls.Add(this.label2);
            this.gbMonitor.Controls.Add(this.lblASPX);
            this.gbMonitor.Controls.Add(this.lblServer);
            this.gbMonitor.Controls.Add(this.lblClientIP);
            this.gbMonitor.Location = new System.Drawing.Point(8, 104);
            this.gbMonitor.Name = "gbMonitor";
            this.gbMonitor.Size = new System.Drawing.Size(544, 328);
            this.gbMonitor.TabIndex = 11;
            this.gbMonitor.TabStop = false;
            this.gbMonitor.Text = "Monitor";
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(16, 72);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(64, 23);
            this.label9.TabIndex = 11;
            this.label9.Text = "Monitor:";
            // 
            // lblMonitorOn
            // 
            this.lblMonitorOn.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblMonitorOn.ForeColor = System.Drawing.Color.Blue;
            this.lblMonitorOn.Location = new System.Drawing.Point(88, 75);
            this.lblMonitorOn.Name = "lblMonitorOn";
            this.lblMonitorOn.Size = new System.Drawing.Size(440, 23);
            this.lblMonitorOn.TabIndex = 10;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(56, 23);
            this.label1.TabIndex = 2;
            this.label1.Text = "Server:";
            // 
            // lblUser
            // 
            this.lblUser.ForeColor = System.Drawing.Color.Blue;
            this.lblUser.Location = new System.Drawing.Point(72, 48);
            this.lblUser.Name = "lblUser";
            this.lblUser.Size = new System.Drawing.Size(168, 23);
            this.lblUser.TabIndex = 7;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(248, 48);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(56, 23);
            this.label4.TabIndex = 5;
            this.label4.Text = "ASPX:";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(240, 24);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(72, 23);
            this.label3.TabIndex = 4;
            this.label3.Text = "Client IP:";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(16, 48);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(48, 23);
            this.label2.TabIndex = 3;
            this.label2.Text = "User:";
            // 
            // lblASPX
            // 
            this.lblASPX.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblASPX.ForeColor = System.Drawing.Color.Blue;
            this.lblASPX.Location = new System.Drawing.Point(312, 51);
            this.lblASPX.Name = "lblASPX";
            this.lblASPX.Size = new System.Drawing.Size(216, 20);
            this.lblASPX.TabIndex = 9;
            // 
            // lblServer
            // 
            this.lblServer.ForeColor = System.Drawing.Color.Blue;
            this.lblServer.Location = new System.Drawing.Point(72, 24);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(168, 23);
            this.lblServer.TabIndex = 6;
            // 
            // lblClientIP
            // 
            this.lblClientIP.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblClientIP.ForeColor = System.Drawing.Color.Blue;
            this.lblClientIP.Location = new System.Drawing.Point(312, 27);
            this.lblClientIP.Name = "lblClientIP";
            this.lblClientIP.Size = new System.Drawing.Size(216, 23);
            this.lblClientIP.TabIndex = 8;
            // 
            // gbStatistic
            // 
            this.gbStatistic.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gbStatistic.Controls.Add(this.pnlGrid);
            this.gbStatistic.Controls.Add(this.btnExit);
            this.gbStatistic.Location = new System.Drawing.Point(8, 8);
            this.gbStatistic.Name = "gbStatistic";
            this.gbStatistic.Size = new System.Drawing.Size(536, 88);
            this.gbStatistic.TabIndex = 10;
            this.gbStatistic.TabStop = false;
            this.gbStatistic.Text = "Statistic";
            // 
            // pnlGrid
            // 
            this.pnlGrid.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlGrid.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
            this.pnlGrid.Location = new System.Drawing.Point(8, 20);
            this.pnlGrid.Name = "pnlGrid";
            this.pnlGrid.Size = new System.Drawing.Size(408, 60);
            this.pnlGrid.TabIndex = 3;
            this.pnlGrid.Resize += new System.EventHandler(this.pnlGrid_Resize);
            this.pnlGrid.Paint += new System.Windows.Forms.PaintEventHandler(this.pnlGrid_Paint);
            // 
            // tabMonitorSetting
            // 
            this.tabMonitorSetting.Controls.Add(this.gbMonitorSetting);
            this.tabMonitorSetting.Location = new System.Drawing.Point(4, 25);
            this.tabMonitorSetting.Name = "tabMonitorSetting";
            this.tabMonitorSetting.Size = new System.Drawing.Size(560, 435);
            this.tabMonitorSetting.TabIndex = 2;
            this.tabMonitorSetting.Text = "Monitor Setting";
            // 
            // gbMonitorSetting
            // 
            this.gbMonitorSetting.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gbMonitorSetting.Controls.Add(this.cmbASPX);
            this.gbMonitorSetting.Controls.Add(this.cmbClientIP);
            this.gbMonitorSetting.Controls.Add(this.cmbUser);
            this.gbMonitorSetting.Controls.Add(this.cmbServer);
            this.gbMonitorSetting.Controls.Add(this.label8);
            this.gbMonitorSetting.Controls.Add(this.label7);
            this.gbMonitorSetting.Controls.Add(this.label6);
            this.gbMonitorSetting.Controls.Add(this.label5);
            this.gbMonitorSetting.Location = new System.Drawing.Point(8, 16);
            this.gbMonitorSetting.Name = "gbMonitorSetting";
            this.gbMonitorSetting.Size = new System.Drawing.Size(544, 160);
            this.gbMonitorSetting.TabIndex = 0;
            this.gbMonitorSetting.TabStop = false;
            this.gbMonitorSetting.Text = "Monitoring On";
            // 
            // cmbASPX
            // 
            this.cmbASPX.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbASPX.ForeColor = System.Drawing.Color.Blue;
            this.cmbASPX.Location = new System.Drawing.Point(128, 120);
            this.cmbASPX.Name = "cmbASPX";
            this.cmbASPX.Size = new System.Drawing.Size(400, 24);
            this.cmbASPX.Sorted = true;
            this.cmbASPX.TabIndex = 7;
            this.cmbASPX.Text = "All";
            this.cmbASPX.SelectedIndexChanged += new System.EventHandler(this.cmbASPX_SelectedIndexChanged);
            // 
            // cmbClientIP
            // 
            this.cmbClientIP.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbClientIP.ForeColor = System.Drawing.Color.Blue;
            this.cmbClientIP.Location = new System.Drawing.Point(128, 56);
            this.cmbClientIP.Name = "cmbClientIP";
            this.cmbClientIP.Size = new System.Drawing.Size(400, 24);
            this.cmbClientIP.Sorted = true;
            this.cmbClientIP.TabIndex = 6;
            this.cmbClientIP.Text = "All";
            this.cmbClientIP.SelectedIndexChanged += new System.EventHandler(this.cmbClientIP_SelectedIndexChanged);
            // 
            // cmbUser
            // 
            this.cmbUser.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbUser.ForeColor = System.Drawing.Color.Blue;
            this.cmbUser.Location = new System.Drawing.Point(128, 88);
            this.cmbUser.Name = "cmbUser";
            this.cmbUser.Size = new System.Drawing.Size(400, 24);
            this.cmbUser.Sorted = true;
            this.cmbUser.TabIndex = 5;
            this.cmbUser.Text = "All";
            this.cmbUser.SelectedIndexChanged += new System.EventHandler(this.cmbUser_SelectedIndexChanged);
            // 
            // cmbServer
            // 
            this.cmbServer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbServer.ForeColor = System.Drawing.Color.Blue;
            this.cmbServer.Location = new System.Drawing.Point(128, 24);
            this.cmbServer.Name = "cmbServer";
            this.cmbServer.Size = new System.Drawing.Size(400, 24);
            this.cmbServer.Sorted = true;
            this.cmbServer.TabIndex = 4;
            this.cmbServer.Text = "All";
            this.cmbServer.SelectedIndexChanged += new System.EventHandler(this.cmbServer_SelectedIndexChanged);
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(24, 120);
            this.label8.Name = "label8";
            this.label8.TabIndex = 3;
            this.label8.Text = "ASPX:";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(24, 88);
            this.label7.Name = "label7";
            this.label7.TabIndex = 2;
            this.label7.Text = "User:";
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(24, 56);
            this.label6.Name = "label6";
            this.label6.TabIndex = 1;
            this.label6.Text = "Client IP:";
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(24, 24);
            this.label5.Name = "label5";
            this.label5.TabIndex = 0;
            this.label5.Text = "Server:";
            // 
            // tabConsole
            // 
            this.tabConsole.Controls.Add(this.lstConsole);
            this.tabConsole.Location = new System.Drawing.Point(4, 21);
            this.tabConsole.Name = "tabConsole";
            this.tabConsole.Size = new System.Drawing.Size(560, 439);
            this.tabConsole.TabIndex = 1;
            this.tabConsole.Text = "Console";
            // 
            // tmrStatistic
            // 
            this.tmrStatistic.Enabled = true;
            this.tmrStatistic.Interval = 1000;
            this.tmrStatistic.Tick += new System.EventHandler(this.tmrStatistic_Tick);
            // 
            // tmrNavigate
            // 
            this.tmrNavigate.Interval = 1000;
            this.tmrNavigate.Tick += new System.EventHandler(this.tmrNavigate_Tick);
            // 
            // frmMonitor
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(7, 16);
            this.ClientSize = new System.Drawing.Size(584, 477);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.tabControl1});
            this.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmMonitor";
            this.Text = "ASPNET Monitor";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.frmMonitor_Closing);
            this.Activated += new System.EventHandler(this.frmMonitor_Activated);
            ((System.ComponentModel.ISupportInitialize)(this.axWebBrowser1)).EndInit();
            this.tabControl1.ResumeLayout(false);
            this.tabMonitor.ResumeLayout(false);
            this.gbMonitor.ResumeLayout(false);
            this.gbStatistic.ResumeLayout(false);
            this.tabMonitorSetting.ResumeLayout(false);
            this.gbMonitorSetting.ResumeLayout(false);
            this.tabConsole.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// The embedded ActiveX browser and WinForms need a single-threaded apartment on the UI
        /// thread.
        /// </summary>
        [STAThread()]
        private static void Main() {
            Application.Run(new frmMonitor());
        }

        private void ErrorHandler(string ErrorDescription) {
            MessageBox.Show(ErrorDescription);
        }
    
        /// <summary>
        /// Prepends a timestamp and adds each non-empty line of the text to the top of the console
        /// list, newest first.
        /// </summary>
        private void ConsoleWrite(string strInput) {
            // When called from the listener thread after the window handle exists, it re-posts
            // itself to the UI thread and returns.
            if (IsHandleCreated && InvokeRequired) {
                BeginInvoke(new Action<string>(ConsoleWrite), strInput);
                return;
            }
            // Once the console holds more than 100 lines, it is emptied completely rather than
            // trimmed.
            if (lstConsole.Items.Count >  100) {
                lstConsole.Items.Clear();
            }
            strInput = ("[" 
                        + (DateTime.Now.ToString("HH:mm:ss", null) + ("]" + strInput)));
            // Only the first line carries the timestamp, and because each line is inserted at
            // index 0, "a\nb" shows b above "[12:00:00]a".
            foreach (string line in strInput.Split('\n')) {
                if (line != "") {
                    lstConsole.Items.Insert(0, line);
                }
            }
        }

        /// <summary>
        /// Runs on mListnerThread, receiving datagrams until it sees this host's close message or
        /// Receive throws. Any exception ends the loop and is shown in a message box.
        /// </summary>
        private void Listener() {
            try {
                ConsoleWrite("Listener Started ...");
                while ((m_Done == false)) {
                    //blocks until a message returns on this endpoint 
                    IPEndPoint ipRemoteEndpoint = null;
                    // The payload is decoded as ASCII, so bytes above 127 do not survive.
                    Byte[] receiveBytes = mUDPClient.Receive(ref ipRemoteEndpoint);
                    //convert the byte data returned back to a string.
                    string msg = System.Text.Encoding.ASCII.GetString(receiveBytes);
                    
                    //check for our termination mesage before we display
                    if ((msg.Trim().ToUpper() == (Dns.GetHostName().Trim().ToUpper() + "@CLOSE"))) {
                        break;
                    }
                    else {
                        // Each message other than the close text is handed to Data_Arrived through
                        // the event, still on this thread.
                        OnDataArrived(this, new DataArrivedEventArgs(msg));
                    }
                }
                //if we get here we are supposed to shut down
                mUDPClient.DropMulticastGroup(mGroupAddress);
                ConsoleWrite("Listener thread finished...");
            }
            catch (System.Exception err) {
                ErrorHandler(err.ToString());
            }
    
        }

        /// <summary>
        /// Queues the message text for the navigate timer and bumps the current chart sample by 2
        /// pixels of height.
        /// </summary>
        protected void Data_Arrived(object sender, EventArgs e) {
            lock (mHtmlQueue) {
                mHtmlQueue.Enqueue(((DataArrivedEventArgs)e).Data);
            }
            lock (mGridData) {
                // mnIndex is read under the same lock that tmrStatistic_Tick holds while advancing
                // it, so the hit lands in a consistent slot.
                mGridData[mnIndex] = ((int)(mGridData[mnIndex]) + 2);
            }
        }

        /// <summary>
        /// Runs on the UI thread from tmrNavigate_Tick; any parse failure is caught and shown
        /// rather than stopping the timer loop.
        /// </summary>
        private void ProcessData(string strData) {
            try {
                // Takes the text after the first "ASPNETCAPTURELOG/" marker and URL-decodes it
                // twice. A message without the marker throws IndexOutOfRange and goes to
                // ErrorHandler.
                string strHtml = HttpUtility.UrlDecode(HttpUtility.UrlDecode(Regex.Split(strData, "ASPNETCAPTURELOG/")[1]));
                // Fields are separated by "<%!%>"; field 0 is ignored, and 1 to 4 are user, client
                // IP, server and ASPX, so fewer than five parts throws.
                string[] fields = Regex.Split(strHtml, "<%!%>");
                lblUser.Text = fields[1];
                lblClientIP.Text = fields[2];
                lblServer.Text = fields[3];
                lblASPX.Text = fields[4];

                ConsoleWrite(string.Format("Client IP:{0}\n{1}", this.lblClientIP.Text, strData));

                // New non-blank values join the filter lists, and SaveMonitorSetting persists them
                // on close.
                if (cmbServer.FindStringExact(lblServer.Text) == -1 &&  lblServer.Text.Trim() != "")
                    cmbServer.Items.Add(lblServer.Text);
                if (cmbClientIP.FindStringExact(lblClientIP.Text) == -1 && lblClientIP.Text.Trim() != "")
                    this.cmbClientIP.Items.Add(lblClientIP.Text);
                if (cmbUser.FindStringExact(lblUser.Text) == -1 && lblUser.Text.Trim() != "")
                    cmbUser.Items.Add(lblUser.Text);
                if (cmbASPX.FindStringExact(lblASPX.Text) == -1 && lblASPX.Text.Trim() != "")
                    cmbASPX.Items.Add(lblASPX.Text);

                // navigate
                object empty = "";
                // Each filter either is "All" or must equal the field exactly; for example, a
                // server filter of "WEB1" rejects a message from "WEB2" even if the other three
                // match.
                bool bMonitor = true;
                if ((mMonitorOn[0] != "All")
                    && (mMonitorOn[0] != lblServer.Text))
                    bMonitor = false;
                if ((mMonitorOn[1] != "All")
                    && (mMonitorOn[1] != this.lblClientIP.Text))
                    bMonitor = false;
                if ((mMonitorOn[2] != "All")
                    && (mMonitorOn[2] != lblUser.Text))
                    bMonitor = false;
                if ((mMonitorOn[3] != "All")
                    && (mMonitorOn[3] != lblASPX.Text))
                    bMonitor = false;

                Uri uri;
                // Navigation uses the whole raw message, not the decoded part, and only when it
                // parses as an absolute http or https URI.
                if (bMonitor && Uri.TryCreate(strData, UriKind.Absolute, out uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)) {
                    // Stops dequeuing until axWebBrowser1_NavigateComplete2 re-enables the timer,
                    // so pages load one at a time.
                    tmrNavigate.Enabled = false;
                    axWebBrowser1.Navigate(strData, ref empty, ref empty, ref empty, ref empty);
                }
            }
            catch (System.Exception err) {
                ErrorHandler(err.ToString());
            }
        }

        private void SendCloseCommand() {
            IPEndPoint ipep = new IPEndPoint(mGroupAddress,mPORT);
            string strCloseCmd = (Dns.GetHostName().Trim().ToUpper() + "@CLOSE");
            Byte[] sendBytes = System.Text.Encoding.ASCII.GetBytes(strCloseCmd);
            mUDPClient.Send(sendBytes,sendBytes.Length,ipep);
        }

        private void btnExit_Click(object sender, System.EventArgs e) {
            this.Close();
        }

        /// <summary>
        /// The close message is sent before the lists are saved, so the listener can stop while the
        /// form finishes closing.
        /// </summary>
        private void frmMonitor_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            SendCloseCommand();
            SaveMonitorSetting();
        }

        /// <summary>
        /// Overwrites each of the four list files with its combo's items, one per line, in the
        /// combo's sorted order, including "All".
        /// </summary>
        private void SaveMonitorSetting() {
            FileStream fs = new FileStream("monitor_on_server.txt", FileMode.Create, System.IO.FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);
            foreach (string s in cmbServer.Items) {
                sw.WriteLine(s);
            }
            sw.Flush();
            fs.Close();

            fs = new FileStream("monitor_on_clientip.txt", FileMode.Create, System.IO.FileAccess.Write);
            sw = new StreamWriter(fs);
            foreach (string s in cmbClientIP.Items) {
                sw.WriteLine(s);
            }
            sw.Flush();
            fs.Close();

            fs = new FileStream("monitor_on_user.txt", FileMode.Create, System.IO.FileAccess.Write);
            sw = new StreamWriter(fs);
            foreach (string s in cmbUser.Items) {
                sw.WriteLine(s);
            }
            sw.Flush();
            fs.Close();

            fs = new FileStream("monitor_on_aspx.txt", FileMode.Create, System.IO.FileAccess.Write);
            sw = new StreamWriter(fs);
            foreach (string s in cmbASPX.Items) {
                sw.WriteLine(s);
            }
            sw.Flush();
            fs.Close();
        }

        /// <summary>
        /// Draws into an off-screen bitmap and copies it to the panel in one call, then disposes
        /// both the bitmap and its Graphics.
        /// </summary>
        private void pnlGrid_Paint(object sender, System.Windows.Forms.PaintEventArgs e) {
            try {
                Bitmap bitmap = new Bitmap(pnlGrid.ClientRectangle.Width, pnlGrid.ClientRectangle.Height);
                Graphics g = Graphics.FromImage(bitmap);

                g.FillRectangle(Brushes.Black, pnlGrid.ClientRectangle);
    
                // The loop uses <= so a closing vertical line is drawn at the right edge; for
                // example, width 408 gives lines at x = 0, 10, …, 400.
                for (int x = 0; x <= (pnlGrid.ClientRectangle.Width / mDeltaX); x++) {
                    g.DrawLine(Pens.Green, (x * mDeltaX),  0, (x * mDeltaX), pnlGrid.ClientRectangle.Height);
                }
    
                for (int y = 0; y < (pnlGrid.ClientRectangle.Height / mDeltaY); y++) {
                    g.DrawLine(Pens.Green, 0, (y * mDeltaY), pnlGrid.ClientRectangle.Width, (y * mDeltaY));
                }
    
                // The yellow line marks the current sweep position; sample 10 sits at x = 20.
                g.DrawLine(Pens.Yellow, (mnIndex * mnTimeInterval), 0, (mnIndex * mnTimeInterval), pnlGrid.ClientRectangle.Height);

                // With the cursor at 0 there are no segments left of it, so only the grid and
                // cursor are drawn.
                if (mnIndex ==  0) {
                    e.Graphics.DrawImageUnscaled(bitmap, 0, 0);
                    g.Dispose();
                    bitmap.Dispose();
                    return;
                }

                int i,
                    x1, y1, x2, y2;
                // Each counter is subtracted from the panel height, so more hits draw higher.
                // Segments stop at sample mnIndex - 1; for example, mnIndex 3 draws 0→1 and 1→2.
                for (i = 1; i < mnIndex; i++) {
                    x1 = ((i - 1) * mnTimeInterval);
                    x2 = (i * mnTimeInterval);
                    y1 = (pnlGrid.ClientRectangle.Height - (int)mGridData[i - 1]);
                    y2 = (pnlGrid.ClientRectangle.Height - (int)mGridData[i]);
                    g.DrawLine(Pens.White, x1, y1, x2, y2);
                }
                // After a wrap, the previous sweep's samples from the cursor to the right edge
                // stay visible.
                if (mbTurnOver) {
                    for (i = mnIndex; i < mnMaxEntries; i++) {
                        x1 = ((i - 1) * mnTimeInterval);
                        x2 = (i * mnTimeInterval);
                        y1 = (pnlGrid.ClientRectangle.Height - (int)mGridData[i - 1]);
                        y2 = (pnlGrid.ClientRectangle.Height - (int)mGridData[i]);
                        g.DrawLine(Pens.White, x1, y1, x2, y2);
                    }
                }
                e.Graphics.DrawImageUnscaled(bitmap, 0, 0);
                g.Dispose();
                bitmap.Dispose();
            }
            catch (Exception err) {
                MessageBox.Show(err.ToString());
            }
        }

        /// <summary>
        /// Only the wrap point changes on resize; the counter list keeps the size set in the
        /// constructor.
        /// </summary>
        private void pnlGrid_Resize(object sender, System.EventArgs e) {
            mnMaxEntries = (this.pnlGrid.ClientRectangle.Width / mnTimeInterval);
        }

        /// <summary>
        /// Fires every 1000 ms, so each sample covers one second of received messages.
        /// </summary>
        private void tmrStatistic_Tick(object sender, System.EventArgs e) {
            lock (mGridData) {
                mnIndex++;
                // On reaching the panel's sample count, the sweep restarts at 0 and turnover mode
                // begins.
                if (mnIndex >= mnMaxEntries) {
                    mnIndex = 0;
                    mbTurnOver = true;
                }
                else {
                    // The panel is repainted only when the cursor did not wrap on this tick.
                    pnlGrid.Invalidate();
                }
                // Zeroes the slot ahead of the cursor so that older counts are cleared before the
                // sweep reaches them.
                mGridData[mnIndex + 1] = 0;
            }

            // Refreshes the filter summary label once per tick from mMonitorOn.
            lblMonitorOn.Text = "Server:" + mMonitorOn[0] + 
                                ",ClientIP:" + mMonitorOn[1] +
                                ",User:" + mMonitorOn[2] +
                                ",ASPX:" + mMonitorOn[3];
        }

        /// <summary>
        /// The four combo handlers each copy their selection into their fixed mMonitorOn slot. They
        /// also fire when the constructor selects "All".
        /// </summary>
        private void cmbServer_SelectedIndexChanged(object sender, System.EventArgs e) {
            mMonitorOn[0] = cmbServer.SelectedItem.ToString();
        }

        private void cmbClientIP_SelectedIndexChanged(object sender, System.EventArgs e) {
            mMonitorOn[1] = cmbClientIP.SelectedItem.ToString();
        }

        private void cmbUser_SelectedIndexChanged(object sender, System.EventArgs e) {
            mMonitorOn[2] = cmbUser.SelectedItem.ToString();
        }

        private void cmbASPX_SelectedIndexChanged(object sender, System.EventArgs e) {
            mMonitorOn[3] = cmbASPX.SelectedItem.ToString();
        }

        /// <summary>
        /// The navigate timer is off until the form is first activated, which is when queued
        /// messages start being processed.
        /// </summary>
        private void frmMonitor_Activated(object sender, System.EventArgs e) {
            this.tmrNavigate.Enabled = true;
        }

        /// <summary>
        /// Takes at most one message per tick, so one page per second at most.
        /// </summary>
        private void tmrNavigate_Tick(object sender, System.EventArgs e) {
            string strHtml;
            // The queue lock is held only for the dequeue, and parsing happens after it is
            // released so the listener is not blocked.
            lock (mHtmlQueue) {
                if (mHtmlQueue.Count ==  0) {
                    return;
                }
                strHtml = (string)mHtmlQueue.Dequeue();
            }
            ProcessData(strHtml);
        }

        /// <summary>
        /// Resumes dequeuing after the browser finishes the navigation started in ProcessData.
        /// </summary>
        private void axWebBrowser1_NavigateComplete2(object sender, AxSHDocVw.DWebBrowserEvents2_NavigateComplete2Event e) {
            this.tmrNavigate.Enabled = true;
        }
    }
}
