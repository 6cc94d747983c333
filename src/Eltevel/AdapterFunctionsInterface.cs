/*
 * Contract for reading an adapter's state, implemented for RAS entries and network adapters.
 */
namespace Eltevel
{
    interface AdapterFunctionsInterface
    {
        TS_STATES GetInterfaceState(VirtualAdapter adapter);
    }
}
