/*
 * Drives one connection for a VirtualAdapter: it reads a route list from a file, picks RAS or WMI
 * adapter functions by device type, dials or hangs up RAS entries through DotRas, and tracks a
 * TS_STATES value. Construction loads the routes and subscribes adapterStateChanged;
 * Lin_UpdateAdapter must then run before RefreshState, Dial or Disconnect, since it sets the
 * adapter, the log identifier and the function set they use. Every state change through SetState
 * raises adapterstatechanged only when the value differs, and for RAS adapters that handler
 * attaches a RasConnectionWatcher to the live connection. The watcher callbacks and dialCompleted
 * then feed the state back through SetState or RefreshState.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Management;
using System.Linq;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Linq.Expressions;

using System.Diagnostics;

namespace Eltevel
{
    class VirtualInterface
    {
        /// <summary>
        /// Set by RefreshState to the first pinging IPv4 gateway found on any interface of the
        /// machine, or to an empty string when none answers.
        /// </summary>
        private String GatewayIPAddress;

        private TS_STATES State;
        public event EventHandler adapterstatechanged;
        public event EventHandler routeAdded;

        private VirtualAdapter Adapter;
        private DotRas.RasConnectionWatcher Watcher;
        private DotRas.RasDialer Dialer;

        private TS_INTERFACES Interface;
        private String Filename;
        /// <summary>
        /// Filled by ImportRoutes with the address-and-mask text matched on the lines of Filename,
        /// at most one entry per line.
        /// </summary>
        private List<String> Routes;

        private AdapterFunctionsRAS InterfacesRAS;
        private AdapterFunctionsWMI InterfacesAdapter;
        private AdapterFunctionsInterface GenericInterface;

        private Boolean continueSetupRoutes;

        public VirtualInterface(String filename, TS_INTERFACES interface_type, AdapterFunctionsRAS rasInterfaces, AdapterFunctionsWMI adapterInterfaces, Boolean radioLocal, String currentCountry)
        {
            Filename = filename;
            Interface = interface_type;
            InterfacesAdapter = adapterInterfaces;
            InterfacesRAS = rasInterfaces;

            this.Routes = new List<String>();
            this.ImportRoutes(radioLocal, currentCountry);

            // Subscribing here makes the handler run for every change SetState announces,
            // including those from Dial and the watcher callbacks.
            adapterstatechanged += this.adapterStateChanged;

            this.handle = null;
        }
        public VirtualInterface()
        {
            
        }

        private String identifier;
        public void Lin_UpdateAdapter(VirtualAdapter adapter, String entryName, String ipAddress)
        {
            this.Adapter = adapter;
            // Prefix for every log line from this instance: the interface type followed by the
            // entry name in brackets, for example "X [VPN]" for type X and entry "VPN".
            this.identifier = Interface.ToString() + " [" + this.Adapter.GetEntryName() + "]";

            // RAS adapters get a dialer and a watcher; other adapters use the WMI functions and
            // leave both null, which is why Dial and DialCancel test Dialer and
            // adapterStateChanged tests the device type before touching Watcher.
            if (adapter.GetDeviceType() == TS_ADAPTER_TYPES.RASDevice)
            {
                this.GenericInterface = this.InterfacesRAS;

                Dialer = new DotRas.RasDialer();
                // Timeout is in milliseconds, so a dial gives up after 30 seconds; the phone book
                // is dialer.pbk in the application base directory.
                Dialer.Timeout = 30000;
                Dialer.PhoneBookPath = AppDomain.CurrentDomain.BaseDirectory + "\\dialer.pbk";
                Dialer.EntryName =  entryName;
                Dialer.PhoneNumber = ipAddress;
                Dialer.DialCompleted += dialCompleted;
                Dialer.StateChanged += stateChanged;
                
                Watcher = new DotRas.RasConnectionWatcher();
                Watcher.Disconnected += watcherDisconnected;
                Watcher.Connected += watcherConnected;
                // Events stay off until adapterStateChanged gives the watcher a connection handle.
                Watcher.EnableRaisingEvents = false;
            }
            else
            {
                this.GenericInterface = this.InterfacesAdapter;
                this.Dialer = null;
                this.Watcher = null;
            }
            // Called last so the state reflects the adapter that was just set.
            this.RefreshState();
        }

        public void RefreshState()
        {
            // Queries the live state from whichever function set Lin_UpdateAdapter chose; the
            // gateway lookup that follows pings candidates and can block for up to a second per
            // unreachable gateway.
            TS_STATES state = GenericInterface.GetInterfaceState(Adapter);
            this.GatewayIPAddress = GetGatewayIPv4();

            this.SetState(state);
        }

        private void SetState(TS_STATES state)
        {
            // Only a real change is stored and announced, so repeated refreshes that find the same
            // state raise no event.
            if (State != state)
            {
                State = state;
                adapterstatechanged(this, null);
            }
        }

        private void AppendToLog(LOG_TYPE type, string str)
        {
            Constants.AppendToLog(type, identifier + ": " + str);
        }

        private void AppendToLogBuffer(LOG_TYPE type, string str)
        {
            Constants.AppendToLogBuffer(type, identifier + ": " + str);
        }

        private void stateChanged(object sender, DotRas.StateChangedEventArgs e)
        {
            AppendToLog(LOG_TYPE.Debug, "error:"+e.ErrorCode.ToString());
            AppendToLog(LOG_TYPE.Debug, "state: " + e.State.ToString());
        }

        private DotRas.RasHandle handle;
        public void Dial()
        {
            if (this.Dialer != null)
            {
                this.RefreshState();
                
                try
                {
                    // Reads the user name, password and domain saved for this entry in the phone
                    // book; a missing or empty password stops the dial before it starts.
                    System.Net.NetworkCredential cred = RasHelper.GetCredentials(Dialer.PhoneBookPath, Dialer.EntryName, (RasHelper.RASCM.UserName | RasHelper.RASCM.Password | RasHelper.RASCM.Domain));
                    if (cred == null || String.IsNullOrEmpty(cred.Password))
                    {
                        String message = String.Format("Please save the username and password before attempting to connect {0}", Dialer.EntryName);
                        AppendToLog(LOG_TYPE.Info, message);
                        // ShowMessagebox opens a modal dialog, so this call waits until the user
                        // closes it.
                        this.ShowMessagebox(message);
                    }
                    else
                    {
                        // Setting Dialing here raises adapterstatechanged before DialAsync starts;
                        // the handle DialAsync returns is kept in the field handle, not on the
                        // adapter.
                        SetState(TS_STATES.Dialing);
                        Dialer.AllowUseStoredCredentials = true;
                        handle  = Dialer.DialAsync();
                    }
                }
                catch (DotRas.RasDialException ex)
                {
                    Constants.AppendToLog(LOG_TYPE.Error, ex.ToString());
                    this.RefreshState();
                }
                catch (DotRas.RasException e)
                {
                    if (e.ErrorCode == 756)
                    {
                        // For error code 756 the field is written directly instead of through
                        // SetState, so the state becomes Dialing without raising
                        // adapterstatechanged and without a refresh.
                        this.State = TS_STATES.Dialing;
                        AppendToLog(LOG_TYPE.Debug, "error:" + e.ErrorCode.ToString());
                    }
                    else
                    {
                        AppendToLog(LOG_TYPE.Debug, "error:" + e.ErrorCode.ToString());
                        this.RefreshState();
                    }
                }
                catch(Exception ex)
                {
                    AppendToLog(LOG_TYPE.Debug, "error:" + ex.ToString());
                    this.RefreshState();
                }
            }
        }
        public void DialCancel()
        {
            if (this.Dialer != null)
            {
                try
                {
                    // Disconnecting is announced before the cancel is requested; any exception
                    // from the cancel is only logged, leaving that state in place until a later
                    // refresh.
                    SetState(TS_STATES.Disconnecting);
                    Dialer.DialAsyncCancel();
                }
                catch (DotRas.RasDialException ex)
                {
                    AppendToLog(LOG_TYPE.Debug, "error:"+ex.ToString());
                }
                catch (Exception ex)
                {
                    AppendToLog(LOG_TYPE.Debug, "error:"+ex.ToString());
                }
            }
        }
        public void Disconnect()
        {
            // Looks up the active connection through the RAS functions whatever the adapter type;
            // with none found there is nothing to hang up, so the state is simply refreshed.
            DotRas.RasConnection connection = this.InterfacesRAS.FindThisActiveConnection(this.Adapter);
            if (connection != null)
            {
                this.SetState(TS_STATES.Disconnecting);
                try
                {
                    // When the watcher holds this connection's handle, its Disconnected callback
                    // then sets the state to Disconnected.
                    connection.HangUp();

                }
                catch (Exception ex)
                {
                    AppendToLog(LOG_TYPE.Debug, "error:" + ex.ToString());
                }
            }
            else
            {
                this.RefreshState();
            }
        }
        public TS_STATES GetState()
        {
            return this.State;
        }

        public VirtualAdapter GetAdapter()
        {
            return this.Adapter;
        }

        /// <summary>
        /// Runs on every state change and attaches the watcher when an active connection is found.
        /// The watcher is never attached again while it still holds a handle; watcherDisconnected
        /// releases it when that connection ends.
        /// </summary>
        private void adapterStateChanged(Object sender, EventArgs e)
        {
            // Non-RAS adapters have no watcher, so they skip all of this.
            if (this.Adapter.GetDeviceType() == TS_ADAPTER_TYPES.RASDevice)
            {
                if (this.Watcher.Handle == null)
                {
                    // attempt to watch active VPN connection
                    DotRas.RasHandle handle = this.Adapter.GetHandle();
                    // Without a stored handle the active connection is searched for; when one
                    // exists, its handle goes to both the watcher and the adapter so later changes
                    // reuse it.
                    if (handle == null)
                    {
                        DotRas.RasConnection connection = this.InterfacesRAS.FindThisActiveConnection(this.Adapter);
                        if (connection != null)
                        {
                            handle = connection.Handle;
                            Watcher.Handle = handle;
                            Adapter.SetHandle(handle);
                            Watcher.EnableRaisingEvents = true;
                        }
                    }
                    else
                    {
                        // A handle already on the adapter is watched directly, without searching
                        // for the connection.
                        this.Watcher.Handle = handle;
                        this.Watcher.EnableRaisingEvents = true;
                    }
                }
            }
        }

        private void dialCompleted(Object sender, DotRas.DialCompletedEventArgs e)
        {
            // Only one outcome is logged, and a dial that failed for another reason logs nothing
            // here; either way RefreshState then takes the state from the interface.
            if (e.Connected)
            {
                AppendToLog(LOG_TYPE.Info, "dial:Connected");
            }
            else if (e.Cancelled)
            {
                AppendToLog(LOG_TYPE.Info, "dial:Cancelled");
            }
            else if (e.TimedOut)
            {
                AppendToLog(LOG_TYPE.Info, "dial:TimedOut");
            }

            this.RefreshState();
        }

        private void watcherConnected(Object sender, DotRas.RasConnectionEventArgs e)
        {
            this.SetState(TS_STATES.Connected);
        }

        private void watcherDisconnected(Object sender, DotRas.RasConnectionEventArgs e)
        {
            AppendToLog(LOG_TYPE.Info, "watcher:Disconnected");
            // Detaching the watcher and clearing the adapter's handle lets adapterStateChanged
            // attach to a new connection on the next state change.
            this.Watcher.EnableRaisingEvents = false;
            this.Watcher.Handle = null;
            this.Adapter.SetHandle(null);
            this.SetState(TS_STATES.Disconnected);
        }

        public void ImportRoutes(Boolean radioLocal, String currentCountry)
        {
            radioLocal = false;

            StreamReader file;
            String line = "";
            
            // The list is emptied first, so a reimport replaces the routes; if the file cannot be
            // opened, the list stays empty and the error is only logged.
            this.Routes.Clear();
            try
            {
                file = File.OpenText(this.Filename);
                while (line != null)
                {
                    line = file.ReadLine();
                    if (line != null)
                    {
                        // Only the first match on each line is kept, as r.Value; lines without a
                        // match are skipped.
                        Match r = Constants.ipAndMaskPattern.Match(line);
                        if (r.Success)
                        {
                            this.Routes.Add(r.Value);
                        }
                    }
                }
                file.Close();
                this.AppendToLog(LOG_TYPE.Debug, "Successfully imported routes from " + this.Filename);
            }
            catch (FileNotFoundException e)
            {
                Constants.AppendToLog(LOG_TYPE.Error, e.Message);
            }
            catch (Exception e)
            {
                Constants.AppendToLog(LOG_TYPE.Error, e.Message);
            }
        }

        private Boolean RunCommand(String command, String arguments)
        {
            Process p = new Process
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    FileName = command,
                    Arguments = arguments,
                    RedirectStandardError = true,
                    StandardErrorEncoding = Encoding.ASCII,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.ASCII,
                    CreateNoWindow = true
                }
            };
            p.Start();

            String output = p.StandardError.ReadToEnd();

            // Success is judged from standard error alone: no output, or output containing "OK!",
            // counts as success; anything else is logged and gives false.
            if (output != "" && !output.Contains("OK!"))
            {
                AppendToLog(LOG_TYPE.Error, "Error with '\"" + command + "\" " + arguments + "'");
                AppendToLog(LOG_TYPE.Error, output.Trim());
                return false;
            }
            return true;
        }
        
        private void ShowMessagebox(String str)
        {
            LinMessageBox dialog = new LinMessageBox();
            dialog.textMessage.Text = str;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Returns the first IPv4 gateway that answers a ping, or an empty string if none
        /// qualifies.
        /// </summary>
        private String GetGatewayIPv4()
        {
            String output = "";
            // Searches every interface on the machine, not just this adapter, and takes the first
            // gateway that both parses as non-IPv6 and answers a ping.
            foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (GatewayIPAddressInformation gateway in netInterface.GetIPProperties().GatewayAddresses)
                {
                    if (CheckIPv4(gateway.Address.ToString()) && IsPingIP(gateway.Address.ToString()))
                    {
                        output = gateway.Address.ToString();
                        break;
                    }
                }
                // The inner break leaves only the gateway loop, so this check stops the outer loop
                // once a gateway has been found.
                if (output.Length > 0 )
                {
                    break;
                }
            }
            return output;
        }

        /// <summary>
        /// Only a successful reply counts as reachable; a timeout, another reply or an exception
        /// gives false.
        /// </summary>
        private static bool IsPingIP(string strIP)
        {
            try
            {
                using (Ping pingToIP = new Ping())
                {
                    PingReply reply = pingToIP.Send(strIP, 1000);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }

        private Boolean CheckIPv4(String input)
        {
            return
                IPAddress.TryParse(input, out IPAddress ipAddress) &&
                ipAddress.AddressFamily != AddressFamily.InterNetworkV6;
        }
 
    }
}
