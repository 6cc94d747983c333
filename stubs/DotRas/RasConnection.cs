// Stand-in for DotRas's active connections and their watcher, written from the project's calls.
// A connection is the TCP link that RasDialer opened; it ends when it is hung up or when the
// server closes the link.
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace DotRas
{
    public class RasConnection
    {
        private static readonly List<RasConnection> Active = new List<RasConnection>();
        private readonly TcpClient Link;

        internal RasConnection(String entryName, RasHandle handle, TcpClient link)
        {
            this.EntryName = entryName;
            this.Handle = handle;
            this.Link = link;
        }

        public String EntryName { get; }
        public RasHandle Handle { get; }

        public static RasConnection[] GetActiveConnections()
        {
            lock (Active)
            {
                return Active.ToArray();
            }
        }

        /// <summary>
        /// Joins the active connections and follows the link until it ends.
        /// </summary>
        internal async void Open()
        {
            lock (Active)
            {
                Active.Add(this);
            }
            RasConnectionWatcher.Raise(this, true);
            try
            {
                while (await this.Link.GetStream().ReadAsync(new Byte[256], 0, 256) > 0)
                {
                }
            }
            catch (Exception)
            {
                // The link was closed by HangUp.
            }
            this.HangUp();
        }

        /// <summary>
        /// Closes the link and leaves the active connections; does nothing the second time.
        /// </summary>
        public void HangUp()
        {
            Boolean removed;
            lock (Active)
            {
                removed = Active.Remove(this);
            }
            if (removed)
            {
                this.Link.Close();
                RasConnectionWatcher.Raise(this, false);
            }
        }
    }

    public class RasConnectionWatcher
    {
        private static readonly List<RasConnectionWatcher> Enabled = new List<RasConnectionWatcher>();

        public RasHandle Handle { get; set; }

        public event EventHandler<RasConnectionEventArgs> Connected;
        public event EventHandler<RasConnectionEventArgs> Disconnected;

        public Boolean EnableRaisingEvents
        {
            get
            {
                lock (Enabled)
                {
                    return Enabled.Contains(this);
                }
            }
            set
            {
                lock (Enabled)
                {
                    Enabled.Remove(this);
                    if (value)
                    {
                        Enabled.Add(this);
                    }
                }
            }
        }

        /// <summary>
        /// Tells each enabled watcher: Disconnected when the connection with its Handle ends,
        /// and, with no Handle, Connected for each new connection.
        /// </summary>
        internal static void Raise(RasConnection connection, Boolean connected)
        {
            RasConnectionWatcher[] watchers;
            lock (Enabled)
            {
                watchers = Enabled.ToArray();
            }
            foreach (RasConnectionWatcher watcher in watchers)
            {
                if (connected && watcher.Handle == null)
                {
                    watcher.Connected?.Invoke(watcher, new RasConnectionEventArgs());
                }
                else if (!connected && watcher.Handle == connection.Handle)
                {
                    watcher.Disconnected?.Invoke(watcher, new RasConnectionEventArgs());
                }
            }
        }
    }

    public class RasConnectionEventArgs : EventArgs
    {
    }
}
