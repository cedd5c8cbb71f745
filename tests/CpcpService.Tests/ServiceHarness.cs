/*
 * Starts CpcpService.exe under mono-service as a separate process, with the Mono registry pointed
 * at files in a temporary test folder so the service reads its settings and device configuration
 * from that folder. Start blocks until the service's TCP port accepts a connection, and Shutdown
 * sends SIGTERM and kills the process if it has not exited after 30 seconds. RunningService writes
 * the files and starts the service once for the "Running service" collection. TestClient opens a
 * duplex NetTcp channel, records every callback under a lock, and WaitFor blocks until a given
 * call has arrived. Test parallelization is off for the assembly because all tests share one port
 * and one set of files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.ServiceModel;
using System.Threading;
using CpcpAPI;
using CpcpServiceLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CpcpService.Tests
{
    // The real service, run as a user runs it: mono-service on CpcpService.exe, stopped with SIGTERM
    public class TestServiceHost
    {
        /// <summary>
        /// The port written to the settings file and the port every client connects to.
        /// </summary>
        public const int Port = 50990;
        /// <summary>
        /// A new GUID for each run, so separate test runs never share registry, configuration or
        /// lock files.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "cpcp-tests-" + Guid.NewGuid());
        public static readonly string ConfigurationFile = Path.Combine(Folder, "CpcpDeviceConfiguration.xml");
        /// <summary>
        /// This file lives in the machine-wide common data folder rather than in Folder, so
        /// WriteSettings overwrites the one copy there.
        /// </summary>
        public static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "ExampleVendor", "Cpcp", "CPCPSetting.ini");
        private static readonly string Registry = Path.Combine(Folder, "registry");
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        static TestServiceHost()
        {
            // The settings folder comes from the registry value SettingFolder, in registry files of the tests' own
            string key = Path.Combine(Registry, "LocalMachine", "software", "examplevendor", "cpcp");
            // The static constructor runs before any member is used, so the registry files exist
            // before the first Start; the process gets MONO_REGISTRY_PATH pointing here, so its
            // SettingFolder lookup resolves to Folder.
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"SettingFolder\" type=\"string\">" + Folder + "</value></values>");
        }

        public static void WriteSettings(int portNumber, int dynamicNumber)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // Example: WriteSettings(50990, 0) writes "[PORT]", "PORT_NUM=50990" and
            // "DYNAMIC_NUM=0" as three lines.
            File.WriteAllText(SettingsFile, "[PORT]\nPORT_NUM=" + portNumber + "\nDYNAMIC_NUM=" + dynamicNumber + "\n");
        }

        public static void WriteConfiguration(string deviceMetadata, string logging = "")
        {
            // The optional logging fragment goes after DeviceMetadata, inside the root element.
            File.WriteAllText(ConfigurationFile, "<CpcpDeviceConfiguration><DeviceMetadata>" + deviceMetadata +
                "</DeviceMetadata>" + logging + "</CpcpDeviceConfiguration>");
        }

        private TestServiceHost(int port)
        {
            string directory = Path.GetDirectoryName(typeof(CpcpWindowsServiceHost).Assembly.Location);
            // --no-daemon keeps the service in this process so it can be tracked and killed; -d
            // runs it from the test output folder that holds CpcpService.exe; and a new lock file
            // for each start keeps two starts from sharing one lock.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -d:" + directory + " -l:" +
                Path.Combine(Folder, Guid.NewGuid() + ".lock") + " CpcpService.exe");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = start.RedirectStandardError = true;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            process = Process.Start(start);
            // The handlers run on other threads, so output is appended under its lock; it is
            // reported if the start fails.
            process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.ErrorDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Started once the endpoint listens
            for (int wait = 0; ; wait++)
            {
                // A connection that succeeds means the endpoint listens; the loop retries every
                // 100 ms and gives up on the 301st failure, after about 30 seconds of sleeps, or
                // as soon as the process has exited.
                try
                {
                    new TcpClient("localhost", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    if (process.HasExited || wait == 300)
                    {
                        Shutdown();
                        throw new InvalidOperationException("The service did not start: " + output);
                    }
                    Thread.Sleep(100);
                }
            }
        }

        public static TestServiceHost Start(int port = Port)
        {
            return new TestServiceHost(port);
        }

        public void Shutdown()
        {
            if (!process.HasExited)
            {
                // SIGTERM lets mono-service run OnStop; the kill command is awaited, then the
                // service gets up to 30 seconds to exit before a hard kill.
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            }
            if (!process.WaitForExit(30000))
            {
                process.Kill();
            }
        }
    }

    // Starts the service once for the tests of the running service
    public class RunningService : IDisposable
    {
        public const string DeviceName = "TestBot";
        public readonly TestServiceHost Host;

        public RunningService()
        {
            // Dynamic number 0 is written together with the fixed test port.
            TestServiceHost.WriteSettings(TestServiceHost.Port, 0);
            TestServiceHost.WriteConfiguration("<deviceName>" + DeviceName + "</deviceName><deviceType>Robot,PC</deviceType>" +
                "<manufacturer>Example Robotics</manufacturer><modelName>Arm 7</modelName>" +
                "<serialNumber>SN-0042</serialNumber><location>Lab 3</location>");
            Host = TestServiceHost.Start();
        }

        public void Dispose()
        {
            Host.Shutdown();
        }
    }

    /// <summary>
    /// Ties RunningService to the collection, so the service starts before its first test and
    /// Dispose stops it after the last.
    /// </summary>
    [CollectionDefinition("Running service")]
    public class RunningServiceCollection : ICollectionFixture<RunningService>
    {
    }

    // A client application: a WCF duplex channel to the service, recording every callback it gets
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class TestClient : ICpcpCallbacks_Version_1_0_0, IDisposable
    {
        /// <summary>
        /// The callback mask that Registered uses by default.
        /// </summary>
        public const uint AllCallbacks = 0x1FF;
        public readonly ICpcpService_Version_1_0_0 Service;
        public svcApplicationDescription Application;
        public byte[] Response;
        public svcApplicationMetadata Metadata;
        public svcSaveFileInfo SaveFileInfo;
        /// <summary>
        /// Set from the start, so receive callbacks block only after a test has reset it.
        /// </summary>
        public readonly ManualResetEventSlim Release = new ManualResetEventSlim(true);  // receive callbacks wait for it
        private readonly List<KeyValuePair<string, object[]>> calls = new List<KeyValuePair<string, object[]>>();

        public TestClient(int port = TestServiceHost.Port)
        {
            // InstanceContext(this) makes this object the target of the service's callbacks on the
            // duplex channel.
            Service = new DuplexChannelFactory<ICpcpService_Version_1_0_0>(new InstanceContext(this), new NetTcpBinding(),
                new EndpointAddress("net.tcp://localhost:" + port + "/CpcpService")).CreateChannel();
        }

        public string Handle
        {
            get { return Application.applicationHandle; }
        }

        public svcCallStatus Register(string name, string types, uint callbacks = AllCallbacks, string handle = null)
        {
            // Application is passed by ref, so afterwards it holds what the service filled in, and
            // Handle reads it from there.
            Application = new svcApplicationDescription(name, types, handle, "1.0");
            return Service.svcRegisterApplication(ref Application, "PC",
                new svcCommChannel((int)CommChannelSelectionType.ALL_CHANNELS), callbacks);
        }

        public static TestClient Registered(string name, string types = "Tool", uint callbacks = AllCallbacks)
        {
            TestClient client = new TestClient();
            Assert.Equal(0, client.Register(name, types, callbacks).errorCode);
            return client;
        }

        // The arguments of the given callback's nth call, waiting for it
        public object[] WaitFor(string callback, int occurrence = 1)
        {
            // The occurrence count starts at 1; Monitor.Wait releases the lock so Record can add a
            // call, and each PulseAll wakes this loop to scan again, with up to 20 seconds for
            // each wait.
            lock (calls)
            {
                while (true)
                {
                    List<object[]> found = calls.FindAll(c => c.Key == callback).ConvertAll(c => c.Value);
                    if (found.Count >= occurrence)
                    {
                        return found[occurrence - 1];
                    }
                    if (!Monitor.Wait(calls, 20000))
                    {
                        throw new TimeoutException(callback + " did not come");
                    }
                }
            }
        }

        private void Record(string callback, params object[] arguments)
        {
            lock (calls)
            {
                calls.Add(new KeyValuePair<string, object[]>(callback, arguments));
                // Wakes every WaitFor, since each one waits for a different callback or
                // occurrence.
                Monitor.PulseAll(calls);
            }
        }

        public void appFindDeviceCallback(svcDeviceDescription device, int status, string identifier)
        {
            Record("appFindDeviceCallback", device, status, identifier);
        }

        public void appFindApplicationCallback(svcApplicationDescription application, int status, string identifier)
        {
            Record("appFindApplicationCallback", application, status, identifier);
        }

        public svcCallStatus appReceiveDataCallback(string senderHandle, string metadata, byte[] receiveBuffer, out byte[] responseBuffer)
        {
            Record("appReceiveDataCallback", senderHandle, metadata, receiveBuffer);
            // Response stays null unless the test sets it.
            responseBuffer = Response;
            return new svcCallStatus();
        }

        public void appReceiveFileStatusCallback(int transactionStatus, svcFileStatusInfo info)
        {
            Record("appReceiveFileStatusCallback", transactionStatus, info);
        }

        public svcCallStatus appReceiveFileCallback(string senderHandle, string metadata, svcFileDescription receiveFileInfo, out svcSaveFileInfo saveFileInfo)
        {
            Record("appReceiveFileCallback", senderHandle, metadata, receiveFileInfo);
            // Holds the callback, and so the service's call, until the test sets Release.
            Release.Wait();
            saveFileInfo = SaveFileInfo;
            return new svcCallStatus();
        }

        public void appSendFileAsyncStatusCallback(int transactionStatus, svcFileStatusInfo info)
        {
            Record("appSendFileAsyncStatusCallback", transactionStatus, info);
        }

        public void appSendDataAsyncStatusCallback(int transactionStatus, byte[] responseBuffer, svcDataStatusInfo status)
        {
            Record("appSendDataAsyncStatusCallback", transactionStatus, responseBuffer, status);
        }

        public svcCallStatus appReceiveDataAsyncCallback(string senderHandle, string identifier, string metadata, byte[] receiveBuffer, out byte[] responseBuffer)
        {
            Record("appReceiveDataAsyncCallback", senderHandle, identifier, metadata, receiveBuffer);
            Release.Wait();
            responseBuffer = Response;
            return new svcCallStatus();
        }

        public void appReceiveDataAsyncStatusCallback(int transactionStatus, svcDataStatusInfo status)
        {
            Record("appReceiveDataAsyncStatusCallback", transactionStatus, status);
        }

        /// <summary>
        /// Answers with whatever Metadata holds at the time; this callback is not recorded.
        /// </summary>
        public svcCallStatus appRetrieveApplicationMetadata(out svcApplicationMetadata applicationMetadata)
        {
            applicationMetadata = Metadata;
            return new svcCallStatus();
        }

        public void appNotifyShutdown()
        {
            Record("appNotifyShutdown");
        }

        /// <summary>
        /// Channel changes are ignored and not recorded.
        /// </summary>
        public void appNotifyCommchannelChange(svcCommChannel chanInfo)
        {
        }

        public void Dispose()
        {
            // Release is set first so that callbacks blocked on it can return; Abort then drops
            // the channel without a close handshake.
            Release.Set();
            ((IClientChannel)Service).Abort();
        }
    }
}
