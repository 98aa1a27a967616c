using System;
using System.IO.Ports;
using System.Threading;

namespace APISerialPort
{
    /// <summary>
    /// 串口接收数据回调函数
    /// </summary>
    public delegate void SerialReceivedEventHandler(object sender, byte[] rxdata, SerialReceivedEventArgs e);

    /// <summary>
    /// A serial port that hands on to System.IO.Ports.SerialPort. A background thread reads the
    /// port while it is open and passes every received chunk on through ReceivedEvent, so data
    /// arrives the same way on every runtime (Mono never raises DataReceived).
    /// </summary>
    public class SerialPort : IDisposable
    {
        /// <summary>
        /// The port that does the work
        /// </summary>
        System.IO.Ports.SerialPort port;

        /// <summary>
        /// Raised on the reading thread with the bytes received
        /// </summary>
        public event SerialReceivedEventHandler ReceivedEvent;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="portName">The port to use, e.g. "COM1"</param>
        /// <param name="baudRate">The baud rate</param>
        public SerialPort(string portName, int baudRate)
        {
            port = new System.IO.Ports.SerialPort(portName, baudRate);
            // The reading thread wakes this often to see whether the port was closed.
            port.ReadTimeout = 100;
        }

        /// <summary>
        /// The names of the serial ports of this computer
        /// </summary>
        public static string[] GetPortNames()
        {
            return System.IO.Ports.SerialPort.GetPortNames();
        }

        public string PortName { get { return port.PortName; } }

        public bool IsOpen { get { return port.IsOpen; } }

        public bool DtrEnable { get { return port.DtrEnable; } set { port.DtrEnable = value; } }

        public bool RtsEnable { get { return port.RtsEnable; } set { port.RtsEnable = value; } }

        /// <summary>
        /// Open the port and start the reading thread; the thread ends when the port is closed.
        /// </summary>
        public void Open()
        {
            port.Open();
            Thread reader = new Thread(ReadPort);
            reader.IsBackground = true;
            reader.Start();
        }

        public void Close()
        {
            port.Close();
        }

        public void Dispose()
        {
            port.Dispose();
        }

        /// <summary>
        /// Transmit a byte buffer
        /// </summary>
        public void Write(byte[] buf)
        {
            port.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Reads until the port is closed. Timeouts and the errors of a closing port are
        /// swallowed, like the handler's, so the loop ends only when IsOpen turns false.
        /// </summary>
        void ReadPort()
        {
            byte[] buffer = new byte[2048];
            while (port.IsOpen)
            {
                try
                {
                    int count = port.BaseStream.Read(buffer, 0, buffer.Length);
                    if (count > 0 && ReceivedEvent != null)
                    {
                        byte[] rxdata = new byte[count];
                        Array.Copy(buffer, rxdata, count);
                        ReceivedEvent(this, rxdata, new SerialReceivedEventArgs(SerialReceived.ReceivedChars));
                    }
                }
                catch { }
            }
        }
    }
}
