/*
 * Drives the running main form through Harness, which performs clicks, file drops, message-box
 * answers and status reads on the UI thread. A Dad141Device answers over TCP, UDP or a serial pair
 * and records the image it receives. Each test opens its Harness and device in using blocks, so
 * windows, sockets and ports close even when an assertion fails. Tests that program over TCP give
 * Harness the device's port. The dialog test gives 23 and types the device's port into the dialog
 * instead.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using APISerialPort;
using Xunit;

namespace DAD141Program.Tests
{
    /// <summary>The main form, end to end against the DAD 141 stand-in.</summary>
    public class MainFormTests
    {
        /// <summary>
        /// StartTcp(0) lets the system pick a free port, which comes back through port.
        /// </summary>
        static Dad141Device.Dad141Device Device(int ad, bool bootloader, out int port)
        {
            Dad141Device.Dad141Device dev = new Dad141Device.Dad141Device(ad, bootloader);
            dev.ImagePath = Path.Combine(Harness.Dir, "image.bin");
            // Deleting an earlier image means the later file comparison sees only what this test
            // wrote.
            File.Delete(dev.ImagePath);
            port = dev.StartTcp(0);
            return dev;
        }

        /// <summary>
        /// The connection list is the serial ports followed by the loopback IPAddress object, not a
        /// string. Program stays disabled until a file loads, and sub-addresses run 0..63.
        /// </summary>
        [Fact]
        public void StartShowsTitleConnectionsAndIdleState()
        {
            using (Harness h = new Harness(2323))
            {
                Assert.Equal(" DAD 141 Programmer 1.0", h.OnUi(() => h.Form.Text));
                object[] items = h.Get<ToolStripComboBox>("cbxComport").Items.Cast<object>().ToArray();
                Assert.Equal(SerialPort.GetPortNames().Concat<object>(new object[] { IPAddress.Loopback }), items);
                Assert.False(h.Get<Button>("btProgram").Enabled);
                Assert.Equal(Enumerable.Range(0, 64), h.Get<ComboBox>("cbxSubAddr").Items.Cast<int>());
                Assert.Equal(new[] { "&Open..", "", "DAD141..", "", "E&xit" },
                    h.Get<ToolStripMenuItem>("fileToolStripMenuItem").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
                Assert.Equal("idle", h.Status);
            }
        }

        [Fact]
        public void OpenStartsInPathStoresFolderAndLoads()
        {
            string start = Directory.CreateDirectory(Path.Combine(Harness.Dir, "start")).FullName;
            string hex = Path.Combine(Directory.CreateDirectory(Path.Combine(Harness.Dir, "chosen")).FullName, "fw.hex");
            File.WriteAllText(hex, Harness.TwoPages);
            using (Harness h = new Harness(2323))
            {
                // PATH is set on the UI thread before Open, so the file dialog starts in that
                // folder, as its DirComboBox then shows.
                h.OnUi(() => Configuration.RootNode["PATH"].InnerText = start);
                h.Click(h.Form, "openToolStripMenuItem");
                Form dlg = h.WaitForForm("DialogForm");
                dlg.Invoke(new MethodInvoker(() =>
                {
                    Control[] c = dlg.Controls.Cast<Control>().ToArray();
                    Assert.Equal("start", c.First(x => x.GetType().Name == "DirComboBox").Text);
                    // Typing a full path into the editable combo picks a file outside the start
                    // folder.
                    c.OfType<ComboBox>().First(x => x.DropDownStyle == ComboBoxStyle.DropDown).Text = hex;
                    c.OfType<Button>().First(b => b.Text == "Open").PerformClick();
                }));
                Harness.WaitFor(() => h.Status == "Ready", "the file to load");
                Assert.Equal(hex, h.OnUi(() => h.Get<Label>("lbFileName").Text));
                Assert.True(h.Get<Button>("btProgram").Enabled);
                // The configuration on disk now holds the chosen file's folder, so PATH is both
                // updated and saved once the file loads.
                Assert.Contains("<PATH>" + Path.GetDirectoryName(hex) + "</PATH>", File.ReadAllText(Directory.GetFiles(Path.Combine(Harness.Dir, "SelreTra"))[0]));
            }
        }

        [Fact]
        public void DropLoadsTheFirstFileThatExists()
        {
            string first = Harness.WriteFile("first.hex", Harness.TwoPages);
            string second = Harness.WriteFile("second.hex", Harness.TwoPages);
            using (Harness h = new Harness(2323))
            {
                // The missing path is skipped and the first existing file loads; second.hex is
                // ignored.
                h.Drop(Path.Combine(Harness.Dir, "missing.hex"), first, second);
                Assert.Equal(first, h.OnUi(() => h.Get<Label>("lbFileName").Text));
                Assert.True(h.Get<Button>("btProgram").Enabled);
                Assert.Equal("Ready", h.Status);
            }
        }

        [Fact]
        public void DialogFindsTheStandInAndProgramConnectsToIt()
        {
            int port;
            using (Dad141Device.Dad141Device dev = Device(5, false, out port))
            using (Harness h = new Harness(23))
            {
                // The device answers the search broadcast on UDP port 502.
                dev.StartUdp(502);
                h.Drop(Harness.WriteFile("fw.hex", Harness.TwoPages));
                int entries = (int)h.OnUi(() => h.Get<ToolStripComboBox>("cbxComport").Items.Count);
                h.Click(h.Form, "dAD141ToolStripMenuItem");
                Form dlg = h.WaitForForm("DAD_IP_Form");
                dlg.Invoke(new MethodInvoker(() =>
                {
                    ComboBox adapters = (ComboBox)Harness.Field(dlg, "cbxAdapter");
                    TextBox address = (TextBox)Harness.Field(dlg, "tbIPAddr");
                    // PerformClick runs the search on this UI thread, so the list is complete when
                    // it returns. The single row shows the sender's address and the device's
                    // sub-address 5.
                    adapters.SelectedItem = adapters.Items.Cast<object>().First(a => a.ToString() == "127.0.0.1/255.0.0.0");
                    ((Button)Harness.Field(dlg, "btSearch")).PerformClick();
                    ListViewItem found = ((ListView)Harness.Field(dlg, "lvDevices")).Items.Cast<ListViewItem>().Single();
                    Assert.Equal(new[] { "127.0.0.1", "5" }, found.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(i => i.Text));
                    // Clearing the address first proves that selecting the row, not the saved
                    // configuration, fills it in.
                    address.Text = "";
                    found.Selected = true;
                    Assert.Equal("127.0.0.1", address.Text);
                    ((TextBox)Harness.Field(dlg, "tbPort")).Text = port.ToString();
                    ((Button)Harness.Field(dlg, "btOK")).PerformClick();
                }));
                // OK adds exactly one connection entry and selects it. PORT is now in the
                // configuration, and Program reaches the device once its question is answered Yes.
                Harness.WaitFor(() => h.Get<ToolStripComboBox>("cbxComport").Items.Count == entries + 1, "the new entry");
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, port), Harness.Field(dlg, "nIPEndPoint"));
                Assert.Equal(IPAddress.Loopback, h.OnUi(() => h.Get<ToolStripComboBox>("cbxComport").SelectedItem));
                Assert.Equal(port.ToString(), h.OnUi(() => Configuration.RootNode["IPConfig"]["PORT"].InnerText));
                h.Click(h.Form, "btProgram");
                h.AnswerMessageBox("Yes");
                Harness.WaitFor(() => dev.Connections == 1, "the connection");
            }
        }

        [Fact]
        public void MalformedAddressAddsNothingAndKeepsTheConfig()
        {
            using (Harness h = new Harness(2323))
            {
                string conf = Directory.GetFiles(Path.Combine(Harness.Dir, "SelreTra"))[0];
                string before = File.ReadAllText(conf);
                int entries = (int)h.OnUi(() => h.Get<ToolStripComboBox>("cbxComport").Items.Count);
                h.Click(h.Form, "dAD141ToolStripMenuItem");
                Form dlg = h.WaitForForm("DAD_IP_Form");
                dlg.Invoke(new MethodInvoker(() =>
                {
                    ((TextBox)Harness.Field(dlg, "tbIPAddr")).Text = "300.1.2.3";
                    ((Button)Harness.Field(dlg, "btOK")).PerformClick();
                }));
                Harness.WaitFor(() => !(bool)h.OnUi(() => dlg.Visible), "the dialog to close");
                Assert.Null(Harness.Field(dlg, "nIPEndPoint"));
                Assert.Equal(entries, h.OnUi(() => h.Get<ToolStripComboBox>("cbxComport").Items.Count));
                Assert.Equal(before, File.ReadAllText(conf));
            }
        }

        [Fact]
        public void ProgramOverTcpScansEntersBootloaderAndWritesTheImage()
        {
            int port;
            using (Dad141Device.Dad141Device dev = Device(2, false, out port))
            using (Harness h = new Harness(port))
            {
                // Asked for sub-address 0 of a device at 2, the program ends with 2 selected. The
                // first message must warn about older modules.
                h.Program(Harness.TwoPages, "127.0.0.1", 0);
                Assert.Contains("Older DAD141 modules", h.AnswerMessageBox("Yes"));
                Harness.WaitFor(() => h.Status == "Programming DONE", "programming");
                Assert.Equal(Harness.TwoPagesImage, File.ReadAllBytes(dev.ImagePath));
                Assert.Equal(2, h.OnUi(() => h.Get<ComboBox>("cbxSubAddr").SelectedIndex));
                // Afterwards the connection is closed and the device has left its bootloader.
                Harness.WaitFor(() => h.Get<Button>("btProgram").Enabled && dev.Connections == 0, "the connection to close");
                Assert.False(dev.Bootloader);
            }
        }

        [Fact]
        public void UnalignedStartShowsItsFirstRecord()
        {
            int port;
            using (Dad141Device.Dad141Device dev = Device(0, true, out port))
            using (Harness h = new Harness(port))
            {
                // Starts 8 bytes into a 16-byte block, so the first record goes out from 0xFFE0.
                dev.NakRecord = 1;
                h.Program(":08FFE8000001020304050607F5\n:00000001FF\n", "127.0.0.1", 0);
                h.AnswerMessageBox("Yes");
                h.WaitForForm("MessageBoxForm");
                // The status is read while the failure box is still open, before answering lets
                // the programmer move on.
                string status = h.Status;
                Assert.Equal("DAD Programming [Program]: Programming failed\n At: 0000FFE0", h.AnswerMessageBox("OK"));
                Assert.Equal("Programming 0000FFE0", status);
            }
        }

        [Fact]
        public void ProgramOverSerialFromAnErasedBootloader()
        {
            // SerialPair joins the device to a port the program can open by name. The device
            // starts in its bootloader, and this test answers no message box.
            using (SerialPair pair = new SerialPair())
            using (Dad141Device.Dad141Device dev = new Dad141Device.Dad141Device(0, true))
            using (Harness h = new Harness(2323))
            {
                dev.ImagePath = Path.Combine(Harness.Dir, "serial.bin");
                dev.StartSerial(pair.DeviceEnd);
                h.Program(Harness.TwoPages, pair.PortName, 0);
                Harness.WaitFor(() => h.Status == "Programming DONE", "programming");
                Assert.Equal(Harness.TwoPagesImage, File.ReadAllBytes(dev.ImagePath));
                // Programming over a serial port stores that port as COMPort.
                Assert.Equal(pair.PortName, h.OnUi(() => Configuration.RootNode["COMPort"].InnerText));
            }
        }

        [Fact]
        public void NoConnectionSelected()
        {
            using (Harness h = new Harness(2323))
            {
                h.Drop(Harness.WriteFile("fw.hex", Harness.TwoPages));
                // With no selection, Program shows a message instead of connecting.
                h.OnUi(() => h.Get<ToolStripComboBox>("cbxComport").SelectedIndex = -1);
                h.Click(h.Form, "btProgram");
                Assert.Equal("Programming: You must select a connection", h.AnswerMessageBox("OK"));
            }
        }

        [Fact]
        public void NakToARecordFailsAtItsAddress()
        {
            int port;
            using (Dad141Device.Dad141Device dev = Device(0, true, out port))
            using (Harness h = new Harness(port))
            {
                // The third record is the extended address record for page 1.
                dev.NakRecord = 3;
                // The failure names the refused record's address, 0x00010000. The status turns
                // Failed once Program is enabled again.
                h.Program(Harness.TwoPages, "127.0.0.1", 0);
                h.AnswerMessageBox("Yes");
                Assert.Equal("DAD Programming [Program]: Programming failed\n At: 00010000", h.AnswerMessageBox("OK"));
                Harness.WaitFor(() => h.Get<Button>("btProgram").Enabled, "the programmer to stop");
                Assert.Equal("Failed", h.Status);
            }
        }

        [Fact]
        public void NoAnswerToTheScanTimesOut()
        {
            // The listener completes connections through its backlog but never answers, so the
            // scan gets no reply.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                using (Harness h = new Harness(((IPEndPoint)silent.LocalEndpoint).Port))
                {
                    h.Program(Harness.TwoPages, "127.0.0.1", 63);
                    h.AnswerMessageBox("Yes");
                    Assert.Equal("DAD Programming [IDLE]: Can't access DAD.", h.AnswerMessageBox("OK"));
                    Harness.WaitFor(() => h.Get<Button>("btProgram").Enabled, "the programmer to stop");
                    // The connection still waits in the backlog. Accepting it and reading until
                    // Receive returns 0 shows the program closed its socket. The 5000 ms receive
                    // timeout makes the read throw instead of hanging if it never closes.
                    Socket program = silent.AcceptSocket();
                    program.ReceiveTimeout = 5000;
                    while (program.Receive(new byte[64]) > 0) { }
                }
            }
            finally { silent.Stop(); }
        }

        [Fact]
        public void PortThatCannotOpenShowsItsError()
        {
            using (Harness h = new Harness(2323))
            {
                // The name is added so it can be selected; no such port exists, so opening it
                // fails.
                h.OnUi(() => h.Get<ToolStripComboBox>("cbxComport").Items.Add("/dev/ttyUSB-missing"));
                h.Program(Harness.TwoPages, "/dev/ttyUSB-missing", 0);
                Assert.StartsWith("Open \"/dev/ttyUSB-missing\": ", h.AnswerMessageBox("OK"));
                // The open error ends the attempt, and Program is enabled again.
                Assert.True(h.Get<Button>("btProgram").Enabled);
            }
        }

        [Fact]
        public void ExitClosesTheSocketAndTheWindow()
        {
            int port;
            using (Dad141Device.Dad141Device dev = Device(63, false, out port))
            using (Harness h = new Harness(port))
            {
                h.Program(Harness.TwoPages, "127.0.0.1", 0);
                h.AnswerMessageBox("Yes");
                Harness.WaitFor(() => dev.Connections == 1, "the connection");
                // Exit in mid-session must close both the window and the TCP connection.
                h.Click(h.Form, "exitToolStripMenuItem");
                Harness.WaitFor(() => h.Form.IsDisposed && dev.Connections == 0, "the window and the socket to close");
            }
        }
    }
}
