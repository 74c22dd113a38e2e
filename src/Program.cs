using System.Net;
using System.Net.Sockets;

namespace TCPoverUDP
{
    class Program
    {
        static void Main(string[] args)
        {
            TCPoverUDPServer myserver = new TCPoverUDPServer(42424, new IPEndPoint(Dns.GetHostAddresses("www.repubblica.it")[0], 80));
            TCPoverUDPClient myclient = new TCPoverUDPClient(8080, new IPEndPoint(IPAddress.Loopback, 42424));
        }
    }
}
