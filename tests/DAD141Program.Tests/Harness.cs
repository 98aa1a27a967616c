using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DAD141Program.Tests
{
    /// <summary>
    /// Runs the main form on a UI thread of its own (under Xvfb) and reaches its controls and
    /// handlers the way a user's clicks do. The per-user configuration lives in a folder of the
    /// test run's own and always names 127.0.0.1.
    /// </summary>
    public class Harness : IDisposable
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "dad141-tests-" + Process.GetCurrentProcess().Id);

        /// <summary>A file over two 64 KiB pages: 0xFFE0-0xFFFF and 0x10020-0x1003F, a gap of 0xFF between.</summary>
        public const string TwoPages =
            ":10FFE000000102030405060708090A0B0C0D0E0F99\n:10FFF000101112131415161718191A1B1C1D1E1F89\n" +
            ":020000040001F9\n:10002000808182838485868788898A8B8C8D8E8F58\n" +
            ":10003000909192939495969798999A9B9C9D9E9F48\n:00000001FF\n";

        /// <summary>What TwoPages programs, from its lowest address, gaps 0xFF.</summary>
        public static readonly byte[] TwoPagesImage = Enumerable.Range(0, 32).Select(i => (byte)i)
            .Concat(Enumerable.Repeat((byte)0xFF, 32)).Concat(Enumerable.Range(0x80, 32).Select(i => (byte)i)).ToArray();

        static Harness()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
        }

        public DAD141PrgrmForm Form;
        Thread ui;

        /// <summary>Configure the IP entry as 127.0.0.1:port, then start and show the main form.</summary>
        public Harness(int port)
        {
            XmlNode ip = Configuration.CheckConf("IPConfig");
            Configuration.CheckConf(ip, "IPv4Addr").InnerText = "127.0.0.1";
            Configuration.CheckConf(ip, "PORT").InnerText = port.ToString();
            Configuration.Save();
            ManualResetEvent shown = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                Form = new DAD141PrgrmForm();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.WaitOne(30000), "the main window was not shown");
        }

        /// <summary>A file of the test run's own with the given text.</summary>
        public static string WriteFile(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        public object OnUi(Func<object> f)
        {
            return Form.Invoke(f);
        }

        public static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(o);
        }

        /// <summary>A control or component of the main form, read on its thread.</summary>
        public T Get<T>(string name)
        {
            return (T)OnUi(() => Field(Form, name));
        }

        /// <summary>Click a button or menu item without waiting for what it opens.</summary>
        public void Click(object owner, string name)
        {
            Form.BeginInvoke(new Action(() =>
            {
                object c = Field(owner, name);
                if (c is ToolStripItem) ((ToolStripItem)c).PerformClick();
                else ((Button)c).PerformClick();
            }));
        }

        /// <summary>Drop files on the main form.</summary>
        public void Drop(params string[] files)
        {
            OnUi(() => typeof(DAD141PrgrmForm).GetMethod("DAD141PrgrmForm_DragDrop", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Form, new object[] { Form, new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.All, DragDropEffects.None) }));
        }

        public string Status
        {
            get { return (string)OnUi(() => Get<ToolStripStatusLabel>("toolStripStatusLabel1").Text); }
        }

        /// <summary>Select the connection-list entry that shows as text.</summary>
        public void Select(string text)
        {
            OnUi(() =>
            {
                ToolStripComboBox cbx = Get<ToolStripComboBox>("cbxComport");
                return cbx.SelectedItem = cbx.Items.Cast<object>().First(i => i.ToString() == text);
            });
        }

        public static void WaitFor(Func<bool> done, string what, int seconds = 60)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>The open form whose type is named so, once it shows.</summary>
        public Form WaitForForm(string typeName)
        {
            Form found = null;
            WaitFor(() => (found = (Form)OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName && f.Visible))) != null, typeName);
            return found;
        }

        /// <summary>Wait for a message box, press one of its buttons and return its caption and text.</summary>
        public string AnswerMessageBox(string button)
        {
            Form box = WaitForForm("MessageBoxForm");
            string said = box.Text + ": " + Field(box, "msgbox_text");
            box.BeginInvoke(new Action(() => ((Button[])Field(box, "buttons")).First(b => b != null && b.Text.Replace("&", "") == button).PerformClick()));
            WaitFor(() => !(bool)OnUi(() => box.Visible), "the message box to close");
            return said;
        }

        /// <summary>Load the file, select the connection and AD, and press Program.</summary>
        public void Program(string hex, string connection, int ad)
        {
            Drop(WriteFile("fw.hex", hex));
            Select(connection);
            OnUi(() => Get<ComboBox>("cbxSubAddr").SelectedIndex = ad);
            Click(Form, "btProgram");
        }

        public void Dispose()
        {
            // Each test's UI thread ends before the next one starts, so no two share the display.
            // Mono's loop can miss the main form's close (e.g. right after a message box's loop),
            // and then runs on with no form: that thread is aborted.
            if (ui.IsAlive)
            {
                if (!Form.IsDisposed)
                    Form.BeginInvoke(new Action(Form.Close));
                if (!ui.Join(5000))
                    ui.Abort();
                ui.Join(20000);
            }
        }
    }

    /// <summary>
    /// A pseudo-terminal pair from socat: the program's end is linked as /dev/ttyUSB&lt;n&gt;,
    /// where Mono's port list finds it; the DAD 141 stand-in opens DeviceEnd.
    /// </summary>
    public class SerialPair : IDisposable
    {
        public readonly string PortName = "/dev/ttyUSB" + (40 + Process.GetCurrentProcess().Id % 50);
        public readonly string DeviceEnd = Path.Combine(Harness.Dir, "device-tty");
        Process socat;

        public SerialPair()
        {
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + PortName + " pty,raw,echo=0,link=" + DeviceEnd);
            Harness.WaitFor(() => File.Exists(PortName) && File.Exists(DeviceEnd), "the serial pair", 10);
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
            File.Delete(PortName);
            File.Delete(DeviceEnd);
        }
    }
}
