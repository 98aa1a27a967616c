using System.IO.Ports;

namespace APISerialPort
{
    /// <summary>
    /// 串口接收数据回调函数
    /// </summary>
    public delegate void SerialReceivedEventHandler(object sender, byte[] rxdata, SerialReceivedEventArgs e);
}
