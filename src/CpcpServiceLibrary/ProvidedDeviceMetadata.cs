/*
 * Holds the device description fields an application supplies, a delegate type used to fetch them
 * on demand, and a PortState enum.
 */
namespace CpcpServiceLibrary
{
    public enum PortState
    {
        FIXED_PORT,
        DYNAMIC_SUC,
        DYNAMIC_FAILED

    };

    public struct ProvidedDeviceMetadata
    {
        public string name;
        public string osName;
        public string osVersion;
        public string manufacturer;
        public string manufacturerUrl;
        public string modelName;
        public string modelNumber;
        public string modelUrl;
        public string presentationUrl;
        public string firmwareVersion;
        public string serialNumber;
        public string location;
        public string geoLocation;
    };

    /// <summary>
    /// Returns the struct by value, so each call hands the caller its own copy of the fields.
    /// </summary>
    public delegate ProvidedDeviceMetadata RetrieveDeviceMetadataCallback();

}
