/*
 * Runs the CPCP device as a Windows service and exposes it over WCF. On start it reads the device
 * configuration and initializes the device with that configuration and a metadata callback. It
 * then adds one comm channel for each listed network interface and saves the device handle back to
 * the file. Last, it opens a ServiceHost on the device's endpoint, moving to the next dynamic port
 * each time the address is in use. Under Mono the endpoint's binding gets
 * CallbackReplyBindingElement on top. OnStop shuts the device down before closing the host.
 */
using System;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using CpcpAPI;
using CpcpUtilities;

namespace CpcpServiceLibrary
{
    //
    // The Windows service that starts the CPCP device and hosts its WCF endpoint
    //
    public class CpcpWindowsServiceHost : ServiceBase
    {
        private DeviceConfiguration configuration;
        private CpcpDevice device;
        private ServiceHost host;

        public static void Main()
        {
            ServiceBase.Run(new CpcpWindowsServiceHost());
        }

        //
        // METHOD: OnStart
        //
        // Reads the device configuration, initializes the device and its comm channels, and opens the endpoint
        protected override void OnStart(string[] args)
        {
            // The configuration must be read first, because RetrieveDeviceMetadata reads it
            // whenever the device calls back.
            configuration = new DeviceConfiguration(typeof(CpcpWindowsServiceHost).Namespace);
            device = new CpcpDevice();

            // With no interfaces configured, every channel is allowed; otherwise none are at
            // first, and only the listed interfaces are added after Initialize.
            ChannelRange allowedChannels = new ChannelRange(configuration.networkInterfaces == null ?
                CommChannelSelectionType.ALL_CHANNELS : CommChannelSelectionType.NO_CHANNELS, null, 0);
            LoggingConfiguration logging = new LoggingConfiguration();
            // Only the exact value "on" turns logging on; any other value, or none, leaves it off.
            logging.loggingEnabled = configuration.loggingEnabled == "on";
            logging.logFilePathName = configuration.logFilePath;
            device.Initialize(allowedChannels, new DeviceCallbacks(RetrieveDeviceMetadata),
                configuration.deviceType, configuration.deviceHandle, logging);

            if (configuration.networkInterfaces != null)
            {
                foreach (NetworkInterfaceDescriptor item in configuration.networkInterfaces)
                {
                    DeviceCommChannel channel = new DeviceCommChannel(CommChannelUtilities.GetInterfaceById(new Guid(item.idString)));
                    channel.Port = item.port;
                    device.AddCommChannel(ref channel);
                }
            }

            CpcpServiceConfiguration serviceConfiguration = device.GetServiceConfiguration();
            // The handle is written back, so the next start passes the same deviceHandle to
            // Initialize.
            configuration.deviceHandle = serviceConfiguration.serviceInstance.svcGetDeviceHandle();
            configuration.WriteConfigurationFile();

            while (true)
            {
                Binding binding = serviceConfiguration.endpointBinding;
                // Mono is detected by whether the type Mono.Runtime exists.
                if (Type.GetType("Mono.Runtime") != null)
                {
                    CustomBinding withCallbackReplies = new CustomBinding(binding);
                    // Index 0 is the top of the stack, so the element wraps the channels that all
                    // of the binding's own elements produce.
                    withCallbackReplies.Elements.Insert(0, new CallbackReplyBindingElement());
                    binding = withCallbackReplies;
                }
                // A new host is built on each attempt because an aborted ServiceHost cannot be
                // opened again.
                host = new ServiceHost(serviceConfiguration.serviceInstance);
                host.AddServiceEndpoint(serviceConfiguration.endpointContract, binding, serviceConfiguration.endpointAddress);
                try
                {
                    host.Open();
                    return;
                }
                catch (Exception e) when (e is AddressAlreadyInUseException ||
                    (e is SocketException && ((SocketException)e).SocketErrorCode == SocketError.AddressAlreadyInUse))
                {
                    // The address is in use (Mono reports it as a SocketException): move to the next dynamic port
                    host.Abort();
                    // If no further dynamic port is available, the original exception is rethrown
                    // and the start fails; otherwise the configuration is fetched again with the
                    // new address.
                    if (device.updatePort() != PortState.DYNAMIC_SUC)
                    {
                        throw;
                    }
                    serviceConfiguration = device.GetServiceConfiguration();
                }
            }
        }

        //
        // METHOD: OnStop
        //
        // Notifies the clients, shuts the device down and closes the endpoint
        protected override void OnStop()
        {
            // The device shuts down while the endpoint is still open, and the host is closed last.
            device.InitiateShutdown();
            host.Close();
        }

        //
        // METHOD: RetrieveDeviceMetadata
        //
        // Device metadata callback: the values of the device configuration file
        private ProvidedDeviceMetadata RetrieveDeviceMetadata()
        {
            // The values come from the file read in OnStart; the device calls this after
            // Initialize has received it as a callback.
            ProvidedDeviceMetadata metadata = new ProvidedDeviceMetadata();
            metadata.name = configuration.deviceName;
            metadata.osName = configuration.osName;
            metadata.osVersion = configuration.osVersion;
            metadata.manufacturer = configuration.manufacturer;
            metadata.manufacturerUrl = configuration.manufacturerUrl;
            metadata.modelName = configuration.modelName;
            metadata.modelNumber = configuration.modelNumber;
            metadata.modelUrl = configuration.modelUrl;
            metadata.presentationUrl = configuration.presentationUrl;
            metadata.firmwareVersion = configuration.firmwareVersion;
            metadata.serialNumber = configuration.serialNumber;
            metadata.location = configuration.location;
            metadata.geoLocation = configuration.geoLocation;
            return metadata;
        }
    }
}
