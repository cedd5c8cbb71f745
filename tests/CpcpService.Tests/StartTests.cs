/*
 * Exercises the service's start and stop. Each test writes the settings file, and sometimes the
 * configuration file, before calling TestServiceHost.Start, and shuts the host down in a finally
 * block. The "Starts" xUnit collection keeps these tests from running in parallel with each other,
 * since they share the same files and port. ConfiguredHandle reads the device handle back from the
 * configuration file, so a test can compare it with what svcGetDeviceHandle reports.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using CpcpAPI;
using CpcpServiceLibrary;
using Xunit;

namespace CpcpService.Tests
{
    // The start and the stop, each test with starts of its own
    [Collection("Starts")]
    public class StartTests
    {
        private static string ConfiguredHandle()
        {
            // Single throws unless the file holds exactly one deviceHandle element, so a
            // duplicated or missing handle fails the test here.
            return XDocument.Load(TestServiceHost.ConfigurationFile).Descendants("deviceHandle").Single().Value;
        }

        [Fact]
        public void StartKeepsTheDeviceHandleAndTakesThePortFromTheSettings()
        {
            // Deleting the configuration makes the first start write a new one. The second start
            // below reads it back, so the handle must survive the restart.
            File.Delete(TestServiceHost.ConfigurationFile);
            TestServiceHost.WriteSettings(TestServiceHost.Port, 0);
            string handle;
            TestServiceHost host = TestServiceHost.Start();
            try
            {
                using (TestClient client = new TestClient())
                {
                    handle = client.Service.svcGetDeviceHandle();
                    Assert.Equal(ConfiguredHandle(), handle);
                }
            }
            finally
            {
                host.Shutdown();
            }

            host = TestServiceHost.Start();
            try
            {
                using (TestClient client = new TestClient())
                {
                    Assert.Equal(handle, client.Service.svcGetDeviceHandle());
                }
            }
            finally
            {
                host.Shutdown();
            }
        }

        [Fact]
        public void StartMovesToTheNextDynamicPortWhenTheAddressIsInUse()
        {
            const int taken = 50970;
            // The listener below occupies port 50970 before the start. The host is therefore
            // expected on 50971, and the settings file is expected to record DYNAMIC_NUM=50971.
            TestServiceHost.WriteSettings(0, taken);
            TcpListener listener = new TcpListener(IPAddress.Any, taken);
            listener.Start();
            TestServiceHost host = null;
            try
            {
                host = TestServiceHost.Start(taken + 1);
                using (TestClient client = new TestClient(taken + 1))
                {
                    Assert.NotNull(client.Service.svcGetDeviceHandle());
                }
                Assert.Contains("DYNAMIC_NUM=" + (taken + 1), File.ReadAllText(TestServiceHost.SettingsFile));
            }
            finally
            {
                listener.Stop();
                if (host != null)
                {
                    host.Shutdown();
                }
            }
        }

        [Fact]
        public void MalformedConfigurationIsMovedAsideAndWrittenAfresh()
        {
            const string malformed = "<CpcpDeviceConfiguration><DeviceMetadata>";
            // A stale .corrupted file is written first, so the assertion below shows it is
            // overwritten with the malformed text rather than kept.
            File.WriteAllText(TestServiceHost.ConfigurationFile + ".corrupted", "moved aside at an earlier start");
            // The XML is left unclosed, so loading it fails. The start must move it aside and
            // write a configuration whose handle matches the one the service reports.
            File.WriteAllText(TestServiceHost.ConfigurationFile, malformed);
            TestServiceHost.WriteSettings(TestServiceHost.Port, 0);
            TestServiceHost host = TestServiceHost.Start();
            try
            {
                using (TestClient client = new TestClient())
                {
                    Assert.Equal(malformed, File.ReadAllText(TestServiceHost.ConfigurationFile + ".corrupted"));
                    Assert.Equal(client.Service.svcGetDeviceHandle(), ConfiguredHandle());
                }
            }
            finally
            {
                host.Shutdown();
            }
        }

        [Fact]
        public void DebugLogFollowsTheConfigurationAndTheLoggingChange()
        {
            string first = Path.Combine(TestServiceHost.Folder, "first.log");
            string second = Path.Combine(TestServiceHost.Folder, "second.log");
            TestServiceHost.WriteConfiguration("", "<LoggingConfiguration><loggingEnabled>on</loggingEnabled><logFilePath>" +
                first + "</logFilePath></LoggingConfiguration>");
            TestServiceHost.WriteSettings(TestServiceHost.Port, 0);
            TestServiceHost host = TestServiceHost.Start();
            try
            {
                using (TestClient client = TestClient.Registered("Logger"))
                {
                    svcCommChannelDescription[] channels;
                    client.Service.svcGetCommChannels(client.Handle, (int)CommChannelSelectionType.ALL_CHANNELS, false, out channels);
                    // Each svcGetCommChannels call is expected to add a line of the form
                    // "CamGetCommChannelsCs <handle>" to the active log file.
                    Assert.Contains("CamGetCommChannelsCs " + client.Handle, File.ReadAllText(first));

                    client.Service.svcNotifyDebugMessageLoggingChange(true, second, true);
                    long firstLength = new FileInfo(first).Length;
                    client.Service.svcGetCommChannels(client.Handle, (int)CommChannelSelectionType.ALL_CHANNELS, false, out channels);
                    Assert.Contains("CamGetCommChannelsCs " + client.Handle, File.ReadAllText(second));
                    // The first log's length is taken after the switch and checked again after one
                    // more call, showing that nothing more goes to the old file.
                    Assert.Equal(firstLength, new FileInfo(first).Length);

                    client.Service.svcNotifyDebugMessageLoggingChange(false, null, false);
                    long secondLength = new FileInfo(second).Length;
                    client.Service.svcGetCommChannels(client.Handle, (int)CommChannelSelectionType.ALL_CHANNELS, false, out channels);
                    // With logging turned off, the second file must not grow either.
                    Assert.Equal(secondLength, new FileInfo(second).Length);
                }
            }
            finally
            {
                host.Shutdown();
                // The configuration with logging enabled is deleted so later starts do not log
                // into these files.
                File.Delete(TestServiceHost.ConfigurationFile);
            }
        }

        [Fact]
        public async Task StopNotifiesEveryConnectedClient()
        {
            TestServiceHost.WriteSettings(TestServiceHost.Port, 0);
            TestServiceHost host = TestServiceHost.Start();
            Task stop;
            using (TestClient first = TestClient.Registered("First"))
            using (TestClient second = TestClient.Registered("Second"))
            {
                // Shutdown runs on another task so this thread can wait for appNotifyShutdown on
                // both clients while the stop is still in progress. Awaiting the task afterwards
                // rethrows any exception it raised.
                stop = Task.Run(() => host.Shutdown());
                first.WaitFor("appNotifyShutdown");
                second.WaitFor("appNotifyShutdown");
            }
            await stop;
        }
    }
}
