/*
 * Lets the user choose a DAD 141 module's IPv4 address and TCP port. The constructor lists one
 * ModbusNetworkConn per usable adapter and loads the last address and port from the IPConfig node.
 * Search broadcasts one Modbus request over UDP and lists every module that answers. Choosing a
 * row copies its address into the text box. OK parses the address and port into nIPEndPoint and
 * writes them back to IPConfig. The caller must test nIPEndPoint for null, because OK closes the
 * dialog even when parsing fails.
 */
namespace DAD141Program {
    using System;
    using System.ComponentModel;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Windows.Forms;
    using System.Xml;

    using Modbus;


    /// <summary>
    /// Finds DAD 141 modules on the LAN by a Modbus broadcast and chooses the IPv4 endpoint
    /// </summary>
    public class DAD_IP_Form : Form {
        /// <summary>
        /// Disposes the designer container that owns toolTip1; the base Form disposes the child
        /// controls through its Controls collection.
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
            this.lbAdapter = new System.Windows.Forms.Label();
            this.cbxAdapter = new System.Windows.Forms.ComboBox();
            this.btSearch = new System.Windows.Forms.Button();
            this.lvDevices = new System.Windows.Forms.ListView();
            this.chIPAddr = new System.Windows.Forms.ColumnHeader();
            this.chID = new System.Windows.Forms.ColumnHeader();
            this.lbIPAddr = new System.Windows.Forms.Label();
            this.tbIPAddr = new System.Windows.Forms.TextBox();
            this.lbPort = new System.Windows.Forms.Label();
            this.tbPort = new System.Windows.Forms.TextBox();
            this.btOK = new System.Windows.Forms.Button();
            this.btCancel = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.SuspendLayout();
            // 
            // lbAdapter
            // 
            this.lbAdapter.AutoSize = true;
            this.lbAdapter.Location = new System.Drawing.Point(12, 15);
            this.lbAdapter.Name = "lbAdapter";
            this.lbAdapter.Size = new System.Drawing.Size(44, 13);
            this.lbAdapter.TabIndex = 0;
            this.lbAdapter.Text = "Adapter";
            // 
            // cbxAdapter
            // 
            this.cbxAdapter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxAdapter.FormattingEnabled = true;
            this.cbxAdapter.Location = new System.Drawing.Point(93, 12);
            this.cbxAdapter.Name = "cbxAdapter";
            this.cbxAdapter.Size = new System.Drawing.Size(195, 21);
            this.cbxAdapter.TabIndex = 1;
            this.toolTip1.SetToolTip(this.cbxAdapter, "The network to search: address/mask");
            // 
            // btSearch
            // 
            this.btSearch.Location = new System.Drawing.Point(12, 40);
            this.btSearch.Name = "btSearch";
            this.btSearch.Size = new System.Drawing.Size(75, 23);
            this.btSearch.TabIndex = 2;
            this.btSearch.Text = "Search";
            this.toolTip1.SetToolTip(this.btSearch, "Broadcast a query to the DAD 141 modules of the network");
            this.btSearch.UseVisualStyleBackColor = true;
            this.btSearch.Click += new System.EventHandler(this.btSearch_Click);
            // 
            // lvDevices
            // 
            this.lvDevices.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.chIPAddr,
            this.chID});
            this.lvDevices.FullRowSelect = true;
            this.lvDevices.HideSelection = false;
            this.lvDevices.Location = new System.Drawing.Point(12, 69);
            this.lvDevices.MultiSelect = false;
            this.lvDevices.Name = "lvDevices";
            this.lvDevices.Size = new System.Drawing.Size(276, 97);
            this.lvDevices.TabIndex = 3;
            this.lvDevices.UseCompatibleStateImageBehavior = false;
            this.lvDevices.View = System.Windows.Forms.View.Details;
            this.toolTip1.SetToolTip(this.lvDevices, "The modules found; choose one to program");
            this.lvDevices.SelectedIndexChanged += new System.EventHandler(this.lvDevices_SelectedIndexChanged);
            // 
            // chIPAddr
            // 
            this.chIPAddr.Text = "IPv4 Address";
            this.chIPAddr.Width = 120;
            // 
            // chID
            // 
            this.chID.Text = "ID";
            this.chID.Width = 60;
            // 
            // lbIPAddr
            // 
            this.lbIPAddr.AutoSize = true;
            this.lbIPAddr.Location = new System.Drawing.Point(12, 178);
            this.lbIPAddr.Name = "lbIPAddr";
            this.lbIPAddr.Size = new System.Drawing.Size(70, 13);
            this.lbIPAddr.TabIndex = 4;
            this.lbIPAddr.Text = "IPv4 Address";
            // 
            // tbIPAddr
            // 
            this.tbIPAddr.Location = new System.Drawing.Point(93, 175);
            this.tbIPAddr.Name = "tbIPAddr";
            this.tbIPAddr.Size = new System.Drawing.Size(120, 20);
            this.tbIPAddr.TabIndex = 5;
            // 
            // lbPort
            // 
            this.lbPort.AutoSize = true;
            this.lbPort.Location = new System.Drawing.Point(12, 204);
            this.lbPort.Name = "lbPort";
            this.lbPort.Size = new System.Drawing.Size(26, 13);
            this.lbPort.TabIndex = 6;
            this.lbPort.Text = "Port";
            // 
            // tbPort
            // 
            this.tbPort.Location = new System.Drawing.Point(93, 201);
            this.tbPort.Name = "tbPort";
            this.tbPort.Size = new System.Drawing.Size(50, 20);
            this.tbPort.TabIndex = 7;
            // 
            // btOK
            // 
            this.btOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btOK.Location = new System.Drawing.Point(132, 230);
            this.btOK.Name = "btOK";
            this.btOK.Size = new System.Drawing.Size(75, 23);
            this.btOK.TabIndex = 8;
            this.btOK.Text = "OK";
            this.btOK.UseVisualStyleBackColor = true;
            this.btOK.Click += new System.EventHandler(this.btOK_Click);
            // 
            // btCancel
            // 
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.Location = new System.Drawing.Point(213, 230);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(75, 23);
            this.btCancel.TabIndex = 9;
            this.btCancel.Text = "Cancel";
            this.btCancel.UseVisualStyleBackColor = true;
            // 
            // DAD_IP_Form
            // 
            this.AcceptButton = this.btOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btCancel;
            this.ClientSize = new System.Drawing.Size(300, 265);
            this.Controls.Add(this.btCancel);
            this.Controls.Add(this.btOK);
            this.Controls.Add(this.tbPort);
            this.Controls.Add(this.lbPort);
            this.Controls.Add(this.tbIPAddr);
            this.Controls.Add(this.lbIPAddr);
            this.Controls.Add(this.lvDevices);
            this.Controls.Add(this.btSearch);
            this.Controls.Add(this.cbxAdapter);
            this.Controls.Add(this.lbAdapter);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = Properties.Resources.big_smile;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DAD_IP_Form";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "DAD141";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #region ComponentModel
        private IContainer components;
        private Label lbAdapter;
        private ComboBox cbxAdapter;
        private Button btSearch;
        private ListView lvDevices;
        private ColumnHeader chIPAddr;
        private ColumnHeader chID;
        private Label lbIPAddr;
        private TextBox tbIPAddr;
        private Label lbPort;
        private TextBox tbPort;
        private Button btOK;
        private Button btCancel;
        private ToolTip toolTip1;
        #endregion

        /// <summary>
        /// The chosen endpoint; stays null unless OK is pressed with an address and a port that parse.
        /// </summary>
        public IPEndPoint nIPEndPoint;

        /// <summary>
        /// The node is shared by two methods: the constructor reads it and btOK_Click writes it.
        /// Edits go into the configuration's XML document, not into this form.
        /// </summary>
        private XmlNode IPConfig;

        public DAD_IP_Form() {
            this.InitializeComponent();
            // ModbusNetworkConn throws NullReferenceException for adapters with no IPv4 address
            // or mask; those cannot be searched and are left out.
            foreach(NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                try {
                    cbxAdapter.Items.Add(new ModbusNetworkConn(ni));
                } catch(NullReferenceException) { }
            }
            // With no usable adapter SelectedItem stays null, and btSearch_Click returns without
            // sending.
            if(cbxAdapter.Items.Count > 0) cbxAdapter.SelectedIndex = 0;
            IPConfig = Configuration.CheckConf("IPConfig");
            tbIPAddr.Text = Configuration.CheckConf(IPConfig,"IPv4Addr","192.168.0.100").InnerText;
            // PORT is only read here, never created, so a missing node shows 23. The file gains a
            // PORT only after OK with a port that parses.
            tbPort.Text = (IPConfig["PORT"] == null) ? "23" : IPConfig["PORT"].InnerText;
        }

        /// <summary>
        /// Broadcast a read of input registers 0..1 to port 502 of the selected adapter's network
        /// and list every module that answers within a second, with its IPv4 address and ID.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event object</param>
        private void btSearch_Click(object sender,EventArgs e) {
            ModbusNetworkConn conn = (ModbusNetworkConn)cbxAdapter.SelectedItem;
            if(conn == null) return;
            lvDevices.Items.Clear();
            Cursor = Cursors.WaitCursor;
            // The search blocks the UI thread for up to one second, hence the wait cursor. The
            // using block closes the socket even if a receive throws.
            using(Socket s = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp)) {
                byte[] buffer = new byte[512];
                s.EnableBroadcast = true;
                // EnableBroadcast must be set first, or SendTo to a broadcast address fails.
                s.SendTo(CModbusFrame.CreateModBusRequest(0,255,0,2).ToByteArray(),new IPEndPoint(conn.BroadCastAddr,502));
                DateTime end = DateTime.Now.AddSeconds(1);
                // Poll takes microseconds, so the remaining milliseconds are scaled: with 250 ms
                // left it waits up to 250000. Math.Max stops a negative value, which Poll would
                // treat as an endless wait. The loop ends the first time nothing arrives in the
                // remaining time.
                while(s.Poll((int)Math.Max(0,(end - DateTime.Now).TotalMilliseconds * 1000),SelectMode.SelectRead)) {
                    // ReceiveFrom overwrites ep with the sender's endpoint, which is then handed
                    // to RxFrame.
                    EndPoint ep = new IPEndPoint(IPAddress.Any,0);
                    int count = s.ReceiveFrom(buffer,ref ep);
                    // The parser gets a copy cut to the received length. The reused 512-byte
                    // buffer can still hold bytes from an earlier, longer datagram, and a frame
                    // whose header length disagrees with its size gets no data.
                    byte[] rx = new byte[count];
                    Array.Copy(buffer,rx,count);
                    // An answer that does not parse into registers has no ID and is left out.
                    try {
                        RxFrame f = new RxFrame(CModbusFrame.CreateModbusFrame(rx),ep);
                        // The first column is the item's Text, which
                        // lvDevices_SelectedIndexChanged copies into tbIPAddr.
                        lvDevices.Items.Add(new ListViewItem(new string[] { f.IPAddress.ToString(),f.ID.ToString() }));
                    } catch { }
                }
            }
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Only the address is copied; the port text stays as typed, and clearing the selection
        /// changes nothing.
        /// </summary>
        private void lvDevices_SelectedIndexChanged(object sender,EventArgs e) {
            if(lvDevices.SelectedItems.Count > 0) tbIPAddr.Text = lvDevices.SelectedItems[0].Text;
        }

        /// <summary>
        /// Take the address and port into nIPEndPoint and the IPConfig nodes when both parse.
        /// The main form saves the configuration once the connect succeeds.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event object</param>
        private void btOK_Click(object sender,EventArgs e) {
            IPAddress ad;
            ushort port;
            if(IPAddress.TryParse(tbIPAddr.Text,out ad) && ushort.TryParse(tbPort.Text,out port)) {
                nIPEndPoint = new IPEndPoint(ad,port);
                Configuration.CheckConf(IPConfig,"IPv4Addr").InnerText = ad.ToString();
                Configuration.CheckConf(IPConfig,"PORT").InnerText = port.ToString();
            }
        }
    }
}
