/*
 * These tests run against the one service started by the "Running service" collection fixture, and
 * each test uses its own registered TestClients. They cover synchronous and asynchronous device
 * and application finds through svcFindCommon, the application list, and device and application
 * metadata. The expected values come from the configuration that RunningService writes (types
 * "Robot,PC", manufacturer, model and so on) and from each client's registration. Because the
 * clients stay registered while a test runs, filters and result order depend on the applications
 * that the same test registered.
 */
using System.Linq;
using CpcpAPI;
using CpcpServiceLibrary;
using Xunit;

namespace CpcpService.Tests
{
    // Finding devices and applications and reading their metadata, against the running service
    [Collection("Running service")]
    public class DiscoveryTests
    {
        /// <summary>
        /// Sends the find from the given client's own handle; every call passes the same trailing
        /// argument, 5.
        /// </summary>
        private static svcCallStatus Find(TestClient client, bool device, bool async, string address, string deviceTypes,
            string name, string types, out svcMultiType response)
        {
            return client.Service.svcFindCommon(client.Handle, device, async, address, deviceTypes, name, types, 5, out response);
        }

        [Fact]
        public void FindDeviceByUrlAnswersThisDeviceWhenTheTypesMatch()
        {
            using (TestClient client = TestClient.Registered("DeviceFinder"))
            {
                svcMultiType response;
                // "PC" is one of the configured types "Robot,PC", so the device matches and
                // response.Value holds one svcDeviceDescription.
                Assert.Equal(0, Find(client, true, false, "localhost", "PC", null, null, out response).errorCode);
                svcDeviceDescription device = (svcDeviceDescription)response.Value;
                Assert.Equal(client.Service.svcGetDeviceHandle(), device.deviceHandle);
                Assert.Equal("Robot,PC", device.deviceTypes);

                // "Toaster" is not a configured type; nothing listens on port 1; and the ftp
                // scheme is refused, as ValidateUrl refuses it in RuleTests.
                Assert.Equal((int)CpcpError.CPCP_MATCH_NOT_FOUND, Find(client, true, false, "localhost", "Toaster", null, null, out response).errorCode);
                Assert.Equal((int)CpcpError.CPCP_DESTINATION_NOT_FOUND, Find(client, true, false, "localhost:1", null, null, null, out response).errorCode);
                Assert.Equal((int)CpcpError.CPCP_BAD_IP_ADDRESS, Find(client, true, false, "ftp://localhost", null, null, null, out response).errorCode);
            }
        }

        [Fact]
        public void FindApplicationsByUrlAndTheApplicationListFilterByNameAndType()
        {
            using (TestClient finder = TestClient.Registered("AppFinder"))
            using (TestClient welder = TestClient.Registered("Welder", "Weld,Tool"))
            using (TestClient painter = TestClient.Registered("Painter", "Paint"))
            {
                svcMultiType response;
                // A type filter matches any listed type: Welder has Weld and Painter has Paint,
                // while the finder's default "Tool" matches neither, so two results come back in
                // registration order.
                Assert.Equal(0, Find(finder, false, false, "127.0.0.1", null, null, "Weld,Paint", out response).errorCode);
                svcApplicationDescription[] found = (svcApplicationDescription[])response.Value;
                Assert.Equal(new[] { "Welder", "Painter" }, found.Select(application => application.applicationName));
                Assert.Equal(new[] { welder.Handle, painter.Handle }, found.Select(application => application.applicationHandle));
                // "1.0" is the version that TestClient.Register always sends.
                Assert.Equal(new[] { "1.0", "1.0" }, found.Select(application => application.applicationVersion));

                Find(finder, false, false, "127.0.0.1", null, "Painter", null, out response);
                Assert.Equal("Paint", ((svcApplicationDescription[])response.Value).Single().applicationType);
                // Giving a device type to an application search that matches nothing yields an
                // empty array rather than an error status.
                Find(finder, false, false, "127.0.0.1", "Toaster", null, null, out response);
                Assert.Empty((svcApplicationDescription[])response.Value);

                svcApplicationDescription[] list;
                // The device's handle as the destination lists its applications of type Weld; an
                // application handle as the destination is answered with DESTINATION_NOT_FOUND.
                Assert.Equal(0, finder.Service.svcGetApplicationList(finder.Handle, finder.Service.svcGetDeviceHandle(), "Weld", out list).errorCode);
                Assert.Equal(welder.Handle, list.Single().applicationHandle);
                Assert.Equal((int)CpcpError.CPCP_DESTINATION_NOT_FOUND,
                    finder.Service.svcGetApplicationList(finder.Handle, welder.Handle, "Weld", out list).errorCode);
            }
        }

        [Fact]
        public void FindAsynchronouslyReportsEachMatchThenTheEndOfTheSearch()
        {
            using (TestClient finder = TestClient.Registered("AsyncFinder"))
            using (TestClient drill = TestClient.Registered("Drill", "Drilling"))
            {
                svcMultiType response;
                // An asynchronous find returns at once with a search identifier in response.Value;
                // each match then comes as a callback with status 0 and that identifier.
                Assert.Equal(0, Find(finder, true, true, null, "Robot", null, null, out response).errorCode);
                object[] match = finder.WaitFor("appFindDeviceCallback");
                Assert.Equal(finder.Service.svcGetDeviceHandle(), ((svcDeviceDescription)match[0]).deviceHandle);
                Assert.Equal(new object[] { 0, response.Value }, match.Skip(1));
                object[] end = finder.WaitFor("appFindDeviceCallback", 2);
                // The second callback closes the search: a null description, status CPCP_TIMEOUT
                // and the same identifier.
                Assert.Equal(new object[] { null, (int)CpcpError.CPCP_TIMEOUT, response.Value }, end);

                Assert.Equal(0, Find(finder, false, true, "localhost", null, null, "Drilling", out response).errorCode);
                match = finder.WaitFor("appFindApplicationCallback");
                Assert.Equal(drill.Handle, ((svcApplicationDescription)match[0]).applicationHandle);
                Assert.Equal(new object[] { 0, response.Value }, match.Skip(1));
                end = finder.WaitFor("appFindApplicationCallback", 2);
                Assert.Equal(new object[] { null, (int)CpcpError.CPCP_TIMEOUT, response.Value }, end);
            }
            // Registered with callback mask 0, this client has its asynchronous find refused with
            // OPERATION_NOT_SUPPORTED.
            using (TestClient deaf = TestClient.Registered("Deaf", "Tool", 0))
            {
                svcMultiType response;
                Assert.Equal((int)CpcpError.CPCP_OPERATION_NOT_SUPPORTED, Find(deaf, true, true, null, null, null, null, out response).errorCode);
            }
        }

        [Fact]
        public void DeviceMetadataAnswersTheConfiguredValuesAndTheChannel()
        {
            using (TestClient client = TestClient.Registered("MetadataReader"))
            {
                svcDeviceMetadata metadata;
                Assert.Equal(0, client.Service.svcGetDeviceMetadata(client.Handle, client.Service.svcGetDeviceHandle(), out metadata).errorCode);
                // The name, types, manufacturer, model, serial number and location match what
                // RunningService wrote; the version, handle and channel come from the service
                // itself.
                Assert.Equal(RunningService.DeviceName, metadata.name);
                Assert.Equal("Robot,PC", metadata.types);
                Assert.Equal("Example Robotics", metadata.manufacturer);
                Assert.Equal("Arm 7", metadata.modelName);
                Assert.Equal("SN-0042", metadata.serialNumber);
                Assert.Equal("Lab 3", metadata.location);
                Assert.Equal("1.2.82", metadata.cpcpVersion);
                Assert.Equal(client.Service.svcGetDeviceHandle(), metadata.handle);
                Assert.Equal(svcCommChannelTypes.ETHERNET, metadata.commChannel.type);
                // The channel address must be one of the addresses that
                // ServiceTests.AdapterAddresses lists for this host.
                Assert.Contains(metadata.commChannel.addr, ServiceTests.AdapterAddresses());

                // "device" is not a well-formed unique id, while a well-formed application handle
                // is not a device and is not found as one.
                Assert.Equal((int)CpcpError.CPCP_BAD_UNIQUE_ID, client.Service.svcGetDeviceMetadata(client.Handle, "device", out metadata).errorCode);
                Assert.Equal((int)CpcpError.CPCP_DESTINATION_NOT_FOUND,
                    client.Service.svcGetDeviceMetadata(client.Handle, client.Handle, out metadata).errorCode);
            }
        }

        [Fact]
        public void ApplicationMetadataAnswersWhatTheApplicationReturnedWithItsRegistration()
        {
            using (TestClient reader = TestClient.Registered("AppMetadataReader"))
            using (TestClient gripper = TestClient.Registered("Gripper", "Grip"))
            {
                // The description and publisher are what this client's
                // appRetrieveApplicationMetadata hands back, so they must be set before the query;
                // the name, types, version and handle match the registration.
                gripper.Metadata = new svcApplicationMetadata { description = "Two-finger gripper", publisher = "Example Robotics" };
                svcApplicationMetadata metadata;
                Assert.Equal(0, reader.Service.svcGetApplicationMetadata(reader.Handle, gripper.Handle, out metadata).errorCode);
                Assert.Equal("Two-finger gripper", metadata.description);
                Assert.Equal("Example Robotics", metadata.publisher);
                Assert.Equal("Gripper", metadata.name);
                Assert.Equal("Grip", metadata.types);
                Assert.Equal("1.0", metadata.version);
                Assert.Equal(gripper.Handle, metadata.handle);
            }
        }
    }
}
