/*
 * Managed declarations of the Windows Network List Manager COM types, used to receive network and
 * connection change events. The TypeIdentifier attributes make these local types equivalent to the
 * same types embedded from the interop library in other assemblies, matched by scope GUID and
 * name. The three event interfaces are sinks: an object implementing them is called from the
 * native side when connectivity or properties change.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace NETWORKLIST
{
    #region Enums

    [TypeIdentifier("dcb00d01-570f-4a9b-8d69-199fdba5723b", "NETWORKLIST.NLM_CONNECTION_PROPERTY_CHANGE")]
    public enum NLM_CONNECTION_PROPERTY_CHANGE
    {
        NLM_CONNECTION_PROPERTY_CHANGE_AUTHENTICATION = 1
    }

    /// <summary>
    /// These are flags, not exclusive values: a connection reaching the internet over both IPv4 and
    /// IPv6 reports 0x40 | 0x400 = 0x440, and DISCONNECTED is 0, so test it with equality rather
    /// than a bit mask.
    /// </summary>
    [TypeIdentifier("dcb00d01-570f-4a9b-8d69-199fdba5723b", "NETWORKLIST.NLM_CONNECTIVITY")]
    public enum NLM_CONNECTIVITY
    {
        NLM_CONNECTIVITY_DISCONNECTED = 0x00,
        NLM_CONNECTIVITY_IPV4_NOTRAFFIC = 0x01,
        NLM_CONNECTIVITY_IPV6_NOTRAFFIC = 0x02,
        NLM_CONNECTIVITY_IPV4_SUBNET = 0x10,
        NLM_CONNECTIVITY_IPV4_LOCALNETWORK = 0x20,
        NLM_CONNECTIVITY_IPV4_INTERNET = 0x40,
        NLM_CONNECTIVITY_IPV6_SUBNET = 0x100,
        NLM_CONNECTIVITY_IPV6_LOCALNETWORK = 0x200,
        NLM_CONNECTIVITY_IPV6_INTERNET = 0x400
    }

    /// <summary>
    /// Also flags, so one notification can report several changes at once, such as a name and an
    /// icon change together as 0x0C.
    /// </summary>
    [TypeIdentifier("dcb00d01-570f-4a9b-8d69-199fdba5723b", "NETWORKLIST.NLM_NETWORK_PROPERTY_CHANGE")]
    public enum NLM_NETWORK_PROPERTY_CHANGE
    {
        NLM_NETWORK_PROPERTY_CHANGE_CONNECTION = 0x01,
        NLM_NETWORK_PROPERTY_CHANGE_DESCRIPTION = 0x02,
        NLM_NETWORK_PROPERTY_CHANGE_NAME = 0x04,
        NLM_NETWORK_PROPERTY_CHANGE_ICON = 0x08,
        NLM_NETWORK_PROPERTY_CHANGE_CATEGORY_VALUE = 0x10
    }

    #endregion

    #region Interfaces

    /// <summary>
    /// InterfaceIsIUnknown means calls go through the vtable, so methods must keep this order and
    /// these signatures; reordering them would call the wrong native slot.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier, Guid("DCB00007-570F-4A9B-8D69-199FDBA5723B")]
    public interface INetworkConnectionEvents
    {
        void NetworkConnectionConnectivityChanged([In] Guid connectionId, [In] NLM_CONNECTIVITY newConnectivity);
        void NetworkConnectionPropertyChanged([In] Guid connectionId, [In] NLM_CONNECTION_PROPERTY_CHANGE Flags);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier, Guid("DCB00004-570F-4A9B-8D69-199FDBA5723B")]
    public interface INetworkEvents
    {
        void NetworkAdded([In] Guid networkId);
        void NetworkDeleted([In] Guid networkId);
        void NetworkConnectivityChanged([In] Guid networkId, [In] NLM_CONNECTIVITY newConnectivity);
        void NetworkPropertyChanged([In] Guid networkId, [In] NLM_NETWORK_PROPERTY_CHANGE Flags);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier, Guid("DCB00001-570F-4A9B-8D69-199FDBA5723B")]
    public interface INetworkListManagerEvents
    {
        void ConnectivityChanged([In] NLM_CONNECTIVITY newConnectivity);
    }

    /// <summary>
    /// Declares no members; only its GUID identifies it.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    public interface NetworkListManager
    {
    }

    #endregion
}
