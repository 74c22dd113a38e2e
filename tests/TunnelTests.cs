/*
 * Exercises a TCP-over-UDP tunnel end to end over loopback. Each test owns a real TCP listener as
 * the destination and builds a server and a client pointing at it. It then connects as a user over
 * TCP and checks what arrives at the destination and back. One test launches the program as a
 * separate process. Another speaks the UDP packet format directly to a server: a type byte (1 ACK,
 * 2 DATA, 3 FIN), a four-byte sequence number, then the payload. Cleanup actions are collected as
 * the test runs and executed on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TCPoverUDP;
using Xunit;

namespace TCPoverUDP.Tests
{
    public class TunnelTests : IDisposable
    {
        // la destinazione del test e quello che va fermato alla fine
        TcpListener dest = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Cleanup actions in registration order; a replaced destination listener appends its own
        /// Stop, so the stopped one is simply stopped again.
        /// </summary>
        List<Action> stops = new List<Action>();

        public TunnelTests()
        {
            dest.Start();
            stops.Add(dest.Stop);
        }

        /// <summary>
        /// xUnit builds a fresh instance per test, so every test gets its own destination and its
        /// own cleanup list.
        /// </summary>
        public void Dispose() => stops.ForEach(stop => stop());

        // server come in Program, verso la destinazione del test; restituisce la sua porta UDP
        int Server()
        {
            // A free UDP port is found by binding port 0 and reading the assigned number. The
            // socket is released before the server is built so the server can bind that port.
            int udpport;
            using (var u = new UdpClient(0))
                udpport = ((IPEndPoint)u.Client.LocalEndPoint).Port;
            new TCPoverUDPServer(udpport, (IPEndPoint)dest.LocalEndpoint);
            return udpport;
        }

        // client come in Program, verso il server, su una porta TCP libera
        TCPoverUDPClient Client(int udpport, out int tcpport)
        {
            // Same free-port trick for TCP; the listener is stopped so the tunnel client can
            // listen on the port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            tcpport = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var client = new TCPoverUDPClient(tcpport, new IPEndPoint(IPAddress.Loopback, udpport));
            stops.Add(client.Stop);
            return client;
        }

        // il listener parte in un thread: riprova finché accetta
        static NetworkStream Connect(int port)
        {
            // A failure is caught only while i < 50, with 200 ms between tries. That gives 51
            // attempts over about 10 s before the SocketException escapes.
            for (int i = 0; ; i++)
            {
                try
                {
                    var c = new TcpClient();
                    c.Connect(IPAddress.Loopback, port);
                    // A 10 s receive timeout makes a read that gets no data fail instead of
                    // hanging the test.
                    c.ReceiveTimeout = 10000;
                    return c.GetStream();
                }
                catch (SocketException) when (i < 50) { Thread.Sleep(200); }
            }
        }

        NetworkStream Accept()
        {
            // Poll takes microseconds, so this waits up to 10 s for a pending connection before
            // the blocking accept.
            Assert.True(dest.Server.Poll(10000000, SelectMode.SelectRead), "no connection reached the destination");
            var c = dest.AcceptTcpClient();
            c.ReceiveTimeout = 10000;
            return c.GetStream();
        }

        static void Send(NetworkStream s, string text) => s.Write(Encoding.ASCII.GetBytes(text));

        static string Read(NetworkStream s, int n)
        {
            var buf = new byte[n];
            // ReadExactly throws if the stream ends before n bytes arrive, so a short relay fails
            // the test.
            s.ReadExactly(buf);
            return Encoding.ASCII.GetString(buf);
        }

        [Fact]
        public void ProgramRelaysToTheDestinationGivenOnTheCommandLine()
        {
            // Runs the built assembly with the destination host and port; the user then connects
            // to 8080, the port the program listens on here.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(typeof(TCPoverUDPClient).Assembly.Location);
            psi.ArgumentList.Add("127.0.0.1");
            psi.ArgumentList.Add(((IPEndPoint)dest.LocalEndpoint).Port.ToString());
            var proc = Process.Start(psi);
            stops.Add(() => proc.Kill());
            // Reading stdout asynchronously keeps the child from blocking on a full output pipe.
            proc.BeginOutputReadLine();
            var user = Connect(8080);
            Send(user, "GET /");
            var d = Accept();
            Assert.Equal("GET /", Read(d, 5));
            Send(d, "200 OK");
            Assert.Equal("200 OK", Read(user, 6));
        }

        [Fact]
        public void RelaysBothWaysInOrderWhateverTheSize()
        {
            Client(Server(), out int port);
            var user = Connect(port);
            Send(user, "first ");
            var d = Accept();
            Send(user, "second");
            // Both writes arrive as one 12-byte run, in order, on a single destination connection.
            Assert.Equal("first second", Read(d, 12));
            byte[] big = new byte[300000];
            new Random(1).NextBytes(big);
            // The large write runs on another thread so the test thread can read concurrently
            // while data moves through the tunnel.
            var writer = new Thread(() => { Send(d, "ok"); d.Write(big); });
            writer.Start();
            Assert.Equal("ok", Read(user, 2));
            var got = new byte[big.Length];
            user.ReadExactly(got);
            writer.Join();
            Assert.True(big.SequenceEqual(got));
        }

        [Fact]
        public void ClosingEitherEndClosesTheOtherAndTheNextConnectionIsServed()
        {
            Client(Server(), out int port);
            // chiude l'utente: la destinazione vede la chiusura
            var user = Connect(port);
            Send(user, "a");
            var d = Accept();
            Assert.Equal("a", Read(d, 1));
            user.Close();
            // A zero-byte read means end of stream: closing the user closed the destination side.
            Assert.Equal(0, d.Read(new byte[1]));
            // la connessione successiva ha una nuova connessione alla destinazione; chiude la destinazione
            user = Connect(port);
            Send(user, "b");
            d = Accept();
            Assert.Equal("b", Read(d, 1));
            Send(d, "c");
            Assert.Equal("c", Read(user, 1));
            d.Close();
            Assert.Equal(0, user.Read(new byte[1]));
        }

        [Fact]
        public void OneServerKeepsSeveralClientsApart()
        {
            // Two clients share one server UDP port, so the server must keep their traffic apart.
            int udpport = Server();
            Client(udpport, out int port1);
            Client(udpport, out int port2);
            var user1 = Connect(port1);
            var user2 = Connect(port2);
            NetworkStream da = null, db = null;
            // la destinazione rimanda indietro quello che riceve
            for (int round = 1; round <= 2; round++)
            {
                Send(user1, "one" + round);
                Send(user2, "two" + round);
                if (da == null)
                {
                    da = Accept();
                    db = Accept();
                }
                // The destination echoes, so the test need not know which accepted stream belongs
                // to which user. Each echo must return to its own user.
                Send(da, Read(da, 4));
                Send(db, Read(db, 4));
                Assert.Equal("one" + round, Read(user1, 4));
                Assert.Equal("two" + round, Read(user2, 4));
            }
        }

        /// <summary>
        /// Builds the wire format with BitConverter's machine byte order. For example, Packet(2, 1,
        /// "zz") is 7 bytes: 2, the four bytes of 1, then "zz".
        /// </summary>
        static byte[] Packet(byte type, int seq, string payload)
        {
            return new[] { type }.Concat(BitConverter.GetBytes(seq)).Concat(Encoding.ASCII.GetBytes(payload)).ToArray();
        }

        static (byte type, int seq, string payload) Receive(UdpClient peer)
        {
            IPEndPoint from = null;
            byte[] data = peer.Receive(ref from);
            // Payload starts after the 5-byte header; Receive throws SocketException once the
            // receive timeout passes.
            return (data[0], BitConverter.ToInt32(data, 1), Encoding.ASCII.GetString(data, 5, data.Length - 5));
        }

        [Fact]
        public void ServerFollowsTheLossAndOrderRules()
        {
            using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            peer.Connect(IPAddress.Loopback, Server());
            // 2.5 s exceeds the 1.5 s resend interval, so one Receive catches a resend, while
            // silence shows up as a timeout.
            peer.Client.ReceiveTimeout = 2500;

            // destinazione chiusa: il primo pacchetto non riceve l'ACK, e la sua ripetizione passa quando la destinazione c'è
            var ep = (IPEndPoint)dest.LocalEndpoint;
            // With no destination listening, the server sends no ACK for the first DATA.
            dest.Stop();
            peer.Send(Packet(2, 0, "ab"));
            Assert.Throws<SocketException>(() => Receive(peer));
            dest = new TcpListener(ep);
            dest.Start();
            stops.Add(dest.Stop);

            // datagramma corto e primo pacchetto con seq diversa da 0: ignorati
            peer.Send(new byte[] { 2, 0, 0, 0 });
            peer.Send(Packet(2, 1, "zz"));
            // After 500 ms, neither a destination connection nor any reply may exist.
            Thread.Sleep(500);
            Assert.False(dest.Pending());
            Assert.Equal(0, peer.Available);

            // un duplicato riceve di nuovo l'ACK ma è scritto una volta sola
            peer.Send(Packet(2, 0, "ab"));
            Assert.Equal((1, 0, ""), Receive(peer));
            var d = Accept();
            peer.Send(Packet(2, 0, "ab"));
            Assert.Equal((1, 0, ""), Receive(peer));
            peer.Send(Packet(2, 1, "cd"));
            Assert.Equal((1, 1, ""), Receive(peer));
            Assert.Equal("abcd", Read(d, 4));

            // senza il suo ACK il DATA è rispedito ogni 1,5 s; un ACK di un'altra seq è ignorato
            Send(d, "xy");
            // The server numbers its own DATA from 0, independently of the peer's sequence.
            Assert.Equal((2, 0, "xy"), Receive(peer));
            var sw = Stopwatch.StartNew();
            Assert.Equal((2, 0, "xy"), Receive(peer));
            // A window around 1.5 s for the resend.
            Assert.InRange(sw.ElapsedMilliseconds, 1000, 2400);
            peer.Send(Packet(1, 3, ""));
            Assert.Equal((2, 0, "xy"), Receive(peer));
            peer.Send(Packet(1, 0, ""));
            Assert.Throws<SocketException>(() => Receive(peer));

            // un pacchetto oltre la seq attesa chiude la connessione, e il server manda il FIN
            peer.Send(Packet(2, 5, "late"));
            Assert.Equal(0, d.Read(new byte[1]));
            var fin = Receive(peer);
            Assert.Equal((3, 1), (fin.type, fin.seq));
            peer.Send(Packet(1, 1, ""));
        }

        [Fact]
        public void StopEndsTheConnectionAndTheListening()
        {
            var client = Client(Server(), out int port);
            var user = Connect(port);
            Send(user, "a");
            var d = Accept();
            Assert.Equal("a", Read(d, 1));
            // Stop must close the relayed destination connection and the TCP listener, so a new
            // connect is refused.
            client.Stop();
            Assert.Equal(0, d.Read(new byte[1]));
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }
    }
}
