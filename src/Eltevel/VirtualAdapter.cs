/*
 * Holds what is known about one network adapter: the entry name, device type and ID given at
 * construction, plus a RAS handle, routing metric, index, gateway, IP address and NetworkInterface
 * that callers fill in later through setters. Until a setter runs, Handle, Gateway, IPAddress and
 * NetworkInterface are null and Metric is 0. Identity rests on the entry name alone, compared
 * without regard to case, so ToString, Equals and GetHashCode agree on it.
 */
using System;
using DotRas;
using System.Net.NetworkInformation;

namespace Eltevel
{
    class VirtualAdapter
    {
        private String EntryName;
        private TS_ADAPTER_TYPES DeviceType;
        private Int32 DeviceID;
        private UInt32 Metric;
        private UInt32 Index;
        
        private RasHandle Handle;
        private String Gateway;
        private String IPAddress;
        private NetworkInterface NetworkInterface;

        public VirtualAdapter(String entryName, UInt32 index, TS_ADAPTER_TYPES deviceType, Int32 deviceID)
        {
            this.EntryName = entryName;
            this.DeviceType = deviceType;
            this.DeviceID = deviceID;
            this.Handle = null;

            this.Metric = 0;
            this.Index = index;
            this.Gateway = null;
            this.IPAddress = null;
            this.NetworkInterface = null;
        }

        public void SetNetworkInterface(NetworkInterface netInterface)
        {
            this.NetworkInterface = netInterface;
        }

        public NetworkInterface GetNetworkInterface()
        {
            return this.NetworkInterface;
        }

        public IPInterfaceProperties GetInterfaceProperties()
        {
            // Needs SetNetworkInterface to have been called first; while the field is still null,
            // this call throws NullReferenceException.
            return this.NetworkInterface.GetIPProperties();
        }

        public void SetHandle(RasHandle handle)
        {
            this.Handle = handle;
        }

        public RasHandle GetHandle()
        {
            return this.Handle;
        }

        public String GetEntryName()
        {
            return this.EntryName;
        }

        public TS_ADAPTER_TYPES GetDeviceType()
        {
            return this.DeviceType;
        }

        public Int32 GetDeviceID()
        {
            return this.DeviceID;
        }

        public UInt32 GetIndex()
        {
            return this.Index;
        }

        public void SetIndex(UInt32 index)
        {
            this.Index = index;
        }

        public void SetIndex(Int32 index)
        {
            // The cast reinterprets the bits in an unchecked context, so a negative value such as
            // -1 is stored as 4294967295 rather than rejected.
            SetIndex((UInt32)index);
        }

        public UInt32 GetMetric()
        {
            return this.Metric;
        }

        public void SetMetric(UInt32 metric)
        {
            this.Metric = metric;
        }

        public String GetGateway()
        {
            return this.Gateway;
        }

        public void SetGateway(String gateway)
        {
            this.Gateway = gateway;
        }

        public String GetIPAddress()
        {
            return this.IPAddress;
        }

        public void SetIPAddress(String ipAddress)
        {
            this.IPAddress = ipAddress;
        }

        public override String ToString()
        {
            return this.EntryName;
        }

        public override bool Equals(object obj)
        {
            // DBNull is treated like null, so both give false.
            if ((obj is DBNull) || (obj == null))
            {
                return false;
            }
            else if (obj is String)
            {
                // A plain string is matched against the entry name, so an adapter named "VPN"
                // equals "vpn".
                return EntryName.Equals((String)obj, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // Any other argument is cast to VirtualAdapter, and two adapters are equal when
                // their entry names match ignoring case, whatever their device IDs or indexes.
                return EntryName.Equals(((VirtualAdapter)obj).GetEntryName(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Ignores case, as Equals does, so "VPN" and "vpn" hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(EntryName);
        }
    }
}
