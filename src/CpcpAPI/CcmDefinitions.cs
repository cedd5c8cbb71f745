/*
 * Enumerations for communication channels: the events an interface reports, the kind of link, the
 * lifecycle state of a channel, and which channels a selection covers.
 */
namespace CpcpAPI
{
    public enum CommStateEvent
    {
        INTERFACE_DISCONNECTED,
        INTERFACE_REMOVED,
        INTERFACE_CONNECTED,
        INTERFACE_CONFIG_CHANGE
    };

    public enum CommChannelType
    {
        UNKNOWN_CHANNEL,
        ETHERNET,
        WIFI,
        CELLULAR,
        BLUETOOTH,
        NFC,
        MODEM,
        VPN
    };

    public enum CommChannelState
    {
        COMM_CHANNEL_NOT_CONFIGURED,
        COMM_CHANNEL_RECONFIGURING,
        COMM_CHANNEL_CONFIGURED,
        COMM_CHANNEL_ACTIVE,
        COMM_CHANNEL_STOPPED,
        COMM_CHANNEL_SLEEPING,
        COMM_CHANNEL_CLOSING,
        COMM_CHANNEL_CLOSED
    };

    /// <summary>
    /// Values are numbered by position, so VPN_CHANNELS is 9 while VPN in CommChannelType is 7;
    /// casting a CommChannelType to this enum maps VPN to ALL_CHANNELS.
    /// </summary>
    public enum CommChannelSelectionType
    {
        ANY_CHANNEL,
        ETHERNET_CHANNELS,
        WIFI_CHANNELS,
        CELLULAR_CHANNELS,
        BLUETOOTH_CHANNELS,
        NFC_CHANNELS,
        MODEM_CHANNELS,
        ALL_CHANNELS,
        NO_CHANNELS,
        VPN_CHANNELS
    };


}
