// Shared part of the Lutron device stand-ins (not a stand-in itself): a TCP listener on a
// loopback address that hands each received line to the device and records it.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LutronStandIns
{
    public abstract class LineServer : IDisposable
    {
        readonly TcpListener listener;
        readonly List<LineSession> sessions = new List<LineSession>();
        readonly List<string> received = new List<string>();

        protected LineServer(string host, int port)
        {
            listener = new TcpListener(IPAddress.Parse(host), port);
        }

        /// <summary>The TCP port it listens on (the one it got when given 0).</summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public int Connections
        {
            get
            {
                lock (sessions)
                {
                    return sessions.Count;
                }
            }
        }

        /// <summary>The lines received that the device recorded, in order.</summary>
        public List<string> Received
        {
            get
            {
                lock (received)
                {
                    return new List<string>(received);
                }
            }
        }

        protected void Record(string line)
        {
            lock (received)
            {
                received.Add(line);
            }
        }

        protected abstract void OnConnect(LineSession session);

        protected abstract void OnLine(LineSession session, string line);

        /// <summary>Called by the device's constructor once its state is set up.</summary>
        protected void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        protected void Broadcast(string text)
        {
            LineSession[] all;
            lock (sessions)
            {
                all = sessions.ToArray();
            }
            foreach (LineSession s in all)
            {
                s.Send(text);
            }
        }

        /// <summary>Hands each complete line of data to the device.</summary>
        protected void Feed(LineSession session, string data)
        {
            foreach (string line in session.Split(data))
            {
                OnLine(session, line);
            }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            var session = new LineSession(text =>
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            });
            session.Closer = client;
            lock (sessions)
            {
                sessions.Add(session);
            }
            try
            {
                OnConnect(session);
                var buffer = new byte[1024];
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Feed(session, System.Text.Encoding.ASCII.GetString(buffer, 0, n));
                }
            }
            catch (Exception)
            {
                // The client went away or the device was disposed.
            }
            finally
            {
                lock (sessions)
                {
                    sessions.Remove(session);
                }
                client.Dispose();
            }
        }

        public virtual void Dispose()
        {
            listener.Stop();
            lock (sessions)
            {
                foreach (LineSession s in sessions)
                {
                    s.Closer?.Dispose();
                }
            }
        }
    }
}
