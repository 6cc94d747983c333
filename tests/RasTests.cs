using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DotRas;
using Eltevel;
using Xunit;

namespace Eltevel.Tests
{
    /// <summary>
    /// Dials entries of a phone book in the application folder; a listener on loopback is the VPN
    /// server.
    /// </summary>
    public class RasTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Bind reads back from LocalEndpoint.
        /// </summary>
        private readonly TcpListener Server = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<TS_STATES> States = new List<TS_STATES>();
        private VirtualInterface Interface;

        public RasTests()
        {
            this.Server.Start();
            // Deleting the log lets each test's ReadLog see only its own lines.
            File.Delete(Constants.LogFile);
            File.WriteAllText(Path.Combine(InterfaceTests.Folder, "dialer.pbk"),
                "[saved]\nUserName=user\nPassword=secret\n[unsaved]\nUserName=user\n");
        }

        public void Dispose()
        {
            this.Server.Stop();
        }

        private void Bind(String entry)
        {
            this.Interface = InterfaceTests.NewInterface("routes.txt");
            this.Interface.adapterstatechanged += (sender, e) => { lock (this.States) this.States.Add(this.Interface.GetState()); };
            this.Interface.Lin_UpdateAdapter(new VirtualAdapter(entry, 0, TS_ADAPTER_TYPES.RASDevice, 0), entry, "127.0.0.1:" + ((IPEndPoint)this.Server.LocalEndpoint).Port);
        }

        private TcpClient Accept(Boolean answer)
        {
            Task<TcpClient> accept = this.Server.AcceptTcpClientAsync();
            // Waits 10 seconds; a dial that never reaches the listener fails here instead of
            // hanging the test.
            Assert.True(accept.Wait(10000), "the dialer did not connect");
            if (answer)
            {
                accept.Result.GetStream().WriteByte(1);
            }
            return accept.Result;
        }

        private static void WaitFor(Func<Boolean> condition)
        {
            // Polls up to 100 times, 100 ms apart, about 10 seconds in all, then asserts once more
            // so that a timeout fails with the condition still false.
            for (Int32 i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        private Boolean HasSeen(TS_STATES state)
        {
            lock (this.States)
            {
                return this.States.Contains(state);
            }
        }

        private static Boolean IsActive(String entry)
        {
            return Array.Exists(RasConnection.GetActiveConnections(), c => c.EntryName == entry);
        }

        /// <summary>
        /// Dials the entry with saved credentials, and the server answers.
        /// </summary>
        private TcpClient DialAndAnswer()
        {
            this.Bind("saved");
            this.Interface.Dial();
            // Read without waiting, so Dialing must be raised from Dial itself, before the server
            // has accepted.
            Assert.Equal(TS_STATES.Dialing, this.States[0]);
            TcpClient link = this.Accept(true);
            WaitFor(() => this.HasSeen(TS_STATES.Connected));
            return link;
        }

        [Fact]
        public void DialsWithSavedCredentialsAndHangsUp()
        {
            this.DialAndAnswer();
            // Log lines take the form interface name, entry in brackets, then the event, here
            // dial:Connected.
            Assert.Contains("Primary [saved]: dial:Connected", InterfaceTests.ReadLog());

            this.Interface.Disconnect();
            Assert.Equal(TS_STATES.Disconnected, this.Interface.GetState());
            Assert.False(IsActive("saved"));

            // Dialed again, the watcher must follow the new connection.
            this.Interface.Dial();
            TcpClient link = this.Accept(true);
            WaitFor(() => this.Interface.GetState() == TS_STATES.Connected);
            link.Close();
            WaitFor(() => this.Interface.GetState() == TS_STATES.Disconnected);
        }

        [Fact]
        public void TheWatcherSeesTheServerCloseTheLink()
        {
            this.DialAndAnswer().Close();
            WaitFor(() => this.Interface.GetState() == TS_STATES.Disconnected);
            Assert.False(IsActive("saved"));
        }

        [Fact]
        public void CancelsADialTheServerHasNotAnswered()
        {
            this.Bind("saved");
            this.Interface.Dial();
            // The server accepts but never writes, so the dial stays pending; DialAsync throws RAS
            // error 756 only while its dialer is still dialing, and the interface logs that error.
            this.Accept(false);
            this.Interface.Dial();
            Assert.Contains("Primary [saved]: error:756", InterfaceTests.ReadLog());

            this.Interface.DialCancel();
            WaitFor(() => InterfaceTests.ReadLog().Contains("Primary [saved]: dial:Cancelled"));
            WaitFor(() => this.Interface.GetState() == TS_STATES.Disconnected);
            Assert.False(IsActive("saved"));
        }

        [Fact]
        public void RefusesToDialWithoutASavedPassword()
        {
            this.Bind("unsaved");
            // Without a saved password nothing may happen but a log line: nothing pending at the
            // listener, no active connection and no state change.
            this.Interface.Dial();
            this.Interface.Disconnect();
            // Gives any background dial time to reach the listener before Pending is checked.
            Thread.Sleep(500);
            Assert.False(this.Server.Pending());
            Assert.False(IsActive("unsaved"));
            Assert.Empty(this.States);
            Assert.Contains("Primary [unsaved]: Please save the username and password before attempting to connect unsaved", InterfaceTests.ReadLog());
        }
    }
}
