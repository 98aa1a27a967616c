using System.Net;
using System.Net.Sockets;
using System.Text;
using Modbus;

namespace DAD141Program
{
    /// <summary>
    /// Container class to hold the data for a received frame.
    /// That's a modbus frame plus the source information.
    /// </summary>
    public class RxFrame
    {
        /// <summary>
        /// The received networkframe converted into a CModbusFrame
        /// </summary>
        CModbusFrame rxData;
        
        /// <summary>
        /// Source information
        /// </summary>
        IPEndPoint ep;

        /// <summary>
        /// Source IP Address
        /// </summary>
        public IPAddress IPAddress
        {
            get
            {
                return ep.Address;
            }
        }

        /// <summary>
        /// Get the controller ID from the Modbus frame (converted back into low
        /// endian from the network convention of high endian)
        /// </summary>
        public int ID
        {
            get
            {
                // Data[1] is byte-swapped: 0x3412 gives 0x1234. This throws when Data is null or
                // has fewer than two entries, as happens with a write-multiple response.
                return
                    (rxData.Data[1] >> 8) +
                    ((rxData.Data[1] & 0xFF) << 8);
            }
        }

        /// <summary>
        /// Create what is really just a container.
        /// </summary>
        /// <param name="rxData">received data formatted as a CModbusFrame</param>
        /// <param name="ep">source information</param>
        public RxFrame(CModbusFrame rxData, EndPoint ep)
        {
            this.rxData = rxData;
            // The cast throws InvalidCastException if the endpoint is not an IPEndPoint, for
            // example an IPv6 DnsEndPoint.
            this.ep = (IPEndPoint)ep;
        }


        /// <summary>
        /// Show source information and CModbusFrame contents 
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(rxData.ToString());
            sb.Append('-');
            sb.Append(ep.ToString());

            return sb.ToString();
        }

    }
}
