/*
 * Drives data and file transfers between registered clients on the shared running host, checking
 * both the direct call results and the callbacks each side records. Data sends go through the Send
 * helper, which fixes the tag "pose" and the 21-byte Payload. The receiver is given Answer as its
 * Response, and that is what comes back. File tests create source files in the host folder with
 * WriteFile and set the receiver's SaveFileInfo to choose whether and where to save. The cancel
 * tests reset the receiver's Release before sending and set it after cancelling, which they rely
 * on to keep the transfer unfinished while it is cancelled.
 */
using System;
using System.IO;
using System.Text;
using CpcpAPI;
using CpcpServiceLibrary;
using Xunit;

namespace CpcpService.Tests
{
    // Sending data and files between two applications through the running service
    [Collection("Running service")]
    public class TransferTests
    {
        private static readonly byte[] Payload = Encoding.UTF8.GetBytes("joint angles 10 20 30");
        private static readonly byte[] Answer = Encoding.UTF8.GetBytes("ok");

        /// <summary>
        /// As the tests cast it, response holds the answer bytes when async is false and the
        /// transfer identifier string when it is true.
        /// </summary>
        private static svcCallStatus Send(TestClient from, string to, bool async, out svcMultiType response)
        {
            return from.Service.svcSendDataCommon(from.Handle, to, "pose", Payload, async, out response);
        }

        [Fact]
        public void SendDataDeliversTheBytesAndAnswersTheResponse()
        {
            using (TestClient sender = TestClient.Registered("DataSender"))
            using (TestClient receiver = TestClient.Registered("DataReceiver"))
            using (TestClient mute = TestClient.Registered("Mute", "Tool", TestClient.AllCallbacks & ~4u))
            {
                receiver.Response = Answer;
                svcMultiType response;
                Assert.Equal(0, Send(sender, receiver.Handle, false, out response).errorCode);
                Assert.Equal(Answer, (byte[])response.Value);
                // The receiver's callback is expected with the sender's handle, the tag and the
                // exact payload bytes, in that order.
                Assert.Equal(new object[] { sender.Handle, "pose", Payload }, receiver.WaitFor("appReceiveDataCallback"));

                // "receiver" is a plain name, not a handle, so the destination lookup fails with
                // CPCP_BAD_UNIQUE_ID.
                Assert.Equal((int)CpcpError.CPCP_BAD_UNIQUE_ID, Send(sender, "receiver", false, out response).errorCode);
                Assert.Equal((int)CpcpError.CPCP_OPERATION_NOT_SUPPORTED_BY_DESTINATION, Send(sender, mute.Handle, false, out response).errorCode);
            }
        }

        [Fact]
        public void SendDataAsynchronouslyReportsTheStatusToBothSides()
        {
            using (TestClient sender = TestClient.Registered("AsyncSender"))
            using (TestClient receiver = TestClient.Registered("AsyncReceiver"))
            {
                receiver.Response = Answer;
                svcMultiType response;
                Assert.Equal(0, Send(sender, receiver.Handle, true, out response).errorCode);
                // In the asynchronous case the response holds the transfer identifier, which both
                // the receiver's callback and the later status query use.
                string identifier = (string)response.Value;
                Assert.Equal(new object[] { sender.Handle, identifier, "pose", Payload }, receiver.WaitFor("appReceiveDataAsyncCallback"));
                svcDataStatusInfo received = (svcDataStatusInfo)receiver.WaitFor("appReceiveDataAsyncStatusCallback")[1];
                Assert.Equal((int)DataStatus.CPCP_DATA_COMPLETED, received.status);
                object[] sent = sender.WaitFor("appSendDataAsyncStatusCallback");
                // The sender's status callback carries an error code of 0 and the receiver's
                // answer bytes.
                Assert.Equal(0, sent[0]);
                Assert.Equal(Answer, sent[1]);

                svcDataStatusInfo status;
                Assert.Equal(0, sender.Service.svcGetSendDataStatus(sender.Handle, identifier, out status).errorCode);
                Assert.Equal((int)DataStatus.CPCP_DATA_COMPLETED, status.status);
                // Payload is 21 bytes and Answer is 2, so the status is expected to read bytesSent
                // 21 and bytesReceived 2.
                Assert.Equal((ulong)Payload.Length, status.bytesSent);
                Assert.Equal((ulong)Answer.Length, status.bytesReceived);
                // A freshly generated GUID matches no transfer, so the lookup reports
                // CPCP_MATCH_NOT_FOUND.
                Assert.Equal((int)CpcpError.CPCP_MATCH_NOT_FOUND,
                    sender.Service.svcGetSendDataStatus(sender.Handle, Guid.NewGuid().ToString(), out status).errorCode);
            }
        }

        [Fact]
        public void CancelSendDataOfATransferHeldInSendingReadsCancelled()
        {
            using (TestClient sender = TestClient.Registered("CancellingSender"))
            using (TestClient receiver = TestClient.Registered("SlowReceiver"))
            {
                receiver.Release.Reset();
                svcMultiType response;
                Send(sender, receiver.Handle, true, out response);
                // Waiting for the receive callback makes sure the transfer has reached the
                // receiver before it is cancelled.
                receiver.WaitFor("appReceiveDataAsyncCallback");

                svcDataStatusInfo status;
                Assert.Equal(0, sender.Service.svcCancelSendData(sender.Handle, (string)response.Value, out status).errorCode);
                Assert.Equal((int)DataStatus.CPCP_DATA_CANCELLED, status.status);
                receiver.Release.Set();
                // Once released, the sender still gets its status callback, carrying
                // CPCP_TRANSFER_CANCELLED, and a later status query still reads cancelled.
                Assert.Equal((int)CpcpError.CPCP_TRANSFER_CANCELLED, sender.WaitFor("appSendDataAsyncStatusCallback")[0]);
                sender.Service.svcGetSendDataStatus(sender.Handle, (string)response.Value, out status);
                Assert.Equal((int)DataStatus.CPCP_DATA_CANCELLED, status.status);
            }
        }

        private static string WriteFile(string name, int size)
        {
            string path = Path.Combine(TestServiceHost.Folder, name);
            byte[] bytes = new byte[size];
            // Seeding Random with the size makes the content depend only on the size, so every
            // call with the same size writes the same bytes.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void SendFileSavesTheSameBytesWhereTheReceiverChose()
        {
            using (TestClient sender = TestClient.Registered("FileSender"))
            using (TestClient receiver = TestClient.Registered("FileReceiver"))
            {
                string source = WriteFile("program.bin", 5000);
                string target = Path.Combine(TestServiceHost.Folder, "received.bin");
                receiver.SaveFileInfo = new svcSaveFileInfo { save = true, absolutePath = target };
                svcFileDescription file;
                Assert.Equal(0, sender.Service.svcSendFileAsync(sender.Handle, receiver.Handle, "program", source, out file).errorCode);

                object[] offered = receiver.WaitFor("appReceiveFileCallback");
                // Only the sender's handle and the name are compared here; the third argument is
                // checked by its identifier alone.
                Assert.Equal(new object[] { sender.Handle, "program" }, new[] { offered[0], offered[1] });
                Assert.Equal(file.identifier, ((svcFileDescription)offered[2]).identifier);
                Assert.Equal((int)FileStatus.CPCP_FILE_COMPLETED, ((svcFileStatusInfo)receiver.WaitFor("appReceiveFileStatusCallback")[1]).status);
                Assert.Equal((int)FileStatus.CPCP_FILE_COMPLETED, ((svcFileStatusInfo)sender.WaitFor("appSendFileAsyncStatusCallback")[1]).status);
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));

                svcFileStatusInfo status;
                Assert.Equal(0, sender.Service.svcGetFileStatus(sender.Handle, file, out status).errorCode);
                Assert.Equal((int)FileStatus.CPCP_FILE_COMPLETED, status.status);
                // 5000 bytes give 4, which matches 5000 / 1024 rounded down to whole kilobytes.
                Assert.Equal(4u, status.kBytesTransferred);
            }
        }

        [Fact]
        public void SendFileThatIsDeclinedOrMissingWritesNothing()
        {
            using (TestClient sender = TestClient.Registered("DeclinedSender"))
            using (TestClient receiver = TestClient.Registered("DecliningReceiver"))
            {
                string target = Path.Combine(TestServiceHost.Folder, "declined.bin");
                receiver.SaveFileInfo = new svcSaveFileInfo { save = false, absolutePath = target };
                svcFileDescription file;
                Assert.Equal(0, sender.Service.svcSendFileAsync(sender.Handle, receiver.Handle, "", WriteFile("declined-source.bin", 100), out file).errorCode);
                // With save set to false, the sender's status callback carries
                // CPCP_FILE_TRANSFER_REJECTED and a failure status, and no file appears at the
                // target.
                object[] failed = sender.WaitFor("appSendFileAsyncStatusCallback");
                Assert.Equal((int)CpcpError.CPCP_FILE_TRANSFER_REJECTED, failed[0]);
                Assert.Equal((int)FileStatus.CPCP_FILE_FAILURE, ((svcFileStatusInfo)failed[1]).status);
                Assert.False(File.Exists(target));

                // A source path that does not exist is refused by the call itself with
                // CPCP_BAD_FILE.
                Assert.Equal((int)CpcpError.CPCP_BAD_FILE, sender.Service.svcSendFileAsync(sender.Handle, receiver.Handle, "",
                    Path.Combine(TestServiceHost.Folder, "missing.bin"), out file).errorCode);
            }
        }

        [Fact]
        public void CancelSendFileOfATransferHeldInProgressReadsCancelled()
        {
            using (TestClient sender = TestClient.Registered("CancellingFileSender"))
            using (TestClient receiver = TestClient.Registered("SlowFileReceiver"))
            {
                string target = Path.Combine(TestServiceHost.Folder, "cancelled.bin");
                receiver.SaveFileInfo = new svcSaveFileInfo { save = true, absolutePath = target };
                receiver.Release.Reset();
                svcFileDescription file;
                sender.Service.svcSendFileAsync(sender.Handle, receiver.Handle, "", WriteFile("cancelled-source.bin", 3000), out file);
                receiver.WaitFor("appReceiveFileCallback");

                svcFileStatusInfo status;
                Assert.Equal(0, sender.Service.svcCancelSendFile(sender.Handle, file, out status).errorCode);
                Assert.Equal((int)FileStatus.CPCP_FILE_CANCELLED, status.status);
                receiver.Release.Set();
                Assert.Equal((int)CpcpError.CPCP_TRANSFER_CANCELLED, sender.WaitFor("appSendFileAsyncStatusCallback")[0]);
                // The target either was never created or is still empty, and both outcomes pass.
                Assert.True(!File.Exists(target) || new FileInfo(target).Length == 0);
            }
        }
    }
}
