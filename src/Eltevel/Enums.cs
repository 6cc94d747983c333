namespace Eltevel
{
    enum TS_ADAPTER_TYPES
    {
        RASDevice,
        NetworkAdapter
    }

    /// <summary>
    /// Disconnected comes first, so it is the state of a new interface.
    /// </summary>
    enum TS_STATES
    {
        Disconnected,
        Dialing,
        Connected,
        Disconnecting
    }

    enum TS_INTERFACES
    {
        Primary
    }

    enum LOG_TYPE
    {
        Debug,
        Info,
        Error
    }
}
