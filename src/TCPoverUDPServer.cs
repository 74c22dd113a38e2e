/*
 * Opens the UDP side on a fixed port in server mode; a new peer's sequence 0 dials remtcp.
 */
using System.Net;
using System.Net.Sockets;

namespace TCPoverUDP
{
    public class TCPoverUDPServer
    {
        UDPReceiver udpreceiver;

        // ctor
        public TCPoverUDPServer(int udpport, IPEndPoint remtcp)
        {
            udpreceiver = new UDPReceiver(udpport, remtcp, true);
        }


    }
}
