/*
 * The host's command transport: a request/reply exchange over TCP bound to the loopback address.
 * A request is the component ID, the data length and the data; the reply is the length and the
 * data. The port is the setting PELRAVEL_PORT (default 23999).
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CS_CommonAPI
{
    public static class C_Server
    {
        private static TcpListener Listener = null;

        /// <summary>
        /// Both server and client read this on every use, so the two ends meet only when they see
        /// the same setting; a missing or non-numeric value gives 23999.
        /// </summary>
        internal static int Port
        {
            get
            {
                int port;
                return int.TryParse(Environment.GetEnvironmentVariable("PELRAVEL_PORT"), out port) ? port : 23999;
            }
        }

        public static void Start(DataResponse Handler)
        {
            // Binding to the loopback address means only processes on this machine can connect.
            Listener = new TcpListener(IPAddress.Loopback, Port);
            Listener.Start();
            // The loop holds its own reference, so Stop clearing Listener leaves it intact; Stop
            // makes AcceptTcpClient throw, and that ends the loop.
            TcpListener listener = Listener;
            // This is a foreground thread, so it keeps the process running until Stop ends the
            // loop.
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch { return; }
                    // Each connection is served on the thread pool, so a slow handler does not
                    // hold up accepting the next one.
                    ThreadPool.QueueUserWorkItem(_ => Serve(client, Handler));
                }
            }).Start();
        }

        public static void Stop()
        {
            if (Listener != null) Listener.Stop();
            Listener = null;
        }

        private static void Serve(TcpClient client, DataResponse Handler)
        {
            using (client)
            {
                try
                {
                    BinaryReader reader = new BinaryReader(client.GetStream());
                    Struct_RequestData request = new Struct_RequestData();
                    // BinaryReader reads little-endian Int32 values, matching C_Client's writer:
                    // ID 5 with 3 data bytes arrives as 4 + 4 + 3 = 11 bytes.
                    request.ID = reader.ReadInt32();
                    request.Data = reader.ReadBytes(reader.ReadInt32());
                    // A null reply from the handler goes out as a length of 0 with no data.
                    byte[] reply = Handler(request) ?? new byte[0];
                    BinaryWriter writer = new BinaryWriter(client.GetStream());
                    writer.Write(reply.Length);
                    writer.Write(reply);
                    writer.Flush();
                }
                catch (Exception ex)
                {
                    // A short or closed stream ends the exchange here without a reply, so the
                    // client's own read fails and it returns an empty array.
                    C_Log.Print("Command server : " + ex.Message);
                }
            }
        }
    }

    public static class C_Client
    {
        /// <summary>Sends one request to the host; an empty reply when the host is not reached.</summary>
        public static byte[] SendData(int ID, byte[] Data)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, C_Server.Port);
                    BinaryWriter writer = new BinaryWriter(client.GetStream());
                    writer.Write(ID);
                    // A null Data throws here, which also ends in the empty reply.
                    writer.Write(Data.Length);
                    writer.Write(Data);
                    writer.Flush();
                    BinaryReader reader = new BinaryReader(client.GetStream());
                    return reader.ReadBytes(reader.ReadInt32());
                }
            }
            catch (Exception)
            {
                // The caller cannot tell a failure apart from a host that replied with no data,
                // since both give an empty array.
                return new byte[0];
            }
        }
    }
}
