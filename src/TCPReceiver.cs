/*
 * Bridges one TCP connection to a UDP peer with stop-and-wait delivery. A thread in ManageTCP
 * reads a TCP chunk in after a 5-byte header (type byte plus sequence). It sends the chunk through
 * the UDPReceiver and resends until ReceivedACK, called on the UDP thread, signals EventACK for
 * the current sequence. Incoming DATA is acknowledged, and it is written to the stream only when
 * its sequence is the expected one. When the TCP side ends, a FIN is sent unless one arrived, and
 * the entry is removed from the UDPReceiver.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace TCPoverUDP
{
    class TCPReceiver
    {
        public TcpClient tcpclient;
        public UDPReceiver udpreceiver;
        public IPEndPoint TCPDest ;
        public IPEndPoint UDPDest ;
        /// <summary>
        /// Incremented before each send, so the first DATA carries 0, the only sequence that makes
        /// a server-mode UDPReceiver open a new TCP connection.
        /// </summary>
        int seq_number_tx = -1;
        /// <summary>
        /// Next sequence expected from the peer.
        /// </summary>
        int seq_number_rx = 0;
        protected byte[] tcpbuff = new byte[65536];
        int ntcpbuff;
        protected byte[] ackbuff = new byte[UDPReceiver.UDPTHLength];
        bool FINreceived;
        /// <summary>
        /// Shared between the sending thread waiting for an ACK and the UDP thread that sets it.
        /// </summary>
        AutoResetEvent EventACK = new AutoResetEvent(false);
        public string LogLabel = "";
        public NetworkStream nts;
        public Thread managetcp;
        public bool End;

        // ctor usato dal server
        public TCPReceiver(TcpClient tcpcl, IPEndPoint udpdest)
        {
            tcpclient = tcpcl;
            nts = tcpclient.GetStream();
            UDPDest = udpdest;
            // The new UDPReceiver binds an OS-chosen port and maps udpdest to this object, so the
            // peer's replies are routed back here; it must exist before ManageTCP starts sending.
            udpreceiver = new UDPReceiver(udpdest, this);
            // avvia la ricezione asincrona dei dati
            managetcp = new Thread(new ThreadStart(ManageTCP));
            managetcp.Start();
        }

        // ctor usato dal client
        public TCPReceiver(IPEndPoint tcpdest, IPEndPoint udpdest, UDPReceiver udprec)
        {
            // No TCP connection exists yet; Connect must succeed before nts is usable.
            udpreceiver = udprec;
            TCPDest = tcpdest;
            UDPDest = udpdest;
        }

        public void Stop()
        {
            // Closing the stream makes the blocked Read in ManageTCP throw, ending its loop.
            End = true;
            if (nts != null)
                nts.Close();
        }

        // usato dal client
        public bool Connect()
        {
            try
            {
                ConnectTCP();
                // avvia la ricezione asincrona dei dati
                managetcp = new Thread(new ThreadStart(ManageTCP));
                managetcp.Start();
            }
            catch
            {
                // A false result makes GetTCPReceiver drop the datagram, so the peer's
                // retransmission retries the connect.
                return false;
            }
            return true;
        }

        // solo parte TCP
        public void ConnectTCP()
        {
            tcpclient = new TcpClient();
            tcpclient.Connect(TCPDest);
            nts = tcpclient.GetStream();
        }

        public void ManageTCP()
        {
            Console.WriteLine("ManageTCP: starting...");
            try
            {
                while (!End)
                {
                    // legge max 65502 bytes messi dal 6° in poi (un datagramma UDP su IPv4 porta al massimo 65507 bytes)
                    int nread = nts.Read(tcpbuff, UDPReceiver.UDPTHLength, 65502);
                    // Zero bytes means the TCP peer closed its side.
                    if (nread == 0)
                        break;
                    Console.WriteLine("ManageTCP: Received {0} bytes of data.", nread);
                    // 45 tries at 1.5 s each give up after about 67.5 s without an ACK.
                    ntcpbuff = nread;
                    // lo spedisce via UDP
                    // aspetta l'ack
                    if (!WaitACK(45))
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            // If the peer's FIN already arrived, no FIN is sent back.
            Console.WriteLine(DateTime.Now.ToString("G") + " ManageTCP: TCP Connection Ended. Starting sending FIN...");
            // spedisce il FIN e attende l'ack
            if (!FINreceived)
                FINWaitACK(5);
            tcpclient.Close();
            // In a non-server UDPReceiver this also closes the UDP socket.
            udpreceiver.RemoveTCPReceiver(UDPDest);
        }
        bool FINWaitACK(int s)
        {
            // seq_number_tx is also read by ReceivedACK on the UDP thread.
            lock(this)
                seq_number_tx++;
            if (EventACK.WaitOne(0, true) == true)
                Console.WriteLine(DateTime.Now.ToString("G") + " WaitACK: Strange, EventACK already set.");
            // WaitOne(0) consumes and logs a leftover signal; the wait below then ends only on an
            // ACK for the new sequence.
            EventACK.Reset();
            for (int i = 0; i < s; i++)
            {
                SendData(UDPReceiver.PckType.FIN);
                // Each round resends the same datagram and waits up to 1.5 s.
                if (EventACK.WaitOne(1500, true))
                    return true;
            }
            return false;
        }
        bool WaitACK(int s)
        {
            lock (this)
                seq_number_tx++;
            if (EventACK.WaitOne(0, true) == true)
                Console.WriteLine(DateTime.Now.ToString("G") + " WaitACK: Strange, EventACK already set.");
            EventACK.Reset();
            for (int i = 0; i < s; i++)
            {
                SendData(UDPReceiver.PckType.DATA);
                if (EventACK.WaitOne(1500, true))
                    return true;
            }
            return false;
        }

        public void ReceivedACK(int seq)
        {
            lock (this)
                if (seq == seq_number_tx)
                {
                    Console.WriteLine(DateTime.Now.ToString("G") + " ReceivedACK: Received ACK Seq  = " + seq + ".");
                    EventACK.Set();
                }
                else
                    Console.WriteLine("Received a not matching ACK.");
        }

        public void ReceivedFIN(int seq)
        {
            Console.WriteLine("Received FIN.");
            FINreceived = true;
            // Older sequences are acknowledged again so the peer stops resending; closing
            // tcpclient then ends ManageTCP without a reply FIN.
            if (seq <= seq_number_rx)
                SendACK(seq);
            if (seq == seq_number_rx)
                seq_number_rx++;
            tcpclient.Close();
        }
        public void ReceivedData(byte[] data, int seq)
        {
            // Example with 3 expected: seq 2 is acknowledged but not written, seq 3 is
            // acknowledged, written and advances to 4, and seq 5 closes the connection
            // unacknowledged.
            if (seq <= seq_number_rx)
                SendACK(seq);
            if (seq == seq_number_rx)
            {
                seq_number_rx++;
                // The payload starts after the 5-byte header.
                nts.Write(data, UDPReceiver.UDPTHLength, data.Length - UDPReceiver.UDPTHLength);
            }
            if (seq > seq_number_rx)
                tcpclient.Close();
        }

        public void SendACK(int seq)
        {
            Console.WriteLine(DateTime.Now.ToString("G") + " SendACK: Sent ACK Seq=" + seq + ".");
            // An ACK is only the header: the type in byte 0 and the sequence in bytes 1 to 4.
            ackbuff[0] = (byte)UDPReceiver.PckType.ACK;
            BitConverter.GetBytes(seq).CopyTo(ackbuff, 1);
            udpreceiver.SendData(UDPDest, this, ackbuff, UDPReceiver.UDPTHLength);
        }
        
        public void SendData(UDPReceiver.PckType type)
        {
            Console.WriteLine(DateTime.Now.ToString("G") + " SendData: Sent " + (ntcpbuff + UDPReceiver.UDPTHLength) + " bytes of UDP data type " + type + " Seq: " + seq_number_tx + ".");
            // The header is written in place before the payload that was read from offset 5, so no
            // copy is made.
            tcpbuff[0] = (byte)type;
            BitConverter.GetBytes(seq_number_tx).CopyTo(tcpbuff, 1);
            udpreceiver.SendData(UDPDest, this, tcpbuff, ntcpbuff + UDPReceiver.UDPTHLength);
        }
    }
}
