/*
 * Runs RegDevice_UI against a DeviceService in the same process and judges it by two records: the
 * lines the service writes to a shared synchronized log, and the event lines the library's
 * handlers record. xUnit creates a new instance of the class for each test, so each test starts
 * its own service and library, in whichever order it needs. Both pipes are served on background
 * threads, so the tests poll with WaitFor rather than asserting right away. Dispose tears down the
 * library and then the service. Parallel runs are disabled for the assembly because every
 * DeviceService uses the same fixed pipe names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DeviceServiceStub;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrivoNex.Tests
{
    // RegDevice_UI against the stand-in device service of stubs/, which prints what reaches it.
    public class RegDevice_UITests : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Only this synchronized wrapper is handed to DeviceService, whose threads write through
        /// it; output is read back only in Log().
        /// </summary>
        private readonly TextWriter log;
        /// <summary>
        /// Library handlers can run on other threads, so every read and write of this list goes
        /// through lock(events).
        /// </summary>
        private readonly List<string> events = new List<string>();
        /// <summary>
        /// This count is raised without a lock; the tests only check that it is above zero.
        /// </summary>
        private int processEvents = 0;
        private DeviceService service;
        private RegDevice_UI library;

        public RegDevice_UITests()
        {
            log = TextWriter.Synchronized(output);
        }

        private DeviceService StartService(params string[] args)
        {
            service = new DeviceService(args, log);
            return service;
        }

        private RegDevice_UI StartLibrary()
        {
            library = new RegDevice_UI();
            // Each event is recorded as its message, a space, then the payload, with a Bitmap
            // shown as width x height. For example, IMAGE with a 2 by 3 picture gives "IMAGE 2x3",
            // and a null payload gives a trailing space, as in "GET_IPIN ".
            library.MessageEvent += (message, msgObj) => Record(message + " " + (msgObj is Bitmap ? ((Bitmap)msgObj).Width + "x" + ((Bitmap)msgObj).Height : msgObj));
            library.BaloonEvent += message => Record("BALOON " + message);
            library.ServiceStopEvent += () => Record("SERVICE_STOP");
            library.ProcessEvents += () => processEvents++;
            return library;
        }

        private void Record(string line)
        {
            lock (events)
            {
                events.Add(line);
            }
        }

        private bool Raised(string line)
        {
            lock (events)
            {
                return events.Contains(line);
            }
        }

        private string Log()
        {
            lock (log)
            {
                return output.ToString();
            }
        }

        private int Logged(string line)
        {
            // Counts exact whole lines only. The \r of a Windows line end is trimmed, so
            // Logged("service> ") matches a line for an empty message, not every line that starts
            // with that prefix.
            return Log().Split('\n').Count(l => l.TrimEnd('\r') == line);
        }

        private void WaitFor(Func<bool> condition, int seconds = 5)
        {
            // Polls every 20 ms until the condition holds or the time runs out. The final assert
            // checks the condition once more and carries the whole log as its failure message.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !condition() && DateTime.Now < end; )
            {
                Thread.Sleep(20);
            }
            Assert.True(condition(), Log());
        }

        private void SwitchSession(SessionSwitchReason reason)
        {
            // Calls the private handler by reflection with a null sender, so a lock or unlock is
            // simulated without a real session switch. If the method is renamed, GetMethod gives
            // null and Invoke throws.
            typeof(RegDevice_UI).GetMethod("SessionSwitchEventHandler", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(library, new object[] { null, new SessionSwitchEventArgs(reason) });
        }

        public void Dispose()
        {
            // Either field stays null if the test never started that side. A test that disposes
            // its service itself has it disposed again here.
            if (library != null)
            {
                library.Dispose();
            }
            if (service != null)
            {
                service.Dispose();
            }
        }

        [Fact]
        public void ReadsTheDeviceStatus()
        {
            // No --tamper argument is given, so Tampered is expected to be empty. The status
            // arrives asynchronously, so the test waits for SSL_Port to become non-empty before
            // checking the other values.
            StartService("--ready", "1", "--registered", "1", "--port", "11100", "--upto", "2027-12-31", "--https", "11443");
            StartLibrary();
            WaitFor(() => library.SSL_Port() != "");
            Assert.True(library.isConnected2Service());
            Assert.True(library.isDeviceReady());
            WaitFor(() => library.isDeviceRegistered());
            Assert.Equal("11100", library.RD_Port());
            Assert.Equal("2027-12-31", library.SupportUpto());
            Assert.Equal("11443", library.SSL_Port());
            Assert.Equal("", library.Tampered());
        }

        [Fact]
        public void DropsAServiceThatGreetsWrongly()
        {
            // Serve reads Greeting only after a client connects, which needs StartLibrary, so
            // changing it after construction still takes effect. The library is expected to close
            // the pipe without ever sending STATUS:.
            StartService("--ready", "1").Greeting = "Report to another service";
            StartLibrary();
            WaitFor(() => Logged("service: closed") == 1);
            Assert.False(library.isConnected2Service());
            Assert.Equal(0, Logged("service> STATUS:"));
        }

        [Fact]
        public void RaisesTheServiceNotices()
        {
            StartService("--ready", "1");
            StartLibrary();
            WaitFor(() => library.isDeviceReady());
            // The test expects REG_PIN? to raise GET_IPIN with no payload, and expects the REG:
            // and MSG: texts to come back as balloons.
            foreach (string notice in new[] { "REG_PIN?", "REG:registered", "MSG:hello" })
            {
                service.Command("service " + notice);
            }
            WaitFor(() => Raised("GET_IPIN ") && Raised("BALOON registered") && Raised("BALOON hello"));
            // After KIll APP:: the test expects the library to close the service pipe and report
            // itself disconnected.
            service.Command("service KIll APP::");
            WaitFor(() => Logged("service: closed") == 1);
            WaitFor(() => !library.isConnected2Service());
        }

        [Fact]
        public void AsksForNoPinWhileTheDeviceIsNotReady()
        {
            StartService("--ready", "0");
            StartLibrary();
            // The test waits until the library has asked for STATUS: and received the not-ready
            // reply before sending its notices.
            WaitFor(() => Logged("service> STATUS:") == 1);
            service.Command("service REG_PIN?");
            // MSG:after follows REG_PIN? on the same pipe, so its balloon marks the point by which
            // the earlier notice has been handled. Only then does the test check that GET_IPIN was
            // not raised.
            service.Command("service MSG:after");
            WaitFor(() => Raised("BALOON after"));
            Assert.False(Raised("GET_IPIN "));
        }

        [Fact]
        public void SendsCommandsToTheServiceButNoEmptyOne()
        {
            StartService();
            StartLibrary();
            WaitFor(() => library.isConnected2Service());
            library.Send2Service("");
            library.Send2Service("PIN:4321");
            WaitFor(() => Logged("service> PIN:4321") == 1);
            // The PIN wait ensures that the earlier empty send had its chance to arrive; a
            // "service> " line would mean an empty frame reached the service.
            Assert.Equal(0, Logged("service> "));
        }

        [Fact]
        public void KeepAliveConnectsToAServiceThatStartsLater()
        {
            // The library starts before any service exists. The 21-second waits give it time to
            // connect later on its own and to notice the loss once the service is disposed.
            StartLibrary();
            Assert.False(library.isConnected2Service());
            StartService("--registered", "1");
            WaitFor(() => Raised("SERVICE True"), 21);
            WaitFor(() => library.isDeviceRegistered());
            service.Dispose();
            WaitFor(() => !library.isConnected2Service());
            WaitFor(() => Raised("SERVICE False"), 21);
        }

        [Fact]
        public void TurnsCaptureMessagesIntoEventsAndTakesTheNextClient()
        {
            StartService();
            StartLibrary();
            string png = Path.GetTempFileName();
            using (Bitmap picture = new Bitmap(2, 3))
            {
                picture.Save(png, ImageFormat.Png);
            }
            // Entries pair with raised by index. For example, MULTI_CAPTURE:1,2 is expected as
            // "GRP_CAPTURE 1,2" and ACTION:ValidateSR as "ValidateSR " with no payload. IMAGE:not
            // base64 gives "IMAGE " with no bitmap, while the real PNG gives "IMAGE 2x3".
            string[] sent = { "START_CAPTURE:right thumb", "END_CAPTURE", "MULTI_CAPTURE:1,2", "STATUS:placed", "SELECT_FINGER", "CAPTURE_DONE:q=87", "MSG:lift", "ACTION:ValidateSR", "IMAGE:not base64" };
            string[] raised = { "START_CAPTURE :right thumb", "END_CAPTURE ", "GRP_CAPTURE 1,2", "STATUS placed", "SELECT_FINGER ", "CAPTURE_DONE q=87", "MSG lift", "ValidateSR ", "IMAGE " };
            foreach (string message in sent)
            {
                service.Command("tools " + message);
            }
            service.Command("image " + png);
            WaitFor(() => raised.All(Raised) && Raised("IMAGE 2x3"));
            // ConnectTools logs the library's tools greeting once per new connection, so a count
            // of 1 shows that the nine messages shared one client.
            Assert.Equal(1, Logged("tools> Report to SOLVEMEX_L1 Tool"));
            Assert.True(processEvents > 0);
            service.Dispose();
            WaitFor(() => Raised("SERVICE_STOP"));
            // A fresh service connects as a new tools client. The second greeting shows that the
            // library took the next client after SERVICE_STOP.
            StartService().Command("tools MSG:next");
            WaitFor(() => Raised("MSG next"));
            Assert.Equal(2, Logged("tools> Report to SOLVEMEX_L1 Tool"));
        }

        [Fact]
        public void RepliesReachTheToolsClient()
        {
            StartService();
            StartLibrary();
            // Message2Service needs a connected tools client, so one is created first by sending a
            // message over the tools pipe.
            service.Command("tools STATUS:placed");
            WaitFor(() => Raised("STATUS placed"));
            library.Message2Service("ACK");
            WaitFor(() => Logged("tools> ACK") == 1);
        }

        [Fact]
        public void SessionLockClosesBothPipesAndUnlockOpensThem()
        {
            StartService();
            StartLibrary();
            // In each of the ten cycles the library must reopen both pipes. The service then logs
            // a STATUS: query per cycle, and the next tools command connects anew, so the counts
            // track the cycle number.
            for (int cycle = 1; cycle <= 10; cycle++)
            {
                service.Command("tools MSG:cycle " + cycle);
                WaitFor(() => Raised("MSG cycle " + cycle) && Logged("service> STATUS:") == cycle);
                SwitchSession(SessionSwitchReason.SessionLock);
                WaitFor(() => Logged("service: closed") == cycle && Logged("tools: closed") == cycle);
                Thread.Sleep(200);
                SwitchSession(SessionSwitchReason.SessionUnlock);
            }
            // After the cycles, five messages in a row check that frames still arrive whole and in
            // full on the reopened tools pipe.
            for (int i = 1; i <= 5; i++)
            {
                service.Command("tools MSG:whole message number " + i);
            }
            WaitFor(() => Enumerable.Range(1, 5).All(i => Raised("MSG whole message number " + i)));
            library.Message2Service("ACK");
            WaitFor(() => Logged("tools> ACK") == 1);
        }

        [Fact]
        public void DisposeClosesBothPipes()
        {
            StartService();
            StartLibrary();
            service.Command("tools MSG:hello");
            WaitFor(() => Raised("MSG hello") && Logged("service> STATUS:") == 1);
            library.Dispose();
            WaitFor(() => Logged("service: closed") == 1 && Logged("tools: closed") == 1);
            // With the library disposed, Connect(1000) finds no server and Command logs the error.
            // The greeting count therefore stays at 1.
            service.Command("tools MSG:anyone");
            Assert.Equal(1, Logged("tools> Report to SOLVEMEX_L1 Tool"));
        }
    }
}
