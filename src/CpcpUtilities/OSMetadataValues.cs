/*
 * Collects operating system, computer and firmware details from Windows Management Instrumentation
 * when constructed. Three queries run in turn, each in its own try block, and each fills its own
 * group of public fields. A failure in one query blanks only that group and leaves the others
 * intact. Model number and geolocation are not queried and end up empty.
 */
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
                using ManagementObjectSearcher os = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                using ManagementObjectCollection osResults = os.Get();
                // If the query returns several objects, each one overwrites the fields, so the
                // last object wins; with no objects the fields stay null rather than empty.
                foreach(ManagementObject queryObj in osResults)
                {
                    this.osName = queryObj["Caption"].ToString();
                    this.osVersion = queryObj["Version"].ToString();
                    this.deviceName = queryObj["CSName"].ToString();
                    queryObj.Dispose();
                }
            }
            catch(Exception)
            {
                // Any failure, including a null property whose ToString throws, blanks all three
                // fields, even ones already set from the same object.
                this.osName = "";
                this.osVersion = "";
                this.deviceName = "";
            }

            // get the manufacturer and model name
            try
            {
                using ManagementObjectSearcher cs = new ManagementObjectSearcher("SELECT * FROM  Win32_ComputerSystem ");
                using ManagementObjectCollection csResults = cs.Get();
                // Same pattern as above: one failure in this block blanks both manufacturer and
                // modelName.
                foreach (ManagementObject queryObj in csResults)
                {
                    this.manufacturer = queryObj["Manufacturer"].ToString();
                    this.modelName = queryObj["Model"].ToString();
                    queryObj.Dispose();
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
                using ManagementObjectSearcher bios = new ManagementObjectSearcher("SELECT * FROM  Win32_BIOS");
                using ManagementObjectCollection biosResults = bios.Get();
                // Firmware version and serial number come from the BIOS object, with the same
                // last-object-wins and blank-on-failure behaviour.
                foreach (ManagementObject queryObj in biosResults)
                {
                    this.firmwareVersion = queryObj["SMBIOSBIOSVersion"].ToString();
                    this.serialNumber = queryObj["SerialNumber"].ToString();
                    queryObj.Dispose();
                }
            }
            catch(Exception)
            {
                this.firmwareVersion = "";
                this.serialNumber = "";
            }

            // not supported on any OSs right now
            this.geoLocation = "";
            // These two are set after the queries regardless of their outcome, so they are empty
            // strings rather than null.
            this.modelNumber = "";

        }
    }
}
