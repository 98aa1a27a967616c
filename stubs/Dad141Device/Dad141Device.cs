// Stand-in for a DAD 141 module: no module exists here. It speaks the module's text protocol on
// TCP (127.0.0.1) and on a serial device, as its application or its bootloader, answers the
// Modbus search on UDP, and writes what was programmed to an image file. Every answer is worked
// out from what it receives and its own state; it is not the module's firmware.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Dad141Device
{
    public class Dad141Device : IDisposable
    {
        const string ACK = "\x06", NAK = "\x15";

        /// <summary>The module's AD setting</summary>
        public int AD;
        /// <summary>True while the bootloader runs, false while the application does</summary>
        public bool Bootloader;
        /// <summary>Where "R" writes the programmed memory</summary>
        public string ImagePath = "dad141.bin";
        /// <summary>The hex record (counted from 1 since the last erase) answered NAK; 0: none</summary>
        public int NakRecord;
        /// <summary>TCP connections open now</summary>
        public int Connections;

        SortedDictionary<uint, byte> memory = new SortedDictionary<uint, byte>();
        bool programmed;
        uint upper;
        int records;
        List<IDisposable> open = new List<IDisposable>();
        TcpListener listener;

        /// <summary>A module in its application holds a programmed image; a bare bootloader none.</summary>
        public Dad141Device(int ad, bool bootloader)
        {
            AD = ad;
            Bootloader = bootloader;
            programmed = !bootloader;
        }

        /// <summary>Answer one command (without its "\r"); null: stay silent.</summary>
        public string Handle(string cmd, out bool restart)
        {
            restart = false;
            lock (memory)
            {
                int n;
                if (cmd.StartsWith("OP"))
                    return int.TryParse(cmd.Substring(2), out n) && n == AD ? "OK\r" : null;
                if (cmd == "ID")
                    return (programmed ? "D:1410" : "D:0000") + "\r";
                if (!Bootloader)
                {
                    if (cmd == "IV330130")
                    {
                        Bootloader = restart = true;
                        return "OK\r";
                    }
                    return "ERR\r";
                }
                switch (cmd)
                {
                    case "C":
                        return programmed ? ACK : NAK;
                    case "E":
                        memory.Clear();
                        programmed = false;
                        upper = 0;
                        records = 0;
                        return ACK;
                    case "P":
                        return ACK;
                    case "R":
                        WriteImage();
                        Bootloader = false;
                        restart = true;
                        return ACK;
                }
                if (cmd.StartsWith(":") && ++records != NakRecord && Record(cmd))
                    return ACK;
                return NAK;
            }
        }

        /// <summary>Apply an Intel HEX record; false when it is not well-formed.</summary>
        bool Record(string rec)
        {
            if (rec.Length < 11 || rec.Length % 2 == 0)
                return false;
            byte[] b = new byte[rec.Length / 2];
            byte sum = 0;
            for (int i = 0; i < b.Length; i++)
            {
                if (!byte.TryParse(rec.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, null, out b[i]))
                    return false;
                sum += b[i];
            }
            if (sum != 0 || b[0] + 5 != b.Length)
                return false;
            switch (b[3])
            {
                case 0:
                    for (int i = 0; i < b[0]; i++)
                        memory[upper + (uint)((b[1] << 8) + b[2] + i)] = b[4 + i];
                    return true;
                case 1:
                    programmed = true;
                    return true;
                case 4:
                    if (b[0] != 2)
                        return false;
                    upper = (uint)((b[4] << 8) + b[5]) << 16;
                    return true;
            }
            return false;
        }

        /// <summary>The programmed memory as raw bytes from its lowest address, gaps 0xFF.</summary>
        void WriteImage()
        {
            byte[] image = new byte[0];
            if (memory.Count > 0)
            {
                uint first = memory.Keys.First();
                image = Enumerable.Repeat((byte)0xFF, (int)(memory.Keys.Last() - first + 1)).ToArray();
                foreach (KeyValuePair<uint, byte> kv in memory)
                    image[kv.Key - first] = kv.Value;
            }
            File.WriteAllBytes(ImagePath, image);
        }

        /// <summary>Reads commands from one stream and writes the answers to another; false when it restarts.</summary>
        bool Serve(Stream input, Stream output)
        {
            StringBuilder line = new StringBuilder();
            int c;
            while ((c = input.ReadByte()) >= 0)
            {
                if (c != '\r')
                {
                    line.Append((char)c);
                    continue;
                }
                bool restart;
                string cmd = line.ToString().Trim();
                string answer = Handle(cmd, out restart);
                line.Length = 0;
                Console.WriteLine("{0} -> {1}", cmd, answer == null ? "(silent)" : answer.Replace(ACK, "ACK").Replace(NAK, "NAK").Trim());
                if (answer != null)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(answer);
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush();
                }
                if (restart)
                    return false;
            }
            return true;
        }

        void Run(ThreadStart work)
        {
            Thread t = new Thread(() => { try { work(); } catch (Exception) { } });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>Serve TCP on 127.0.0.1; port 0 takes a free one. Returns the port.</summary>
        public int StartTcp(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Run(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Interlocked.Increment(ref Connections);
                    lock (open) open.Add(client);
                    Run(() =>
                    {
                        // A restart into the bootloader or the application drops the connection.
                        try { Serve(client.GetStream(), client.GetStream()); }
                        finally { client.Close(); Interlocked.Decrement(ref Connections); }
                    });
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Serve a serial device, e.g. one end of a pseudo-terminal pair.</summary>
        public void StartSerial(string path)
        {
            // One stream each way: Mono's FileStream, reading and writing through one buffer, sends
            // the bytes it read back out with the next answer.
            FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            FileStream output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            open.Add(input);
            open.Add(output);
            // On a serial line a restart keeps the line: the next command goes to the new mode.
            Run(() => { while (!Serve(input, output)) { } });
        }

        /// <summary>Answer Modbus read-input-registers requests (function 4) on UDP.</summary>
        public void StartUdp(int port)
        {
            UdpClient udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            open.Add(udp);
            Run(() =>
            {
                while (true)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = udp.Receive(ref from);
                    if (request.Length < 12 || request[7] != 4)
                        continue;
                    int start = (request[8] << 8) + request[9], count = (request[10] << 8) + request[11];
                    byte[] response = new byte[9 + 2 * count];
                    Array.Copy(request, response, 4);
                    response[4] = (byte)((3 + 2 * count) >> 8);
                    response[5] = (byte)(3 + 2 * count);
                    response[6] = request[6];
                    response[7] = 4;
                    response[8] = (byte)(2 * count);
                    // Register 1 holds the AD setting, low byte first; the others read 0.
                    if (start <= 1 && 1 < start + count)
                    {
                        response[9 + 2 * (1 - start)] = (byte)AD;
                        response[10 + 2 * (1 - start)] = (byte)(AD >> 8);
                    }
                    udp.Send(response, response.Length, from);
                    Console.WriteLine("Modbus search from {0} answered", from);
                }
            });
        }

        public void Dispose()
        {
            if (listener != null)
                listener.Stop();
            lock (open)
                foreach (IDisposable d in open)
                    d.Dispose();
        }

        /// <summary>
        /// Options: --tcp PORT, --serial PATH, --udp PORT (502), --ad N (0), --boot (start in the
        /// bootloader with no image), --image FILE (dad141.bin), --nak N (answer the Nth record NAK).
        /// </summary>
        static void Main(string[] args)
        {
            Dictionary<string, string> opt = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
                opt[args[i]] = (i + 1 < args.Length && !args[i + 1].StartsWith("--")) ? args[++i] : "";
            Dad141Device dev = new Dad141Device(opt.ContainsKey("--ad") ? int.Parse(opt["--ad"]) : 0, opt.ContainsKey("--boot"));
            if (opt.ContainsKey("--image")) dev.ImagePath = opt["--image"];
            if (opt.ContainsKey("--nak")) dev.NakRecord = int.Parse(opt["--nak"]);
            if (opt.ContainsKey("--tcp")) Console.WriteLine("TCP 127.0.0.1:{0}", dev.StartTcp(int.Parse(opt["--tcp"])));
            if (opt.ContainsKey("--serial")) dev.StartSerial(opt["--serial"]);
            dev.StartUdp(opt.ContainsKey("--udp") ? int.Parse(opt["--udp"]) : 502);
            Console.WriteLine("DAD 141 stand-in, AD {0}, {1}", dev.AD, dev.Bootloader ? "bootloader" : "application");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
