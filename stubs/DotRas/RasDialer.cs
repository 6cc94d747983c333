// Stand-in for DotRas's dialer and the Windows RAS service behind it, written from the project's
// calls. Dialing opens a TCP connection to PhoneNumber (host:port) and waits, up to Timeout
// milliseconds, for the server's first byte: then the link is up. Any TCP server that answers
// serves as the VPN server.
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DotRas
{
    public class RasDialer
    {
        private TaskCompletionSource<Boolean> Cancel;

        public Int32 Timeout { get; set; }
        public String PhoneBookPath { get; set; }
        public String EntryName { get; set; }
        public String PhoneNumber { get; set; }
        public Boolean AllowUseStoredCredentials { get; set; }

        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        /// <summary>
        /// Returns at once and dials on a background thread; throws RasException 756 while this
        /// dialer is already dialing.
        /// </summary>
        public RasHandle DialAsync()
        {
            TaskCompletionSource<Boolean> cancel = new TaskCompletionSource<Boolean>();
            lock (this)
            {
                if (this.Cancel != null)
                {
                    throw new RasException(756);
                }
                this.Cancel = cancel;
            }
            RasHandle handle = new RasHandle();
            Task.Run(() => this.Dial(handle, cancel.Task));
            return handle;
        }

        public void DialAsyncCancel()
        {
            lock (this)
            {
                this.Cancel?.TrySetResult(true);
            }
        }

        private async Task Dial(RasHandle handle, Task cancel)
        {
            TcpClient link = new TcpClient();
            DialCompletedEventArgs result;
            try
            {
                this.StateChanged?.Invoke(this, new StateChangedEventArgs(0, RasConnectionState.OpenPort));
                Task<Int32> answer = this.Answer(link);
                Task first = await Task.WhenAny(answer, cancel, Task.Delay(this.Timeout));
                if (first == cancel)
                {
                    result = new DialCompletedEventArgs(null, true, false, false);
                }
                else if (first != answer)
                {
                    result = new DialCompletedEventArgs(null, false, true, false);
                }
                else if (await answer == 0)
                {
                    // The server closed the link before it answered.
                    result = new DialCompletedEventArgs(new RasDialException(628), false, false, false);
                }
                else
                {
                    new RasConnection(this.EntryName, handle, link).Open();
                    this.StateChanged?.Invoke(this, new StateChangedEventArgs(0, RasConnectionState.Connected));
                    result = new DialCompletedEventArgs(null, false, false, true);
                }
            }
            catch (Exception ex)
            {
                result = new DialCompletedEventArgs(ex, false, false, false);
            }
            if (!result.Connected)
            {
                link.Close();
            }
            lock (this)
            {
                this.Cancel = null;
            }
            this.DialCompleted?.Invoke(this, result);
        }

        /// <summary>
        /// Connects to the server and reads its first byte; gives 0 when it closes the link first.
        /// </summary>
        private async Task<Int32> Answer(TcpClient link)
        {
            Int32 colon = this.PhoneNumber.LastIndexOf(':');
            await link.ConnectAsync(this.PhoneNumber.Substring(0, colon), Int32.Parse(this.PhoneNumber.Substring(colon + 1)));
            return await link.GetStream().ReadAsync(new Byte[1], 0, 1);
        }
    }

    /// <summary>
    /// Names one connection; equal only to itself.
    /// </summary>
    public class RasHandle
    {
    }

    public enum RasConnectionState
    {
        OpenPort,
        Connected
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(Int32 errorCode, RasConnectionState state)
        {
            this.ErrorCode = errorCode;
            this.State = state;
        }

        public Int32 ErrorCode { get; }
        public RasConnectionState State { get; }
    }

    public class DialCompletedEventArgs : AsyncCompletedEventArgs
    {
        public DialCompletedEventArgs(Exception error, Boolean cancelled, Boolean timedOut, Boolean connected) : base(error, cancelled, null)
        {
            this.TimedOut = timedOut;
            this.Connected = connected;
        }

        public Boolean TimedOut { get; }
        public Boolean Connected { get; }
    }

    public class RasException : Exception
    {
        public RasException(Int32 errorCode) : base("RAS error " + errorCode)
        {
            this.ErrorCode = errorCode;
        }

        public Int32 ErrorCode { get; }
    }

    public class RasDialException : RasException
    {
        public RasDialException(Int32 errorCode) : base(errorCode)
        {
        }
    }
}
