/*
 * Runs the built program under mono with XDG_DATA_HOME pointed at a fresh folder. It waits until
 * the per-user configuration holds the defaults, then checks what was written. This is done both
 * without and with a configuration file packaged beside the executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using APISerialPort;
using Xunit;

namespace DAD141Program.Tests
{
    /// <summary>The real program's per-user configuration, from its own start.</summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// Resolves to the same base directory that Start launches DAD141Program.exe from, so it is
        /// the packaged file the program sees.
        /// </summary>
        static readonly string Packaged = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAD141Program.conf");

        /// <summary>Start DAD141Program.exe with a per-user folder of its own; end it once its form has loaded.</summary>
        static XmlElement Start(string name)
        {
            string home = Path.Combine(Harness.Dir, name);
            string conf = Path.Combine(home, "SelreTra", "DAD141Program.conf");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DAD141Program.exe") + "\"");
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = home;
            XmlDocument doc = new XmlDocument();
            using (Process p = Process.Start(psi))
            {
                // The kill in finally keeps the program from outliving the test, even when the
                // wait fails.
                try
                {
                    Harness.WaitFor(() =>
                    {
                        // A file that is not yet written, or is only half written, fails to load
                        // and counts as not ready.
                        try { doc.Load(conf); } catch (Exception) { return false; }
                        // The file is ready once the root has a PATH, an IPConfig with IPv4Addr,
                        // and a COMPort with text.
                        return doc.SelectSingleNode("/DAD141Program[PATH][IPConfig/IPv4Addr]/COMPort[text()]") != null;
                    }, "the configuration", 60);
                }
                finally { p.Kill(); }
            }
            return doc.DocumentElement;
        }

        [Fact]
        public void CreatedEmptyThenFilledWithTheDefaults()
        {
            XmlElement root = Start("empty");
            // With no serial port present, the expected COMPort is 192.168.0.100. The last assert
            // also requires IPConfig to hold no PORT.
            Assert.Equal(SerialPort.GetPortNames().FirstOrDefault() ?? "192.168.0.100", root["COMPort"].InnerText);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), root["PATH"].InnerText);
            Assert.Equal("<IPv4Addr>192.168.0.100</IPv4Addr>", root["IPConfig"].InnerXml);
        }

        [Fact]
        public void CopiedFromThePackagedFileBesideTheExe()
        {
            string packaged = "<DAD141Program><COMPort>/dev/ttyUSB7</COMPort><IPConfig><IPv4Addr>127.0.0.1</IPv4Addr><PORT>2424</PORT></IPConfig></DAD141Program>";
            File.WriteAllText(Packaged, packaged);
            // The delete in finally matters, because the empty case expects no packaged file.
            try
            {
                XmlElement root = Start("packaged");
                // The packaged file has no PATH, so Start's wait for PATH shows the program adds
                // missing defaults to its copy. The last assert shows the original is left
                // untouched.
                Assert.Equal("/dev/ttyUSB7", root["COMPort"].InnerText);
                Assert.Equal("<IPv4Addr>127.0.0.1</IPv4Addr><PORT>2424</PORT>", root["IPConfig"].InnerXml);
                Assert.Equal(packaged, File.ReadAllText(Packaged));
            }
            finally { File.Delete(Packaged); }
        }
    }
}
