using System.Linq;
using System.Net.NetworkInformation;

namespace Eltevel
{
    /// <summary>
    /// Reads a plain network adapter's state. WMI is missing under Mono, so the adapter is read
    /// through System.Net.NetworkInformation.
    /// </summary>
    class AdapterFunctionsWMI : AdapterFunctionsInterface
    {
        /// <summary>
        /// Binds the adapter to the machine's interface of the same name; Connected only while
        /// that interface is up.
        /// </summary>
        public TS_STATES GetInterfaceState(VirtualAdapter adapter)
        {
            NetworkInterface netInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => adapter.Equals(n.Name));
            adapter.SetNetworkInterface(netInterface);
            if (netInterface != null && netInterface.OperationalStatus == OperationalStatus.Up)
            {
                return TS_STATES.Connected;
            }
            return TS_STATES.Disconnected;
        }
    }
}
