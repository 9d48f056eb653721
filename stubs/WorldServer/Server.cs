// A plain stand-in for the world server that the agents talk to; the real one is a separate
// simulation program that is not in this repository.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WorldServer
{
    /// <summary>
    /// Listens on a TCP port and serves each connection on its own thread, one request line and
    /// one reply line at a time, all over one world.
    /// </summary>
    public class Server
    {
        private readonly TcpListener listener;
        private readonly World world = new World();
        private readonly List<TcpClient> clients = new List<TcpClient>();

        /// <summary>
        /// Port 0 takes any free port; Port tells which once started.
        /// </summary>
        public Server(string address, int port)
        {
            listener = new TcpListener(IPAddress.Parse(address), port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                clients.ForEach(c => c.Close());
            }
            world.Dispose();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    writer.WriteLine(world.Handle(line));
                }
            }
            catch (IOException)
            {
                // The connection was closed.
            }
            catch (ObjectDisposedException)
            {
            }
            client.Close();
            lock (clients)
            {
                clients.Remove(client);
            }
        }
    }
}
