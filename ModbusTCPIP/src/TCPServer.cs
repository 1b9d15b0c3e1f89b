using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace ModbusTCPIP
{
    /// <summary>
    /// Server TCP
    /// </summary>
    public class TCPServer
    {
        // Port of the server
        private readonly ushort port;

        // Ip of the server
        private readonly IPAddress ipAdress;

        // Instance of TCP server
        readonly TcpListener server;

        // List of connected clients
        private readonly HashSet<TcpClient> clients;

        // Dictiorlay of connect clients by ipEndPoint
        private readonly Dictionary<String, TcpClient> dctClient;

        // Event raise when a client connected
        public event EventHandler<TCPClientConnectionEventArgs> ClientConnected;

        // Event raise when a client disconnected
        public event EventHandler<TCPClientConnectionEventArgs> ClientDisconnected;

        // Event raise when a client send data
        public event EventHandler<TCPClientDataReceivedEventArgs> DataReceived;

        // if server running
        protected bool running;

        // Reset event used to control the connection of new client
        private readonly EventWaitHandle WaitingStartingClient;

        /// <summary>
        /// Initialises the TCP server
        /// </summary>
        /// <param name="ipAdress">IpAdress of the server</param>
        /// <param name="port">Open port of the server</param>
        public TCPServer(String ipAdress, ushort port)
        {
            // Throws FormatException if the address text is not a valid IP address.
            this.ipAdress = IPAddress.Parse(ipAdress);
            this.port = port;
            server = new TcpListener(this.ipAdress, this.port);
            clients = new HashSet<TcpClient>();
            dctClient = new Dictionary<string, TcpClient>();
            running = false;
            // AutoReset lets each Set release exactly one wait of the accept loop.
            WaitingStartingClient = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        /// <summary>
        /// Get a connected client by its IPEndPoint (string format)
        /// </summary>
        /// <param name="endPoint">IpEndPoint of the client</param>
        /// <returns></returns>
        public TcpClient GetClient(String endPoint)
        {
            // Returns null when no client is stored under this endpoint string.
            lock (clients)
            {
                if (dctClient.ContainsKey(endPoint))
                    return dctClient[endPoint];
            }
            return null;
        }
        /// <summary>
        /// Get a client by its connection order
        /// </summary>
        /// <param name="connexionOrder">The conection order</param>
        /// <returns></returns>
        public TcpClient GetClient(int connexionOrder)
        {
            // Connection order is taken from the dictionary's enumeration order, for an index from
            // 0 to Count - 1. A negative index is not rejected here.
            lock (clients)
            {
                if (dctClient.Count > connexionOrder)
                    return dctClient.ElementAt(connexionOrder).Value;
            }
            return null;
        }

        #region Server management
        /// <summary>
        /// Start the server.
        /// </summary>
        public void StartServer()
        {
            running = true;
            server.Start();
            new Thread(new ThreadStart(WaitForConnexion)).Start();
        }

        /// <summary>
        /// Close the server.
        /// </summary>
        public void CloseServer()
        {
            running = false;
            // Set before Stop so the accept thread leaves its wait and sees running as false;
            // otherwise it could stay blocked on the handle.
            WaitingStartingClient.Set();
            server.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                    client.Close();
            }
        }


        /// <summary>
        /// Send data to the client
        /// </summary>
        /// <param name="iPEndPoint">Client's IPEndPoint</param>
        /// <param name="data">bytes send to the client</param>
        /// <returns></returns>
        public bool Write(String iPEndPoint, List<byte> data)
        {
            // Any write failure, such as a closed socket, is caught and reported as false.
            try
            {
                lock (clients)
                {
                    if (dctClient.ContainsKey(iPEndPoint))
                    {
                        dctClient[iPEndPoint].GetStream().Write(data.ToArray(), 0, data.Count);
                        return true;
                    }
                }
            }
            catch { }
            return false;

        }

        /// <summary>
        /// Send data to the client
        /// </summary>
        /// <param name="client">The client</param>
        /// <param name="data">bytes send to the client</param>
        /// <returns></returns>
        public bool Write(TcpClient client, List<byte> data)
        {
            try
            {
                // Only clients this server accepted and still holds are written to; any other
                // client returns false.
                lock (clients)
                {
                    if (dctClient.ContainsValue(client))
                    {
                        client.GetStream().Write(data.ToArray(), 0, data.Count);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }


        #endregion

        #region Private
        /// <summary>
        /// Thread that wait for client's connexion
        /// </summary>
        private void WaitForConnexion()
        {
            while (running)
            {
                // Only one accept is pending at a time: the loop blocks until ClientReader signals
                // after the new client is registered, or until CloseServer sets the handle so the
                // running flag is read again.
                server.BeginAcceptTcpClient(new AsyncCallback(ClientReader), server);
                WaitingStartingClient.WaitOne();
            }
        }

        /// <summary>
        /// Thread that wait for client's data.
        /// </summary>
        /// <param name="asyncResult">CAllback result</param>
        private void ClientReader(IAsyncResult asyncResult)
        {
            TcpClient client = null;
            NetworkStream stream = null;
            IPEndPoint endPoint = null;
            try
            {
                //Get the client that connected
                client = ((TcpListener)asyncResult.AsyncState).EndAcceptTcpClient(asyncResult);
                lock (clients)
                    clients.Add(client);

                // Get connexions infos
                stream = client.GetStream();
                // The key is the remote endpoint in "address:port" form, so two connections from
                // the same host are told apart by port.
                endPoint = (IPEndPoint)client.Client.RemoteEndPoint;

                // Store client informations
                lock (clients)
                    dctClient.Add(endPoint.ToString(), client);

                // Raise the connexion event
                ClientConnected?.Invoke(this, new TCPClientConnectionEventArgs(endPoint));


                // Unblock accept for the next client
                WaitingStartingClient.Set();

                //While client is connected
                while (running && client.Connected)
                {
                    // Read to the end of the client's sock; 260 bytes hold the largest Modbus TCP
                    // frame
                    byte[] resultBuilder = new byte[260];
                    int bytesRead = stream.Read(resultBuilder, 0, resultBuilder.Length);
                    // Zero bytes means the client closed its side; this leaves the loop and goes
                    // to the disconnect cleanup.
                    if (bytesRead == 0)
                        break;

                    List<byte> result;
                    // Only the bytes actually read are kept; with a 260-byte buffer and 10 bytes
                    // read, Data holds 10 bytes.
                    result = result = resultBuilder.Take(bytesRead).ToList();

                    // Raise evvent
                    DataReceived?.Invoke(this, new TCPClientDataReceivedEventArgs(client, result));
                    // Each read returns at most 260 bytes, one whole frame, but TCP may still
                    // split a message across events or join several in one.
                    Thread.Sleep(1);
                }
            }
            catch
            {

            }
            finally
            {
                // Close accpet stream
                stream?.Close();

                // Close client socket
                client?.Close();
                // Runs even when the accept itself failed; client is then null and nothing is
                // removed.
                lock (clients)
                    clients.Remove(client);

                // raise disconnected event
                if (endPoint != null)
                {
                    ClientDisconnected?.Invoke(this, new TCPClientConnectionEventArgs(endPoint));
                    // The connection event is raised before the key is removed, so a handler can
                    // still look the client up by its endpoint.
                    lock (clients)
                        dctClient.Remove(endPoint.ToString());
                }

            }

        }

        #endregion

        #region Nested classes
        public class TCPClientConnectionEventArgs : EventArgs
        {
            public IPEndPoint EndPoint { get; }

            public TCPClientConnectionEventArgs(IPEndPoint endPoint)
            {
                EndPoint = endPoint;
            }

        }


        public class TCPClientDataReceivedEventArgs : EventArgs
        {
            public TcpClient Client { get; }

            public List<byte> Data { get; }

            public TCPClientDataReceivedEventArgs(TcpClient client, List<byte> data)
            {
                Client = client;
                Data = data;
            }

        }
        #endregion
    }
}
