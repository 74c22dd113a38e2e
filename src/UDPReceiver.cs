using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Threading;

namespace TCPoverUDP
{
    /// <summary>
    /// Demultiplexes datagrams by remote endpoint to the TCPReceiver registered for it.
    /// </summary>
    class UDPReceiver
    {
        /// <summary>
        /// Header: 1 type byte plus a 4-byte Int32 sequence in machine byte order.
        /// </summary>
        public const int UDPTHLength = 5;
        public TcpClient tcpclient;
        public UdpClient udpclient;
        Thread manageudp;
        Hashtable ht = Hashtable.Synchronized(new Hashtable());
        public string LogLabel = "";
        int seq_number_rx = 0;
        TCPReceiver tcpreceiver;
        // determina se UDPReceiver viene usato dal server o dal client
        bool server;
        IPEndPoint TCPDest;
        bool End;

        public enum PckType : byte
        {
            /// <summary>
            /// Type values start at 1; a first byte of 0 or above 3 is dropped silently.
            /// </summary>
            ACK = 1,
            DATA,
            FIN
        }

        // ctor usato da un TCPreceiver che contiene una connessione TCP
        public UDPReceiver(IPEndPoint ipendpoint, TCPReceiver tcprec)
        {
            // memorizza l'endpoint e il riferimento al tcpreceiver
            ht[ipendpoint] = tcprec;
            // assegna una porta UDP che ascolta
            udpclient = new UdpClient(0);
            // avvia la ricezione asincrona dei dati
            manageudp = new Thread(new ThreadStart(ManageUDP));
            manageudp.Start();
        }

        // ctor usato dal client o dal server
        public UDPReceiver(int udpport, IPEndPoint remtcp, bool isserver)
        {
            server = isserver;
            TCPDest = remtcp;
            // usa la porta UDP indicata
            udpclient = new UdpClient(udpport);
            // avvia la ricezione asincrona dei dati
            manageudp = new Thread(new ThreadStart(ManageUDP));
            manageudp.Start();
        }

        public void ManageUDP()
        {
            try
            {
                while (!End)
                {
                    // Empty by default so a failed Receive is skipped by the length check below.
                    byte[] data = new byte[0];
                    IPEndPoint remote_endpoint = new IPEndPoint(0, 0);
                    try
                    {
                        data = udpclient.Receive(ref remote_endpoint);
                    }
                    catch (SocketException s)
                    {
                        Console.WriteLine(DateTime.Now.ToString("G") + " ManageUDP: Eccezione nella UdpClient.Receive. SocketErrorCode: " + s.SocketErrorCode);
                    }
                    try
                    {
                        // estrae la seq dal 2° al 5° byte
                        if (data.Length >= UDPTHLength)
                        {
                            // Sequence occupies bytes 1-4.
                            int seq = BitConverter.ToInt32(data, 1);
                            // recupera il tcpreceiver, eventualmente lo crea se è una nuova connessione
                            TCPReceiver tcprec = GetTCPReceiver(remote_endpoint, seq);
                            // Datagrams from unknown endpoints that open no connection are only
                            // logged.
                            if (tcprec == null)
                            {
                                Console.WriteLine(DateTime.Now.ToString("G") + " ManageUDP: Received " + data.Length + " data from " + remote_endpoint + ".");
                                continue;
                            }
                            if (data[0] == (byte)PckType.ACK)
                            {
                                Console.WriteLine(DateTime.Now.ToString("G") + " ManageUDP: Port " + ((IPEndPoint)udpclient.Client.LocalEndPoint).Port + " received an ACK Seq:" + seq + ".");
                                tcprec.ReceivedACK(seq);
                            }
                            if (data[0] == (byte)PckType.DATA)
                            {
                                Console.WriteLine(DateTime.Now.ToString("G") + " ManageUDP: Port " + ((IPEndPoint)udpclient.Client.LocalEndPoint).Port + " received " + data.Length + " bytes of data Seq: " + seq + ".");
                                tcprec.ReceivedData(data, seq);
                            }
                            if (data[0] == (byte)PckType.FIN)
                            {
                                Console.WriteLine(DateTime.Now.ToString("G") + " ManageUDP: Port " + ((IPEndPoint)udpclient.Client.LocalEndPoint).Port + " received FIN packet Seq: " + seq + ".");
                                tcprec.ReceivedFIN(seq);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("ManageUDP: Eccezione nella gestione dei dati ricevuti.");
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ManageUDP: " + e.Message);
            }

        }
        public void RemoveTCPReceiver(IPEndPoint rem)
        {
            Console.WriteLine("RemoveTCPReceiver: Remote {0}, server {1}", rem, server);
            if (ht.ContainsKey(rem))
                ht.Remove(rem);
            // se non è il server, alla prima FIN termina il thread
            if (!server)
            {
                End = true;
                udpclient.Close();
            }
        }
        TCPReceiver GetTCPReceiver(IPEndPoint rem, int seq)
        {
            if (ht.ContainsKey(rem))
                return (TCPReceiver)ht[rem];
            // Client side never creates receivers from incoming datagrams; connections start from
            // local TCP.
            if (server)
            {
                // se il server riceve un primo pkt, apre subito una connessione tcp, mentre il client prima di aprirne una aspetta una connessione TCP da parte dell'utente locale
                if (seq == 0)
                {
                    TCPReceiver tcpr = new TCPReceiver(TCPDest, rem, this);
                    // se la connessione tcp non riesce non risponde: il client ripeterà il pkt
                    if (!tcpr.Connect())
                        return null;
                    ht[rem] = tcpr;
                    return tcpr;
                }
            }
            else
                return null;
            return null;
        }
        public void SendACK(IPEndPoint rem)
        {
        }
        public void SendData(IPEndPoint rem, TCPReceiver rec, byte[] data, int len)
        {
            // Registers the destination so its replies reach this receiver.
            if (!ht.ContainsKey(rem))
                ht[rem] = rec;
            udpclient.Send(data, len, rem);
        }
    }
}
