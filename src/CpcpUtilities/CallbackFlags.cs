/*
 * Bit flags with one bit per application callback; every value up to 512 is a distinct power of
 * two, so they combine with OR, for example FindDevice | ReceiveData is 5.
 */
namespace CpcpUtilities
{
    internal struct CallbackFlags
    {
        internal const uint NoFlags = 0;
        internal const uint FindDevice = 1;
        internal const uint FindApplication = 2;
        internal const uint ReceiveData = 4;
        internal const uint ReceiveFileStatus = 8;
        internal const uint ReceiveFile = 16;
        internal const uint SendFileAsyncStatus = 32;
        internal const uint SendDataAsyncStatus = 64;
        internal const uint ReceiveDataAsync = 128;
        internal const uint ReceiveDataAsyncStatus = 256;
        internal const uint RetrieveApplicationMetadata = 512;
        internal const uint AllFlags = 511;        
    }
}
