/*
 * Runs both tunnel ends in one process: TCP accepted on 8080 travels over loopback UDP to port
 * 42424, then on as TCP to the target.
 */
using System.Net;
using System.Net.Sockets;

namespace TCPoverUDP
{
    class Program
    {
        static void Main(string[] args)
        {
            // destinazione: host e porta dagli argomenti, altrimenti quella predefinita
            string host = args.Length > 0 ? args[0] : "www.repubblica.it";
            int port = args.Length > 1 ? int.Parse(args[1]) : 80;
            TCPoverUDPServer myserver = new TCPoverUDPServer(42424, new IPEndPoint(Dns.GetHostAddresses(host)[0], port));
            // Main then returns; the foreground threads started by both objects keep the process
            // alive.
            TCPoverUDPClient myclient = new TCPoverUDPClient(8080, new IPEndPoint(IPAddress.Loopback, 42424));
        }
    }
}
