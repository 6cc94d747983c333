using System.Linq;
using DotRas;

namespace Eltevel
{
    /// <summary>
    /// Reads a RAS entry's state from the active RAS connections.
    /// </summary>
    class AdapterFunctionsRAS : AdapterFunctionsInterface
    {
        /// <summary>
        /// Returns the active connection whose entry name the adapter equals, or null.
        /// </summary>
        public RasConnection FindThisActiveConnection(VirtualAdapter adapter)
        {
            return RasConnection.GetActiveConnections().FirstOrDefault(c => adapter.Equals(c.EntryName));
        }

        public TS_STATES GetInterfaceState(VirtualAdapter adapter)
        {
            if (this.FindThisActiveConnection(adapter) != null)
            {
                return TS_STATES.Connected;
            }
            return TS_STATES.Disconnected;
        }
    }
}
