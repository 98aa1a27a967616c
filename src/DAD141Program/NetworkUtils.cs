/*
 * Looks up the MAC address of an IPv4 host through the Windows SendARP function, returning the
 * six-byte buffer it fills.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;

namespace DAD141Program
{
    /// <summary>
    /// Some network interface com
    /// </summary>
    public static class NetworkUtils
    {
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        static extern int SendARP(int DestIP, int SrcIP,
            byte[] pMacAddr, ref int PhyAddrLen);


        public static byte[] GetMacAddress(IPAddress ipAddress)
        {
            Int32 lLen = 6;
            byte[] bytes = new byte[]{0,0,0,0,0,0};
            // The four address bytes are read as an Int32 in machine byte order, which is the
            // layout SendARP expects; lLen passes the buffer size in and gets the written length
            // back.
            SendARP(BitConverter.ToInt32(ipAddress.GetAddressBytes(), 0),
                0, bytes, ref lLen);

            return bytes;
        }
    }
}
