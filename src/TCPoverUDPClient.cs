using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TCPoverUDP
{
    /// <summary>
    /// Local side: accepts TCP connections and tunnels each one over UDP to the remote end.
    /// </summary>
    public class TCPoverUDPClient
    {
        TcpListener myListener;
        TCPReceiver tcpreceiver;
        IPEndPoint UDPDest;
        int TCPPort;
        Thread managelisten;
        public bool End = false;

        public TCPoverUDPClient(int tcpport, IPEndPoint remudp)
        {
            TCPPort = tcpport;
            UDPDest = remudp;
            myListener = new TcpListener(tcpport);
            // avvia il thread di ascolto per attendere connessioni tcp in arrivo
            managelisten = new Thread(new ThreadStart(ManageListen));
            managelisten.Start();
        }

        public void Stop()
        {
            End = true;
            lock (this)
                if (tcpreceiver != null)
                    tcpreceiver.Stop();
            // Stopping the listener makes AcceptTcpClient throw, which ends ManageListen.
            myListener.Stop();
        }

        void ManageListen()
        {
            // mette in ascolto il listener e attende che arrivi una notifica di connessione tcp in ingresso
            try
            {
                myListener.Start();
                while (!End)
                {
                    TcpClient tcpclient = myListener.AcceptTcpClient();
                    Console.WriteLine("TCPoverUDPClient.ManageListen: new TCP connection.");
                    // il receiver parte nel ctor: Stop attende che sia assegnato per chiuderlo
                    lock (this)
                        tcpreceiver = new TCPReceiver(tcpclient, UDPDest);
                    // Connections are handled one at a time: the next accept waits until this
                    // tunnel has ended.
                    tcpreceiver.managetcp.Join();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ManageListen: " + e.Message);
            }
        }
    }
}
