using System;
using System.Management;

namespace CpcpUtilities
{
    internal class OSMetadataValues
    {
        public string deviceName = null;
        public string manufacturer = null;
        public string modelName = null;
        public string modelNumber = null;
        public string firmwareVersion = null;
        public string serialNumber = null;
        public string geoLocation = null;
        public string osName = null;
        public string osVersion = null;

        public OSMetadataValues()
        {
            // get the OS name, version and host name
            try
            {
                ManagementObjectSearcher os = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                foreach(ManagementObject queryObj in os.Get())
                {
                    this.osName = queryObj["Caption"].ToString();
                    this.osVersion = queryObj["Version"].ToString();
                    this.deviceName = queryObj["CSName"].ToString();
                }
            }
            catch(Exception)
            {
                this.osName = "";
                this.osVersion = "";
                this.deviceName = "";
            }

            // get the manufacturer and model name
            try
            {
                ManagementObjectSearcher cs = new ManagementObjectSearcher("SELECT * FROM  Win32_ComputerSystem ");
                foreach (ManagementObject queryObj in cs.Get())
                {
                    this.manufacturer = queryObj["Manufacturer"].ToString();
                    this.modelName = queryObj["Model"].ToString();
                }
            }
            catch(Exception)
            {
                this.manufacturer = "";
                this.modelName = "";
            }
            
            // get version and serial number
            try
            {
                ManagementObjectSearcher bios = new ManagementObjectSearcher("SELECT * FROM  Win32_BIOS");
                foreach (ManagementObject queryObj in bios.Get())
                {
                    this.firmwareVersion = queryObj["SMBIOSBIOSVersion"].ToString();
                    this.serialNumber = queryObj["SerialNumber"].ToString();
                }
            }
            catch(Exception)
            {
                this.firmwareVersion = "";
                this.serialNumber = "";
            }

            // not supported on any OSs right now
            this.geoLocation = "";
            this.modelNumber = "";

        }
    }
}
