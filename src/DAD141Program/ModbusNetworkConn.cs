using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace DAD141Program
{
    /// <summary>
    /// Wrapper for a network interface or so it seems.
    /// It was originally intended to be part of a Modbus framework
    /// maybe.
    /// </summary>
    public class ModbusNetworkConn
    {
        /// <summary>
        /// The interface
        /// </summary>
        NetworkInterface adapter;

        IPAddress IPv4Mask = null;
        IPAddress address = null;
        public IPAddress BroadCastAddr
        {
            get
            {
                byte[] addrBytes = address.GetAddressBytes();
                byte[] broadbytes = new byte[addrBytes.Length];
                byte[] maskBytes = IPv4Mask.GetAddressBytes();

                for (int i = 0; i < addrBytes.Length; i++)
                {
                    // ~ promotes the byte to int, and the cast back to byte keeps only the low
                    // eight bits, which is what is wanted here.
                    broadbytes[i] = (byte)(addrBytes[i] | (~maskBytes[i]));
                }

                return new IPAddress(broadbytes);
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="Adapter">The interface to wrap.</param>
        public ModbusNetworkConn(NetworkInterface Adapter)
        {
            adapter = Adapter;

            IPInterfaceProperties adapterProperties = adapter.GetIPProperties();
            // When the adapter has several IPv4 addresses, the last one wins. Its mask is only
            // taken when non-null, so a mask from an earlier address can end up paired with a
            // later address.
            foreach (UnicastIPAddressInformation unicast in adapterProperties.UnicastAddresses)
            {
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    address = unicast.Address;
                    if (unicast.IPv4Mask != null)
                    {
                        IPv4Mask = unicast.IPv4Mask;
                    }
                }
            }

            // Callers must expect a NullReferenceException from the constructor for adapters that
            // have no IPv4 address or mask.
            if (address == null || IPv4Mask == null)
            {
                throw new NullReferenceException();
            }
        }

        /// <summary>
        /// Convert to a slash separated IP address and network mask.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (address != null)
            {
                sb.Append(address.ToString());
            }

            sb.Append("/");

            if (IPv4Mask != null)
            {
                sb.Append(IPv4Mask.ToString());
            }

            return sb.ToString();
        }
    }
}
