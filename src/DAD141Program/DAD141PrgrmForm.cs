/*
 * Windows Forms tool that loads an Intel HEX file and writes it into a DAD device over either a
 * serial port or a TCP connection. The user chooses a file, by menu or drag-and-drop, and a
 * connection; the Program button then opens the link and starts a 100 ms timer. From then on
 * PrgrmState is a state machine driven from two sources: received data marshalled onto the UI
 * thread, and timeouts counted down in t1 by the timer. The states move through OP addressing, ID
 * checks, an optional loader entry, erase, 16-byte hex records, the end record, C and R commands,
 * and finally ShutDown, which releases the link and re-enables the button. Send is the one output
 * path for both link types, and ErrMsg aborts any state by switching to ShutDown.
 */
namespace DAD141Program {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;

    using hbf;
    using APISerialPort;
    

    /// <summary>
    /// Main form
    /// </summary>
    public class DAD141PrgrmForm : Form {
        /// <summary>
        /// Has the same signature as PrgrmState, so received data can be handed to it through
        /// Control.Invoke.
        /// </summary>
        delegate void NextState(object sender,byte[] rxdata);
        /// <summary>
        /// Lets NetThread be started on a thread-pool thread through the delegate's BeginInvoke.
        /// </summary>
        delegate void NetThStart(IPEndPoint ie);

        /// <summary>
        /// Disposes the designer container only when called from Dispose(), not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DAD141PrgrmForm));
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.dAD141ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cbxComport = new System.Windows.Forms.ToolStripComboBox();
            this.lbFileName = new System.Windows.Forms.Label();
            this.btProgram = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.lbSubAddr = new System.Windows.Forms.Label();
            this.cbxSubAddr = new System.Windows.Forms.ComboBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.cbxComport});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(324, 27);
            this.menuStrip1.TabIndex = 1;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem,
            this.toolStripSeparator1,
            this.dAD141ToolStripMenuItem,
            this.toolStripSeparator2,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 23);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.Size = new System.Drawing.Size(122, 22);
            this.openToolStripMenuItem.Text = "&Open..";
            this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(119, 6);
            // 
            // dAD141ToolStripMenuItem
            // 
            this.dAD141ToolStripMenuItem.Name = "dAD141ToolStripMenuItem";
            this.dAD141ToolStripMenuItem.Size = new System.Drawing.Size(122, 22);
            this.dAD141ToolStripMenuItem.Text = "DAD141..";
            this.dAD141ToolStripMenuItem.Click += new System.EventHandler(this.dAD141ToolStripMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(119, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(122, 22);
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // cbxComport
            // 
            this.cbxComport.Name = "cbxComport";
            this.cbxComport.Size = new System.Drawing.Size(112, 23);
            this.cbxComport.ToolTipText = "Select the connection";
            // 
            // lbFileName
            // 
            this.lbFileName.AutoSize = true;
            this.lbFileName.Location = new System.Drawing.Point(12, 35);
            this.lbFileName.Name = "lbFileName";
            this.lbFileName.Size = new System.Drawing.Size(49, 13);
            this.lbFileName.TabIndex = 2;
            this.lbFileName.Text = "Filename";
            this.toolTip1.SetToolTip(this.lbFileName, "The program file path");
            // 
            // btProgram
            // 
            this.btProgram.Enabled = false;
            this.btProgram.Location = new System.Drawing.Point(12, 61);
            this.btProgram.Name = "btProgram";
            this.btProgram.Size = new System.Drawing.Size(75, 23);
            this.btProgram.TabIndex = 0;
            this.btProgram.Text = "Program";
            this.toolTip1.SetToolTip(this.btProgram, "Press to start programming");
            this.btProgram.UseVisualStyleBackColor = true;
            this.btProgram.Click += new System.EventHandler(this.btProgram_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(93, 61);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(207, 23);
            this.progressBar1.Step = 2;
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar1.TabIndex = 3;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 151);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(324, 22);
            this.statusStrip1.TabIndex = 4;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(26, 17);
            this.toolStripStatusLabel1.Text = "idle";
            // 
            // lbSubAddr
            // 
            this.lbSubAddr.AutoSize = true;
            this.lbSubAddr.Location = new System.Drawing.Point(12, 93);
            this.lbSubAddr.Name = "lbSubAddr";
            this.lbSubAddr.Size = new System.Drawing.Size(78, 13);
            this.lbSubAddr.TabIndex = 5;
            this.lbSubAddr.Text = "Device \"AD\" =";
            this.toolTip1.SetToolTip(this.lbSubAddr, "The AD setting of the unit to be programmed");
            // 
            // cbxSubAddr
            // 
            this.cbxSubAddr.FormattingEnabled = true;
            this.cbxSubAddr.Location = new System.Drawing.Point(93, 90);
            this.cbxSubAddr.Name = "cbxSubAddr";
            this.cbxSubAddr.Size = new System.Drawing.Size(73, 21);
            this.cbxSubAddr.TabIndex = 6;
            this.toolTip1.SetToolTip(this.cbxSubAddr, "The AD setting of the unit to be programmed");
            // 
            // DAD141PrgrmForm
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(324, 173);
            this.Controls.Add(this.cbxSubAddr);
            this.Controls.Add(this.lbSubAddr);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.btProgram);
            this.Controls.Add(this.lbFileName);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.MaximizeBox = false;
            this.Name = "DAD141PrgrmForm";
            this.Text = "DAD 141 Programmer";
            this.Load += new System.EventHandler(this.DAD141PrgrmForm_Load);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.DAD141PrgrmForm_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.DAD141PrgrmForm_DragEnter);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #region ComponentModel
        private IContainer components;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem openToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem exitToolStripMenuItem;
        /// <summary>
        /// Items are serial port names (string) or IPAddress objects, and btProgram_Click picks the
        /// link type by testing the type of the selected item.
        /// </summary>
        private ToolStripComboBox cbxComport;
        private Label lbFileName;
        private Button btProgram;
        private ProgressBar progressBar1;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private ToolStripMenuItem dAD141ToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private Label lbSubAddr;
        /// <summary>
        /// Holds the integers 0 to 63; the OP scan in PrgrmState moves SelectedIndex along as it
        /// tries each address.
        /// </summary>
        private ComboBox cbxSubAddr;
        private ToolTip toolTip1;
        #endregion

        #region Internal stuff
        /// <summary>
        /// Serial link; at most one of sp and sc is set while programming, and Send uses sp first
        /// when it is set.
        /// </summary>
        private SerialPort sp;
        /// <summary>
        /// Address sent after "OP"; taken from cbxSubAddr when programming starts and raised by one
        /// per failed address during the scan.
        /// </summary>
        private int DadAddress;
        /// <summary>
        /// TCP link; it is read by NetThread on a pool thread and closed from the UI thread to stop
        /// it.
        /// </summary>
        private Socket sc;
        /// <summary>
        /// Endpoint from the configuration or from the IP dialog; when it is set it takes priority
        /// over the address selected in cbxComport.
        /// </summary>
        private IPEndPoint endPoint;
        private Queue<RxFrame> RxQueue;
        /// <summary>
        /// Parsed HEX file; it stays null until PrepareProgrammer runs, and btProgram is only
        /// enabled after that.
        /// </summary>
        private HBFile Source;
        /// <summary>
        /// Current main state and sub-step of the programming sequence, plus a retry counter.
        /// </summary>
        private PgrmMainState State;
        /// <summary>
        /// Ticks every 100 ms; each tick only counts down t1.
        /// </summary>
        private Timer StateTimer;
        /// <summary>
        /// Timeout in timer ticks. Example: 2 is about 0.2 s and 60 is about 6 s. Zero means no
        /// timeout is armed.
        /// </summary>
        private int t1;
        /// <summary>
        /// Last ID reply; ErrMsg text cuts characters 2 to 4 from it. Example: "D:1410" gives
        /// "141".
        /// </summary>
        private string IDName;
        /// <summary>
        /// Start address of the record being sent or last sent. Used for progress and error
        /// messages.
        /// </summary>
        private uint CurrentAddr;
        /// <summary>
        /// Address the next ACK should continue from. It differs from CurrentAddr by 16 after a
        /// data record and equals it after a page record.
        /// </summary>
        private uint NextAddr;
        /// <summary>
        /// Upper 16 bits of the address most recently announced with a page record. A change forces
        /// a new page record before any data.
        /// </summary>
        private uint CurrentPage;

        /// <summary>
        /// Builds the UI, puts the version into the title, creates the timer and fills the AD list;
        /// no connection is opened here.
        /// </summary>
        public DAD141PrgrmForm() {
            this.InitializeComponent();
            string VersionStr;
            Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            // A zero Build is left out. Example: 1.4.0 shows "1.4" and 1.4.2 shows "1.4.2".
            if (ver.Build > 0)
                VersionStr = ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString();
            else
                VersionStr = ver.Major.ToString() + "." + ver.Minor.ToString();
            this.Text = " DAD 141 Programmer " + VersionStr;

            // Hooked up here rather than in the designer code so the links and the network loop
            // are released when the window closes.
            FormClosing += new FormClosingEventHandler(DAD141PrgrmForm_FormClosing);
            State = new PgrmMainState();
            StateTimer = new Timer();
            this.StateTimer.Interval = 100;
            this.StateTimer.Tick += new EventHandler(StateTimer_Tick);
            this.RxQueue = new System.Collections.Generic.Queue<RxFrame>();
            this.Source = null;
            // AD values 0 to 63, the same range the OP scan walks through.
            for (int i = 0; i < 64; i++) this.cbxSubAddr.Items.Add(i);
            cbxSubAddr.SelectedIndex = 0;
            DadAddress = int.Parse(cbxSubAddr.SelectedItem.ToString());
            NextAddr = CurrentAddr = CurrentPage = 0;
            IDName = "D:1410";
        }

        /// <summary>
        /// Stops the receive loop and closes both links. Close errors are ignored so that closing
        /// the window always completes.
        /// </summary>
        void DAD141PrgrmForm_FormClosing(object sender,FormClosingEventArgs e) {
            // Cleared before the socket is closed, so the Receive exception caused by closing
            // makes NetThread leave its loop instead of retrying.
            NetThreadActive = false;
            if (this.sp != null) {
                try {
                    sp.Close();
                } catch { }
                sp.Dispose();
                sp = null;
            }
            if (this.sc != null) {
                try {
                    sc.Close();
                } catch { }
                sc.Dispose();
                sc = null;
            }
        }
        #endregion

        #region Event handling
        /// <summary>
        /// Accepts a drag only when it carries files, so DragDrop can always cast the data to a
        /// string array.
        /// </summary>
        private void DAD141PrgrmForm_DragEnter(object sender,DragEventArgs e) {
            if(e.Data.GetDataPresent(DataFormats.FileDrop,false)) e.Effect = DragDropEffects.All;
        }

        /// <summary>
        /// Loads the first dropped path that exists as a file and ignores the rest; if none exists,
        /// nothing changes.
        /// </summary>
        private void DAD141PrgrmForm_DragDrop(object sender,DragEventArgs e) {
            string[] s = (string[])e.Data.GetData(DataFormats.FileDrop);

            foreach(string f in s) {
                FileInfo fi = new FileInfo(f);
                if(fi.Exists) {
                    this.PrepareProgrammer(fi);
                    return;
                }
            }
            return;
        }

        private void exitToolStripMenuItem_Click(object sender,EventArgs e) { this.Close(); }

        /// <summary>
        /// Reads the saved port, folder and IP settings and fills cbxComport, serial ports first
        /// and then one IP entry.
        /// </summary>
        private void DAD141PrgrmForm_Load(object sender,EventArgs e) {
            XmlNode Port = Configuration.CheckConf("COMPort");
            XmlNode Path = Configuration.CheckConf("PATH",Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            XmlNode IPConfig = Configuration.CheckConf("IPConfig");
            XmlNode IPAddr = Configuration.CheckConf(IPConfig, "IPv4Addr", "192.168.0.100");
            // Only an explicit PORT element creates endPoint; without it btProgram_Click falls
            // back to the listed address on port 23.
            XmlNode IPPort = IPConfig["PORT"];
            string PortName = Port.InnerText;
            string[] strs;

            // look for serial port
            try {
                // Added first so that index i in strs matches index i in cbxComport, which the
                // selection loop below depends on.
                strs = SerialPort.GetPortNames();
                this.cbxComport.Items.AddRange(strs);
            } catch {
                // With no port names the combo box holds only the IP entry, and the loop below
                // does nothing.
                strs = new string[0];
            }
            // Entries are added as IPAddress objects, not text, because btProgram_Click tells
            // serial from TCP by the item type.
            if(IPPort == null)
                this.cbxComport.Items.Add(IPAddress.Parse(IPAddr.InnerText));
            else {
                this.endPoint = new IPEndPoint(IPAddress.Parse(IPAddr.InnerText),int.Parse(IPPort.InnerText));
                this.cbxComport.Items.Add(endPoint.Address);
            }
            if(this.cbxComport.Items.Count > 0) {
                this.cbxComport.SelectedIndex = 0;
                // On first use, the first listed connection is stored as the default port.
                if(Port.InnerText == "") {
                    Port.InnerText = this.cbxComport.SelectedItem.ToString();
                    PortName = Port.InnerText;
                    Configuration.Save();
                }
            }
            // Selects the saved port if it still exists. Because serial names come first, the
            // index in strs is also the combo box index. If the saved port is gone, index 0 stays
            // selected.
            for(int i = 0;i < strs.Length;i++) {
                if(strs[i].Equals(PortName)) {
                    this.cbxComport.SelectedIndex = i;
                }
            }
        }

        /// <summary>
        /// Load the program file
        /// </summary>
        /// <param name="f">The FileInfo object to load</param>
        private void PrepareProgrammer(FileInfo f) {
            // Parsing happens here, at load time, so the Program button only becomes usable after
            // HBFile accepts the file.
            this.Source = new HBFile(new Uri(f.FullName));
            this.lbFileName.Text = f.FullName;
            this.btProgram.Enabled = true;
            this.toolStripStatusLabel1.Text = "Ready";
            btProgram.Focus();
        }

        /// <summary>
        /// Create a OpenFileDialog and open a file
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event object</param>
        private void openToolStripMenuItem_Click(object sender,EventArgs e) {
            // Uses the saved folder as the dialog's starting directory and creates the PATH
            // setting if it is missing.
            XmlNode Path = Configuration.RootNode["PATH"];
            if(Path == null) {
                Path = Configuration.RootNode.OwnerDocument.CreateNode(XmlNodeType.Element,"PATH","");
                Path.InnerText = "P:\\141000 fam\\Software\\v.1.04a";
                Configuration.RootNode.AppendChild(Path);
                Configuration.Save();
            }
            // A missing folder is tolerated; the dialog then opens in its default location.
            DirectoryInfo SourcePath = new DirectoryInfo(Path.InnerText);
            OpenFileDialog Opendlg = new OpenFileDialog();
            Opendlg.DefaultExt = "hex";
            Opendlg.Filter = @"HEX-INTEL files (*.hex)|*.hex|All files (*.*)|*.*";
            Opendlg.CheckFileExists = true;
            if(SourcePath.Exists) Opendlg.InitialDirectory = SourcePath.FullName;
            if(DialogResult.OK == Opendlg.ShowDialog()) {
                FileInfo fi = new FileInfo(Opendlg.FileName);
                if(fi.Exists) {
                    // Saves the folder of the chosen file so the next Open starts there; the
                    // configuration is written only when the folder changes.
                    if(!Path.InnerText.Equals(fi.DirectoryName)) {
                        Path.InnerText = fi.DirectoryName;
                        Configuration.Save();
                    }
                }
                PrepareProgrammer(fi);
            }
        }

        /// <summary>
        /// Handle IP connection
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event object</param>
        private void dAD141ToolStripMenuItem_Click(object sender,EventArgs e) {
            // Takes an endpoint from the IP dialog. The address is added to the list and selected,
            // and the full endpoint, including its port, is kept in endPoint.
            DAD_IP_Form f = new DAD_IP_Form();

            if(DialogResult.OK == f.ShowDialog()) {
                try {
                    // Any exception here, such as a missing endpoint, is swallowed and the list is
                    // left unchanged.
                    endPoint = f.nIPEndPoint;
                    IPAddress ad = endPoint.Address;
                    cbxComport.Items.Add(ad);
                    cbxComport.SelectedItem = ad;
                } catch { }
            }
        }

        /// <summary>
        /// Handle the "Program" button
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event object</param>
        private void btProgram_Click(object sender,EventArgs e) {
            // Closes any link left from an earlier run, then opens the selected one. A serial link
            // starts the sequence at once; a TCP link starts it in ConnectDoneCallback.
            State.Reset();
            if(this.sp != null) {
                if(this.sp.IsOpen) this.sp.Close();
                this.sp.Dispose();
                this.sp = null;
            }
            if(this.sc != null) {
                try {
                    this.sc.Close();
                } catch { }
                this.sc.Dispose();
                this.sc = null;
            }
            // Read again on each start, so a manual change of AD takes effect; the OP scan may
            // then move it upward.
            DadAddress = int.Parse(this.cbxSubAddr.SelectedItem.ToString());
            if(cbxComport.SelectedItem != null) {
                if(cbxComport.SelectedItem is string) {
                    // Serial link at 115200 baud. The chosen port name is saved as the new default
                    // when it differs from the stored one.
                    this.sp = new SerialPort((string)cbxComport.SelectedItem,115200);
                    if(!sp.PortName.Equals(Configuration.RootNode["COMPort"].InnerText)) {
                        Configuration.RootNode["COMPort"].InnerText = sp.PortName;
                        Configuration.Save();
                    }
                    sp.ReceivedEvent += new SerialReceivedEventHandler(sp_ReceivedEvent);
                    try {
                        this.sp.Open();
                        // DTR and RTS are raised only after Open succeeds, because both can only
                        // be set on an open port.
                        this.sp.DtrEnable = true;
                        this.sp.RtsEnable = true;
                        // Sub 1 skips the OP addressing: the first timeout, after about 2 ticks,
                        // sends "ID" directly.
                        this.t1 = 2;
                        this.State.Sub = 1;
                        this.StateTimer.Start();
                        this.btProgram.Enabled = false;
                    } catch(Exception ex) {
                        try {
                            this.sp.Close();
                        } catch { }
                        // On failure the port is closed and disposed, so the next attempt starts
                        // without a link.
                        MessageBox.Show(ex.Message,"Open \"" + sp.PortName + "\"",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
                        sp.Dispose();
                        sp = null;
                    }
                } else if(cbxComport.SelectedItem is System.Net.IPAddress) {
                    sc = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
                    IPEndPoint ep;
                    // A stored endPoint wins over the selected address; the selected address is
                    // used only when none is stored, and then always with port 23.
                    if(endPoint != null)
                        ep = endPoint;
                    else
                        ep = new IPEndPoint((IPAddress)cbxComport.SelectedItem,23);
                    // Any endpoint other than the built-in default must be confirmed, because the
                    // prompt warns that older modules accept only that address. Answering No
                    // leaves sc created but not connected, and the timer not started.
                    if(!ep.ToString().Equals("192.168.0.100:23")) {
                        StringBuilder question = new StringBuilder();
                        question.Append("Older DAD141 modules does not support\r\n");
                        question.Append("other IPv4 Address than \"192.168.0.100\"\r\n\n");
                        question.Append("Do you want to continue with\r\n");
                        question.Append("\"" + ep.Address.ToString() + "\" -?");
                        if(MessageBox.Show(question.ToString(),"IPv4 Address",MessageBoxButtons.YesNo,MessageBoxIcon.Question)
                            == DialogResult.Yes) {
                            this.toolStripStatusLabel1.Text = "Trying " + ep.Address.ToString() + " ...";
                            // Connects asynchronously; the timer and the receive loop start only
                            // in ConnectDoneCallback once the connection succeeds.
                            sc.BeginConnect(ep,new AsyncCallback(ConnectDoneCallback),sc);
                        }
                    } else {
                        this.toolStripStatusLabel1.Text = "Trying " + ep.Address.ToString() + " ...";
                        sc.BeginConnect(ep,new AsyncCallback(ConnectDoneCallback),sc);
                    }
                } else MessageBox.Show("Unknown connection type","Programming",MessageBoxButtons.OK,MessageBoxIcon.Information);
            } else MessageBox.Show("You must select a connection","Programming",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }

        /// <summary>
        /// Runs on an I/O thread first and re-posts itself to the UI thread. It then finishes the
        /// connect, starts NetThread and arms the first timeout.
        /// </summary>
        private void ConnectDoneCallback(IAsyncResult ar) {
            // The button's InvokeRequired shows whether this is the UI thread; all controls and
            // state below must be touched only there.
            if(this.btProgram.InvokeRequired) {
                this.Invoke(new AsyncCallback(ConnectDoneCallback),new object[] { ar });
            } else {
                Configuration.Save();
                try {
                    Socket c = (Socket)ar.AsyncState;
                    NetThStart DoNetThread = new NetThStart(NetThread);
                    // EndConnect throws if the connection failed. That skips starting the receive
                    // loop and the timer, and reports "Failed".
                    c.EndConnect(ar);
                    // The receive loop runs on a pool thread until NetThreadActive is cleared;
                    // NetThreadEnd collects its result.
                    DoNetThread.BeginInvoke((IPEndPoint)c.RemoteEndPoint,new AsyncCallback(NetThreadEnd),DoNetThread);
                    // Unlike the serial path, State.Sub is not set here, so the first timeout runs
                    // whichever Idle sub-step Reset left.
                    this.t1 = 2;
                    this.StateTimer.Start();
                    this.btProgram.Enabled = false;
                } catch(Exception ex) {
                    toolStripStatusLabel1.Text = "Failed";
                    MessageBox.Show(ex.Message,"Connect",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// Opens a new socket to the same endpoint rule as btProgram_Click, but connects
        /// synchronously, since it is called from the state machine after the device restarts into
        /// its loader.
        /// </summary>
        private void Reconnect() {
            sc = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
            IPEndPoint ep;
            if(endPoint != null)
                ep = endPoint;
            else
                ep = new IPEndPoint((IPAddress)cbxComport.SelectedItem,23);
            NetThStart DoNetThread = new NetThStart(NetThread);
            // If the connection fails, the exception leaves this method before a new receive loop
            // starts.
            sc.Connect(ep);
            DoNetThread.BeginInvoke(ep,new AsyncCallback(NetThreadEnd),DoNetThread);
        }

        /// <summary>
        /// Handle state timeouts
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event object</param>
        private void StateTimer_Tick(object sender,EventArgs e) {
            // Counts t1 down and fires PrgrmState once when it reaches zero, with the timer as
            // sender so PrgrmState treats the call as a timeout. Example: t1 = 2 fires on the
            // second tick.
            if(this.t1 > 0) {
                if(--this.t1 == 0) {
                    // A two-byte zero buffer keeps indexing of rxdata in the states from failing
                    // on the timeout path.
                    this.PrgrmState(sender,new byte[2]);
                }
            }
        }

        /// <summary>
        /// Handle incomming data from the serial port
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="rxdata">Recieved data</param>
        /// <param name="e">Event object</param>
        private void sp_ReceivedEvent(object sender,byte[] rxdata,SerialReceivedEventArgs e) {
            // Called on the serial receive thread or on NetThread; Invoke blocks until PrgrmState
            // has run on the UI thread, so received chunks are handled one at a time in order.
            NextState Nxt = new NextState(PrgrmState);
            this.Invoke(Nxt,new object[] { sender,rxdata });
        }

        bool NetThreadActive = false;

        /// <summary>
        /// Copies each received chunk into an array of exact length and passes it on in the serial
        /// event's form, so PrgrmState handles both link types alike.
        /// </summary>
        private void NetThread(IPEndPoint ie) {
            byte[] buffer = new byte[2048];
            NetThreadActive = true;
            while(NetThreadActive) {
                // Receive errors, including those caused by closing the socket, are swallowed; the
                // loop only ends when NetThreadActive is false.
                try {
                    int count = this.sc.Receive(buffer);
                    if(count > 0) {
                        byte[] rxdata = new byte[count];
                        Array.Copy(buffer,rxdata,count);
                        this.sp_ReceivedEvent(this.sc,rxdata,new SerialReceivedEventArgs(SerialReceived.ReceivedChars));
                    }
                } catch { }
            }
            return;
        }

        /// <summary>
        /// Completes the delegate's BeginInvoke so the asynchronous call is properly ended.
        /// </summary>
        private void NetThreadEnd(IAsyncResult ar) {
            NetThStart dlg = (NetThStart)ar.AsyncState;
            dlg.EndInvoke(ar);
        }

        /// <summary>
        /// Transmit a string
        /// </summary>
        /// <param name="Str">The string to transmit</param>
        private void Send(string Str) {
            // Each char becomes one byte by truncation. The command strings are ASCII, where this
            // matches the character codes; higher characters lose their upper bits.
            byte[] bArr = new byte[Str.Length];
            for(int i = 0;i < Str.Length;i++) bArr[i] = (byte)Str[i];
            Send(bArr);
        }

        /// <summary>
        /// Transmit a byte buffer
        /// </summary>
        /// <param name="buf">The array to transmit</param>
        private void Send(byte[] buf) {
            // The serial link takes precedence; the socket is used only when no serial port is
            // open.
            if(this.sp != null) this.sp.Write(buf);
            else if(this.sc != null) {
                // After the device drops the TCP connection, a fresh socket is connected
                // synchronously before sending. Only the send side is restored here; no new
                // receive loop is started.
                if(!this.sc.Connected) {
                    this.sc = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
                    if(endPoint != null)
                        this.sc.Connect(endPoint);
                    else
                        this.sc.Connect(new IPEndPoint((IPAddress)cbxComport.SelectedItem,23));
                }
                this.sc.Send(buf);
            }
        }

        /// <summary>
        /// Accepts a reply that contains any of the known ID prefixes anywhere in it, so extra text
        /// or line endings around the ID do not matter.
        /// </summary>
        private bool CheckID(string Answer) {
            bool found = false;
            string[] id = { "D:141","D:142","D:1850" };
            foreach(string s in id) {
                if(Answer.Contains(s)) {
                    found = true;
                    break;
                }
            }
            return found;
        }
        #endregion

        #region Programmer function

        /// <summary>
        /// Execute the programming sequence
        /// </summary>
        /// <param name="sender">Event-sender</param>
        /// <param name="rxdata">String recieved from DAD</param>
        private void PrgrmState(object sender,byte[] rxdata) {
            // Handles one event, either a received chunk or a timeout, for the current Main and
            // Sub state. Every branch sends at most one command and rearms t1 for its reply.
            string answerstr = null;
            bool timeout = false;
            // A timeout gets the text "ERR" and the zeroed two-byte buffer as rxdata.
            if(sender is System.Windows.Forms.Timer) { timeout = true; answerstr = "ERR"; }
            else {
                // Any received chunk rearms the timeout to 2 ticks before the state runs; states
                // that expect a longer wait, such as Erase, set t1 again.
                this.t1 = 2;
                if(rxdata != null)
                    answerstr = Encoding.UTF8.GetString(rxdata);
                else
                    answerstr = "";
            }
            switch(this.State.Main) {
                case PgrmMainState.MainState.Idle:
                    switch(State.Sub) {
                        case 0: // Looking for "OP" reply
                            if(timeout) {
                                // Each address gets three resends ("OP" plus the address and CR);
                                // then the next address is tried. Example: with address 5 and no
                                // replies, after the third resend times out, "OP6" follows.
                                if(State.Retries++ < 3) {
                                    Send("OP" + DadAddress.ToString() + "\r");
                                    t1 = 2;
                                } else if((++DadAddress) < 64) {
                                    State.Retries = 0;
                                    cbxSubAddr.SelectedIndex = DadAddress;
                                    toolStripStatusLabel1.Text = "Trying \"OP" + DadAddress.ToString() + "\"";
                                    Send("OP" + DadAddress.ToString() + "\r");
                                    t1 = 2;
                                } else ErrMsg("Can't access DAD.");
                            } else if(answerstr.Contains("OK")) {
                                Send("ID\r");
                                State.Retries = 0;
                                State.Sub++;
                                t1 = 2;
                            } else if((rxdata[0] == 6) || (rxdata[0] == 0x15)) {
                                Send("ID\r");
                                State.Retries = 0;
                                State.Sub++;
                                t1 = 2;
                            }
                            break;
                        case 1:	// Looking for "ID" reply
                            if(timeout) {
                                if(State.Retries++ < 5) {
                                    Send("ID\r");
                                    t1 = 2;
                                } else ErrMsg("No response from device.");
                            } else {
                                // The retry counter also counts replies, so at most five received
                                // answers are handled in this step.
                                if(State.Retries++ < 5) {
                                    if(this.CheckID(answerstr)) {
                                        // A recognised ID is kept for messages, and "C" is sent.
                                        // The reply decides between entering the loader and
                                        // erasing at once.
                                        IDName = answerstr;
                                        Send("C\r");
                                        State.Sub++;
                                    } else if(answerstr.ToUpper().Contains("D:0000")) {
                                        this.toolStripStatusLabel1.Text = "Erase ..";
                                        this.Send("E\r");
                                        this.t1 = 60;
                                        State.Main = PgrmMainState.MainState.Erase;
                                    } else ErrMsg("Can't access DAD" + IDName.Substring(2,3) + ".");
                                } else ErrMsg("Can't access device - timeout.");
                            }
                            break;
                        case 2:
                            if(!timeout) {
                                // An "ERR" reply to C leads to the IV command and the StartUp
                                // states, which wait for the device to come back in its loader.
                                if(answerstr.ToUpper().Contains("ERR")) {          // Revision too low
                                    Send("IV330130\r");
                                    State.Main = PgrmMainState.MainState.StartUp;
                                    toolStripStatusLabel1.Text = "Entering Bootloader ..";
                                } else if((rxdata[rxdata.Length - 1] == 0x15) || (rxdata[rxdata.Length - 1] == 6)) {	// Good checksum or at default
                                    this.toolStripStatusLabel1.Text = "Erase ..";
                                    this.Send("E\r");
                                    this.t1 = 60;
                                    State.Main = PgrmMainState.MainState.Erase;
                                } else if(State.Retries++ < 5) { // Re-verify ID
                                    Send("ID\r");
                                    // Any other reply repeats ID in the same Idle sequence, while
                                    // the retry count stays and limits these loops to five.
                                    State.ResetKeepRetries();
                                    t1 = 2;
                                } else ErrMsg("Can't access DAD" + IDName.Substring(2,3) + ".");
                            } else ErrMsg("Can't access DAD" + IDName.Substring(2,3) + ".");
                            break;
                    }
                    break;
                case PgrmMainState.MainState.StartUp:
                    switch(State.Sub) {
                        case 0:
                            if(answerstr.ToUpper().Contains("OK")) {    // Entering bootloader
                                // The device restarts after OK, so the TCP link and its receive
                                // loop are closed now and reopened in sub-step 1 after the wait.
                                if(this.sc != null) {
                                    NetThreadActive = false;
                                    try {
                                        this.sc.Close();
                                    } catch { }
                                }
                                toolStripStatusLabel1.Text = "Connecting to Loader";
                                // About 6 s are allowed for the restart before reconnecting.
                                State.Sub++; t1 = 60;
                            } else { // try reconnect ID
                                Send("ID\r"); State.ResetKeepRetries(); t1 = 2;
                            }
                            break;
                        case 1:
                            if(timeout) {
                                if(sc != null) {
                                    Reconnect();
                                }
                                Send("ID\r"); State.Sub++; t1 = 2;
                            } else t1 = 60;
                            break;
                        case 2:
                            // A recognised ID from the loader leads to erasing; otherwise ID is
                            // repeated with a short timeout.
                            if(CheckID(answerstr)) {
                                IDName = answerstr;
                                toolStripStatusLabel1.Text = "Erase ..";
                                this.Send("E\r"); this.t1 = 60;
                                State.Main = PgrmMainState.MainState.Erase;
                            } else {
                                Send("ID\r"); State.ResetKeepRetries(); t1 = 2;
                            }
                            break;
                    }
                    break;
                case PgrmMainState.MainState.Erase:
                    toolStripStatusLabel1.Text = "Erase ..";
                    if(!timeout) {
                        // Only a chunk that ends in ACK counts as erase completion. Other data
                        // falls back to the 2-tick timeout set at the top.
                        if(rxdata[rxdata.Length - 1] == 6) {
                            toolStripStatusLabel1.Text = "Programming ..";
                            // Programming starts at the file's start address rounded down to 16.
                            // Example: 0x1008 becomes 0x1000.
                            this.NextAddr = this.CurrentAddr = (Source.ProgramData.StartAddr & 0xFFFFFFF0);
                            this.Send("P\r");
                            this.State.Main = PgrmMainState.MainState.Program;
                        }
                    } else ErrMsg("Erase Failed - Timeout.");
                    break;
                case PgrmMainState.MainState.Program:
                    if(!timeout) {
                        // Each record gets about 0.4 s for its ACK; a missing ACK or any other
                        // last byte aborts with the current address.
                        t1 = 4;
                        if(rxdata[rxdata.Length - 1] == 6) {
                            if(NextAddr < Source.ProgramData.EndAddr) {
                                this.CurrentAddr = this.NextAddr;
                                // Crossing into a new 64 KB page sends the page record first and
                                // leaves NextAddr unchanged. The next ACK then arrives with the
                                // page equal, and the data at the same address goes out. Example:
                                // after data at 0xFFF0, NextAddr 0x10000 causes a page record,
                                // then data at 0x10000.
                                if(this.CurrentPage != (this.CurrentAddr >> 16)) {
                                    this.CurrentPage = (this.CurrentAddr >> 16);
                                    this.Send(this.Source.GetHexRecord(CurrentAddr) + "\r");
                                } else {
                                    // Skips 16-byte blocks that CheckFF accepts without sending
                                    // anything. If the following block would reach EndAddr, the
                                    // loop stops, and the last skipped block is sent after all.
                                    while(this.CurrentAddr < Source.ProgramData.EndAddr) {
                                        if(Source.CheckFF(CurrentAddr,16)) {
                                            NextAddr = CurrentAddr + 16;
                                            if(NextAddr < Source.ProgramData.EndAddr)
                                                this.CurrentAddr = this.NextAddr;
                                            else
                                                break;
                                            progressBar1.Value = (int)(100.0 *
                                                (this.CurrentAddr - this.Source.ProgramData.StartAddr) /
                                                (this.Source.ProgramData.EndAddr - this.Source.ProgramData.StartAddr));
                                        } else
                                            break;
                                    }
                                    // Skipping may have crossed a page. In that case only the page
                                    // record is sent, with NextAddr already equal to CurrentAddr,
                                    // so the data follows on the next ACK.
                                    if(this.CurrentPage != (this.CurrentAddr >> 16)) {
                                        this.CurrentPage = (this.CurrentAddr >> 16);
                                        this.Send(this.Source.GetHexRecord(CurrentAddr) + "\r");
                                    } else {
                                        NextAddr = CurrentAddr + 16;
                                        this.Send(this.Source.GetHexRecord(CurrentAddr,16) + "\r");
                                    }
                                }
                                // Progress is measured from the aligned start. Example: start
                                // 0x1008, end 0x2000 and current 0x1800 give 100 * 0x800 / 0x1000
                                // = 50.
                                this.progressBar1.Value = (int)(100.0 * (this.CurrentAddr - (this.Source.ProgramData.StartAddr & 0xFFFFFFF0)) /
                                        (this.Source.ProgramData.EndAddr - (this.Source.ProgramData.StartAddr & 0xFFFFFFF0)));
                                this.toolStripStatusLabel1.Text = "Programming " + this.CurrentAddr.ToString("X8");
                            } else {
                                this.toolStripStatusLabel1.Text = "Programming post operations";
                                // All data is sent, so the Intel HEX end-of-file record follows,
                                // and the post steps C and R come next, each waiting for ACK.
                                this.Send(":00000001FF\r");
                                this.State.Main = PgrmMainState.MainState.PostOp;
                                this.t1 = 20;
                            }
                        } else
                            ErrMsg("Programming failed\n" + " At: " + this.CurrentAddr.ToString("X8"));
                    } else
                        ErrMsg("Programming timed out\n" + " At: " + this.CurrentAddr.ToString("X8"));
                    break;
                case PgrmMainState.MainState.PostOp:
                    switch(State.Sub) {
                        case 0:
                            if(!timeout) {
                                // The ACK to the end record leads to C, with about 6 s for the
                                // device's answer.
                                if(rxdata[rxdata.Length - 1] == 6) {
                                    this.Send("C\r");
                                    State.Sub++;
                                    this.t1 = 60;
                                } else
                                    ErrMsg("Programming failed on End-record");
                            } else
                                ErrMsg("Programming timed out on End-record");
                            break;
                        case 1:
                            if(!timeout) {
                                // The ACK to C leads to R, again with a long timeout.
                                if(rxdata[rxdata.Length - 1] == 6) {
                                    this.Send("R\r");
                                    State.Sub++;
                                    this.t1 = 60;
                                } else
                                    ErrMsg("Programming failed on CrcCheckApplication");
                            } else
                                ErrMsg("Programming timed out on CrcCheckApplication");
                            break;
                        case 2:
                            if(!timeout) {
                                // The ACK to R ends the run; ShutDown then runs on the next event,
                                // at the latest after 2 ticks.
                                if(rxdata[rxdata.Length - 1] == 6) {
                                    toolStripStatusLabel1.Text = "Programming DONE";
                                    State.Main = PgrmMainState.MainState.ShutDown;
                                    t1 = 2;
                                } else
                                    ErrMsg("DAD failed to restart");
                            } else
                                ErrMsg("DAD failed to restart");
                            break;
                    }
                    break;
                case PgrmMainState.MainState.ShutDown:
                    // Stops all timeouts and resets the UI, then closes whichever link is open, so
                    // the Program button can start a fresh run.
                    this.t1 = 0;
                    this.StateTimer.Stop();
                    this.btProgram.Enabled = true;
                    this.btProgram.Focus();
                    progressBar1.Value = progressBar1.Minimum;
                    State.Reset();
                    if(sp != null) {
                        try {
                            sp.Close();
                        } catch { }
                        sp = null;
                    }
                    if(sc != null) {
                        // Cleared before closing so that NetThread's Receive error ends its loop.
                        this.NetThreadActive = false;
                        try {
                            sc.Close();
                        } catch { }
                        sc = null;
                    }
                    break;
            }
        }

        /// <summary>
        /// Show a message
        /// </summary>
        /// <param name="msg">The string to display</param>
        private void ErrMsg(string msg) {
            // The old state is kept only to show in the caption. The cleanup in ShutDown runs on
            // the next call of PrgrmState, at the latest when t1 runs out.
            PgrmMainState PS = State;
            State = new PgrmMainState(PgrmMainState.MainState.ShutDown);
            this.t1 = 2;
            // The message box is modal but still pumps messages, so the timer keeps ticking and
            // ShutDown can run before the user closes the box.
            MessageBox.Show(msg,"DAD Programming [" + PS.ToString() + "]",MessageBoxButtons.OK,MessageBoxIcon.Stop);
            this.toolStripStatusLabel1.Text = "Failed";
        }
        #endregion
    }
}
