/*
 * Loads, validates and writes an XML file describing the device, its logging settings and its
 * communication channels. The constructor takes the file's folder from the 32-bit registry view of
 * the local machine hive, or falls back to a fixed default. It stores the combined path in a
 * static field that every instance and the static getter share. If the file already exists, it is
 * loaded, validated against a schema embedded in the assembly and copied element by element into
 * the public properties; otherwise an empty file is created and the properties stay unset.
 * WriteConfigurationFile writes the current properties back to that same path, so an instance must
 * be constructed first.
 */
namespace CpcpUtilities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Schema;

    internal class DeviceConfiguration
    {
        /// <summary>
        /// Used when the registry key or its SettingFolder value is missing or empty; GetFilePath
        /// replaces it otherwise.
        /// </summary>
        private static readonly string configurationFilePath = @"C:\ProgramData\ExampleVendor\Cpcp";    // Default file path to use if not found in the registry.
        private static readonly string configurationFileName = "CpcpDeviceConfiguration.xml";
        private const string cpcpKey = @"Software\ExampleVendor\Cpcp";
        /// <summary>
        /// Static, so it holds the path resolved by the most recently constructed instance; it
        /// stays null until a constructor runs, and both GetConfigurationFilePathAndName and
        /// WriteConfigurationFile read it.
        /// </summary>
        private static string configurationFilePathName = null;

        public string deviceHandle { get; set; }
        public string deviceName { get; set; }
        public string deviceType { get; set; }
        public string osName { get; set; }
        public string osVersion { get; set; }
        public string manufacturer { get; set; }
        public string manufacturerUrl { get; set; }
        public string modelName { get; set; }
        public string modelNumber { get; set; }
        public string modelUrl { get; set; }
        public string presentationUrl { get; set; }
        public string firmwareVersion { get; set; }
        public string serialNumber { get; set; }
        public string location { get; set; }
        public string geoLocation { get; set; }
        public string loggingEnabled { get; set; } // Must be "on" or "off"
        public string logFilePath { get; set; }
        /// <summary>
        /// Null unless the file held at least one CommChannel element; each entry is written back
        /// as one CommChannel element.
        /// </summary>
        public List<NetworkInterfaceDescriptor> networkInterfaces { get; set; }

        /// <summary>
        /// This function returns the path and name of the device configuration file in use by the CPCP service
        /// </summary>
        /// <returns>fully path and name of the device configuration file</returns>
        public static string GetConfigurationFilePathAndName()
        {
            // Returns null if no DeviceConfiguration has been constructed yet.
            return DeviceConfiguration.configurationFilePathName;
        }
        /// <exception cref="System.ArgumentException">When the configuration file directory does not exist.</exception>
        public DeviceConfiguration(string assemblyNamespace)
        {
            // A SettingFolder value X in the registry gives X joined with the fixed file name by
            // the combine below; without one, the default folder is used.
            string FilePath = GetFilePath();

            DeviceConfiguration.configurationFilePathName =
                System.IO.Path.Combine(FilePath, DeviceConfiguration.configurationFileName);

            // CheckFileAccess throws ArgumentException when the folder does not exist, and
            // otherwise creates an empty file if none exists and opens it for append, so a missing
            // file ends up as an empty one and the properties below are left unset.
            FileUtilities.FileAccessStatus accessStatus = FileUtilities.CheckFileAccess(DeviceConfiguration.configurationFilePathName);
            if (accessStatus == FileUtilities.FileAccessStatus.PRE_EXISTING)
            {
                // Null comes back when the schema resource cannot be found or the file fails to
                // parse or validate; in the failure case the file has already been renamed aside,
                // so the properties keep their defaults.
                XDocument doc = ReadConfigurationFile(assemblyNamespace);
                if (doc != null)
                {
                    GetDeviceValues(doc);
                }
            }
        }

        private string GetFilePath()
        {
            string FilePath = DeviceConfiguration.configurationFilePath;
            // Opens the 32-bit registry view explicitly, so the key is looked up in the same place
            // whether the process runs as 32-bit or 64-bit.
            using(Microsoft.Win32.RegistryKey myKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
            {
                using Microsoft.Win32.RegistryKey subKey = myKey.OpenSubKey(DeviceConfiguration.cpcpKey);
                if (subKey != null)
                {
                    // The value is cast to string; an absent value yields null, which falls
                    // through to the default folder just like an empty one.
                    string folder = (string)subKey.GetValue("SettingFolder");
                    if (!string.IsNullOrEmpty(folder))
                    {
                        FilePath = folder;
                    }
                }
            }
            return FilePath;
        }

        /// <summary>
        /// Returns the loaded document only when it passes the schema embedded as a manifest
        /// resource named after the given namespace, e.g. a namespace of CpcpUtilities looks up
        /// CpcpUtilities.CpcpDeviceConfiguration.xsd.
        /// </summary>
        private XDocument ReadConfigurationFile(string assemblyNamespace)
        {
            XDocument xdoc = null;
            try
            {
                // Load and validate the configuration file.

                Assembly thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                if (thisAssembly == null)
                {
                    return null;
                }

                using System.IO.Stream stream = thisAssembly.GetManifestResourceStream(assemblyNamespace + ".CpcpDeviceConfiguration.xsd");
                // A null stream means no resource by that name exists in the executing assembly;
                // the configuration file is then left unread and unchanged.
                if (stream == null)
                {
                    return null;
                }

                using XmlReader schemaReader = XmlReader.Create(stream);
                if (schemaReader == null)
                {
                    // Unable to read the configuration file schema.
                    return null;
                }

                // The schema is compiled from the embedded stream before the configuration file
                // itself is opened.
                XmlSchemaSet set = new XmlSchemaSet();
                set.Add("http://tempuri.org/CpcpDeviceConfiguration.xsd", schemaReader);

                // Load throws XmlException on malformed XML, and Validate with a null handler
                // throws XmlSchemaValidationException on the first schema error; both land in the
                // catch below.
                xdoc = XDocument.Load(DeviceConfiguration.configurationFilePathName);

                // Validate the deviceConfiguration file.
                xdoc.Validate(set, null);
                
                return xdoc;
            }
            catch (Exception e) when (e is XmlException || e is XmlSchemaValidationException) // schema error
            {
                // Any earlier .corrupted copy is removed first so the Move below does not fail on
                // an existing target; File.Delete does nothing when that copy is absent.
                System.IO.File.Delete(configurationFilePathName + ".corrupted");
                // Moving the bad file aside means the next construction finds no file, lets
                // CheckFileAccess create an empty one, and starts with unset properties instead of
                // failing validation again.
                System.IO.File.Move(configurationFilePathName, configurationFilePathName + ".corrupted");
                // Other exceptions, such as I/O errors while loading, are not caught here and
                // propagate out of the constructor.
                return null;
            }
        }

        /// <summary>
        /// The device configuration file must always be created before the CPCP service is started.
        /// </summary>
        public void WriteConfigurationFile()
        {
            // Builds the whole document in memory and writes it in one Save call at the end; the
            // header comment records the local time of writing.
            XDeclaration decl = new XDeclaration("1.0", "UTF-8", "yes");
            XDocument xmlDevice = new XDocument(decl, new XComment("CPCP Device Configuration information written at: " + System.DateTime.Now.ToString()));

            // Put all the elements into a container element. (root)
            XElement rootConfig = new XElement("CpcpDeviceConfiguration");

            XElement nextItem;
            // Every element is written even for null properties: an XElement with null content is
            // an empty element, so a property that was null reads back as an empty string after a
            // round trip.
            nextItem = new XElement("DeviceMetadata",
                new XElement("deviceHandle", this.deviceHandle),
                new XElement("deviceName", this.deviceName),
                new XElement("deviceType", this.deviceType),
                new XElement("osName", this.osName),
                new XElement("osVersion", this.osVersion),
                new XElement("manufacturer", this.manufacturer),
                new XElement("manufacturerUrl", this.manufacturerUrl),
                new XElement("modelName", this.modelName),
                new XElement("modelNumber", this.modelNumber),
                new XElement("modelUrl", this.modelUrl),
                new XElement("presentationUrl", this.presentationUrl),
                new XElement("firmwareVersion", this.firmwareVersion),
                new XElement("serialNumber", this.serialNumber),
                new XElement("location", this.location),
                new XElement("geoLocation", this.geoLocation));
            rootConfig.Add(nextItem);

            nextItem = new XElement("LoggingConfiguration",
                new XElement("loggingEnabled", this.loggingEnabled),
                new XElement("logFilePath", this.logFilePath));
            rootConfig.Add(nextItem);

            // With no interfaces the document has no CommChannel elements, which GetDeviceValues
            // reads back as a null list.
            if (this.networkInterfaces != null)    // NULL network interfaces is OK.
            {
                foreach (NetworkInterfaceDescriptor item in networkInterfaces)
                {
                    // Each descriptor becomes its own CommChannel element directly under the root.
                    nextItem = new XElement("CommChannel",
                        new XElement("identifier", item.idString),
                        new XElement("port", item.port)
                        );

                    rootConfig.Add(nextItem);
                }
            }

            xmlDevice.Add(rootConfig);

            // Overwrites the file at the path resolved by the constructor; if no instance has been
            // constructed, that path is null and Save throws.
            xmlDevice.Save(DeviceConfiguration.configurationFilePathName);
        }

        /// <summary>
        /// Copies values from the document into the properties; any element that is absent leaves
        /// its property unchanged, so a partial file keeps the earlier values.
        /// </summary>
        private void GetDeviceValues(XDocument deviceXDoc)
        {
            if (deviceXDoc != null)
            {
                // Get all of the device configuration information from the input file.
                var deviceSet = from el in deviceXDoc.Root.Elements("DeviceMetadata")
                                select el;

                // If the document holds several DeviceMetadata elements, each is applied in order
                // and values from later ones overwrite earlier ones.
                foreach (var el in deviceSet)
                {
                    if (el.Element("deviceHandle") != null)
                    {
                        this.deviceHandle = el.Element("deviceHandle").Value;
                    }
                    if (el.Element("deviceName") != null)
                    {
                        this.deviceName = el.Element("deviceName").Value;
                    }
                    if (el.Element("deviceType") != null)
                    {
                        this.deviceType = el.Element("deviceType").Value;
                    }
                    if (el.Element("osName") != null)
                    {
                        this.osName = el.Element("osName").Value;
                    }
                    if (el.Element("osVersion") != null)
                    {
                        this.osVersion = el.Element("osVersion").Value;
                    }
                    if (el.Element("manufacturer") != null)
                    {
                        this.manufacturer = el.Element("manufacturer").Value;
                    }
                    if (el.Element("manufacturerUrl") != null)
                    {
                        this.manufacturerUrl = el.Element("manufacturerUrl").Value;
                    }
                    if (el.Element("modelName") != null)
                    {
                        this.modelName = el.Element("modelName").Value;
                    }
                    if (el.Element("modelNumber") != null)
                    {
                        this.modelNumber = el.Element("modelNumber").Value;
                    }
                    if (el.Element("modelUrl") != null)
                    {
                        this.modelUrl = el.Element("modelUrl").Value;
                    }
                    if (el.Element("presentationUrl") != null)
                    {
                        this.presentationUrl = el.Element("presentationUrl").Value;
                    }
                    if (el.Element("firmwareVersion") != null)
                    {
                        this.firmwareVersion = el.Element("firmwareVersion").Value;
                    }
                    if (el.Element("serialNumber") != null)
                    {
                        this.serialNumber = el.Element("serialNumber").Value;
                    }
                    if (el.Element("location") != null)
                    {
                        this.location = el.Element("location").Value;
                    }
                    if (el.Element("geoLocation") != null)
                    {
                        this.geoLocation = el.Element("geoLocation").Value;
                    }
                } // end foreach (var el in deviceSet)

                // The same last-one-wins copy as above for loggingEnabled and logFilePath; the
                // values are stored exactly as read.
                var loggingSet =
                    from el in deviceXDoc.Root.Elements("LoggingConfiguration")
                    select el;
                if (loggingSet != null)
                {
                    foreach (var el in loggingSet)
                    {
                        if (el.Element("loggingEnabled") != null)
                        {
                            this.loggingEnabled = el.Element("loggingEnabled").Value;
                        }
                        if (el.Element("logFilePath") != null)
                        {
                            this.logFilePath = el.Element("logFilePath").Value;
                        }
                    } // end foreach (var el in loggingSet)
                }

                var commChannelSet =
                    from el in deviceXDoc.Root.Elements("CommChannel")
                    select el;

                // The list is only replaced when at least one CommChannel exists, so a file
                // without channels leaves networkInterfaces null after construction.
                if (commChannelSet != null &&
                    commChannelSet.Count() > 0)
                {
                    // A fresh list is created here, so the read replaces rather than extends any
                    // earlier list.
                    this.networkInterfaces = new List<NetworkInterfaceDescriptor>();
                    foreach (var el in commChannelSet)
                    {
                        if (el.Name == "CommChannel")
                        {
                            NetworkInterfaceDescriptor networkIF = new NetworkInterfaceDescriptor();
                            bool add = true;
                            ushort portNum = 0;
                            string idStr = null;

                            // All descendants are scanned and names are compared in lower case, so
                            // Identifier or PORT match too; a repeated child overwrites the
                            // earlier value, while any invalid one still rejects the channel.
                            var descendants = el.Descendants();
                            foreach (XElement item in descendants)
                            {
                                if (item.Name.ToString().ToLower() == "identifier")
                                {
                                    idStr = item.Value;
                                    Guid tmp;
                                    // The identifier must parse as a GUID, so "abc" rejects the
                                    // whole channel; if no identifier element exists at all, idStr
                                    // stays null and the channel is still added.
                                    if (!Guid.TryParse(idStr, out tmp))
                                    {
                                        add = false; // do not add invalid identifier
                                    }
                                }
                                string port = null;
                                if (item.Name.ToString().ToLower() == "port")
                                {
                                    port = item.Value;
                                    // ushort.TryParse accepts 0 to 65535, so "8080" is stored
                                    // while "70000", "-1" or text rejects the channel; a channel
                                    // without a port element keeps port 0.
                                    if (!ushort.TryParse(port, out portNum))
                                    {
                                        add = false; // do not add invalid port
                                    }
                                }
                            }

                            // Only channels whose identifier and port values all parsed are added;
                            // rejected ones are skipped without any report.
                            if (add)
                            {
                                networkIF.idString = idStr;
                                networkIF.port = portNum;
                                this.networkInterfaces.Add(networkIF);
                            }
                        }
                    } // end foreach (var el in commChannelSet)
                }
            }
        }
    }
}
