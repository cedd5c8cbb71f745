/*
 * Pairs a channel identifier string with a port number for one communication channel.
 */
namespace CpcpUtilities
{
    internal struct NetworkInterfaceDescriptor
    {
        internal string idString;
        internal ushort port;

        public NetworkInterfaceDescriptor(string id, ushort port)
        {
            idString = id;
            this.port = port;
        }
    }
}
