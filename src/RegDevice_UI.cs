/*
 * Keeps two named-pipe links open for a desktop UI. As a client it joins the service pipe, checks
 * its greeting, polls it with STATUS: every 20 seconds and parses the replies into the values the
 * getters return. As a server it hosts the tools pipe, greets each client and turns the text it
 * receives into MessageEvent calls. Both pipes frame a message as a two-byte big-endian length
 * followed by that many UTF-16 bytes. On the server side a reader thread appends to PipeRead, the
 * server loop consumes it through ProcessMessage, and a writer thread sends whatever
 * Message2Service put in PipeWrite.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Linq;
using Microsoft.Win32;
using System.Drawing;
using System.IO;
using System.Timers;

namespace BrivoNex
{
    /// <summary>
    /// Owns the timer, the session-switch subscription and several background threads, so Dispose
    /// must be called to stop them; the constructor and the unlock branch of
    /// SessionSwitchEventHandler start things in the same order: StartServer, then PreparePipe,
    /// then the timer.
    /// </summary>
    public class RegDevice_UI : IDisposable
    {
        /// <summary>
        /// Tools pipe server, replaced with a new instance by the server thread after each client
        /// session ends unless stopping is set.
        /// </summary>
        NamedPipeServerStream server;
        NamedPipeClientStream pipeClient;
        /// <summary>
        /// Wraps server and is used only to send the greeting; the reader and writer threads work
        /// on server directly.
        /// </summary>
        StreamString stream;
        /// <summary>
        /// Wraps pipeClient and is shared by the service read thread (reads) and PipeWriteCl
        /// (writes).
        /// </summary>
        StreamString ss; //For CientSrv

        /// <summary>
        /// Single-slot outbox for the tools pipe, static and so shared by every instance; an empty
        /// string means the slot is free and the writer thread clears it when it takes the text.
        /// </summary>
        private static string PipeWrite = "";
        /// <summary>
        /// Accumulates text from the tools reader thread until ProcessMessage removes the part it
        /// handled.
        /// </summary>
        private string PipeRead = "";
        private object PipeReadLock = new object(); //PipeRead is added to by the read thread and taken by the server thread
        /// <summary>
        /// Last message read from the service; ST_RESPONSE handling clears it after parsing.
        /// </summary>
        private string PipeClRead = "";

        private Thread pipeSrv;
        private Thread readThrd;
        /// <summary>
        /// pipeReady means the service greeting was matched and writes are allowed; devReady and
        /// devRegistered come from the Stat- and Reg- flags of ST_RESPONSE.
        /// </summary>
        bool pipeReady = false, devReady = false, devRegistered = false;
        /// <summary>
        /// Filled from the Port- and HTTPS- parts of ST_RESPONSE; empty until the first status
        /// reply arrives.
        /// </summary>
        String port = "",sslport="";
        String ValidUpto = "", tamper = "";

        public delegate void MessageEventHandler(String message, object msgObj);
        public event MessageEventHandler MessageEvent;

        public delegate void BaloonEventHandler(String message);
        public event BaloonEventHandler BaloonEvent;

        public delegate void ServiceStopEventHandler();
        public event ServiceStopEventHandler ServiceStopEvent;

        public delegate void ProcessEventHandler();
        public event ProcessEventHandler ProcessEvents;

        private System.Timers.Timer aTimer;
        /// <summary>
        /// Read by the server, reader and writer threads at the end of each pass; once true they
        /// exit instead of looping or recreating the server.
        /// </summary>
        private bool stopping = false;
        /// <summary>
        /// Last pipeReady value reported through the SERVICE event, so the timer raises the event
        /// only on a change.
        /// </summary>
        private bool oldPipeReady = false;
        //Message mode is Windows only; elsewhere (Mono on Unix) the tools pipe reads bytes
        private static readonly PipeTransmissionMode srvMode = Environment.OSVersion.Platform == PlatformID.Win32NT ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte;
        /// <summary>
        /// Guards the session handler so that a lock only tears down a running setup and an unlock
        /// only rebuilds a stopped one.
        /// </summary>
        public bool isWorking = false;

        /// <summary>
        /// Tears the pipes down when the console session is locked or disconnected and rebuilds
        /// them when it is unlocked or reconnected.
        /// </summary>
        private void SessionSwitchEventHandler(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            // Reasons are matched by substring on the upper-cased enum name, so values such as
            // RemoteConnect fall through both branches unchanged.
            string rsn = e.Reason.ToString().ToUpper();
            try
            {
                if (rsn.Contains("CONSOLEDISCONNECT") || rsn.Contains("SESSIONLOCK"))
                {
                    if (isWorking)
                    {
                        aTimer.Enabled = false;
                        // Set before the pipes are closed so that the server thread breaks out
                        // instead of creating a new server once WaitForConnection returns.
                        stopping = true;
                        isWorking = false;
                        try
                        {
                            Thread.Sleep(5);
                            if (!server.IsConnected)
                            {
                                // Opened only when no tools client is attached, because the server
                                // thread is then blocked in WaitForConnection and would not
                                // otherwise see stopping.
                                NamedPipeClientStream pipeSrvCl = new NamedPipeClientStream(".", "SOLVEMEX_L1_SDK_TOOLS");
                                try
                                {
                                    pipeSrvCl.Connect(10); //As Server is waiting for Client, Creating Client and connecting causes Server to suspect connection. 
                                }
                                catch (Exception) { }
                                Thread.Sleep(5);
                                pipeSrvCl.Close();
                            }
                            if (pipeClient != null && pipeClient.IsConnected)
                            {
                                pipeClient.Close();
                            }
                            if (server != null && server.IsConnected)
                            {
                                server.Close();
                            }
                            // Disabled a second time so a tick raised during the teardown finds
                            // the timer off.
                            aTimer.Enabled = false;
                            if (pipeSrv != null && pipeSrv.IsAlive)
                            {
                                pipeSrv.Abort();
                            }
                            if (readThrd != null && readThrd.IsAlive)
                            {
                                readThrd.Abort();
                            }
                            if (pipeClient != null)
                                pipeClient.Dispose();
                            if (server != null)
                                server.Dispose();
                        }
                        catch (Exception exc)
                        {
                        }
                    }
                }
                // A lock followed by an unlock runs both branches in order; isWorking keeps
                // repeated events of one kind from starting or stopping twice.
                if (rsn.Contains("CONSOLECONNECT") || rsn.Contains("SESSIONUNLOCK"))
                {
                    if (!isWorking)
                    {
                        try
                        {
                            stopping = false;
                            isWorking = true;
                            // The server starts before the client pipe so the tools pipe exists
                            // even if the service cannot be reached.
                            StartServer();

                            PreparePipe();
                            aTimer.Enabled = true;
                        }
                        catch (Exception exc) 
                        {
                        }
                    }
                }

            }
                catch (Exception exc)
                    {
                    }
        }

        /// <summary>
        /// Any exception during setup is swallowed, so an instance can exist with aTimer or
        /// pipeClient left null.
        /// </summary>
        public RegDevice_UI()
        {
            try
            {
                stopping = false;
                isWorking = true;
                // Dispose removes this handler again; without that the static SystemEvents would
                // keep the instance alive.
                SystemEvents.SessionSwitch += new Microsoft.Win32.SessionSwitchEventHandler(SessionSwitchEventHandler);

                StartServer();

                PreparePipe();

                // Connection checks come only from this timer after construction; PreparePipe has
                // already made one attempt.
                aTimer = new System.Timers.Timer(20000); //20 seconds to check connection with service
                aTimer.Elapsed += OnTimedEvent; 

                aTimer.Enabled = true;
            }
            catch (Exception excc) 
            {
            }
        }
        public String SSL_Port()
        {
            return sslport;
        }
        public String RD_Port()
        {
            return port;
        }
        public String Tampered()
        {
            return tamper;
        }
        public String SupportUpto()
        {
            return ValidUpto;
        }
        public bool isDeviceRegistered()
        {
            return (devRegistered);
        }
        public bool isDeviceReady()
        {
            return devReady;
        }
        public bool isConnected2Service()
        {
            // Needs pipeClient set by PreparePipe; true only while the OS link is open and the
            // greeting was matched.
            return (pipeClient.IsConnected && pipeReady);
        }
        public void Send2Service(String data)
        {
            // Goes over the service pipe; the text is dropped silently when that pipe is not ready
            // or the text is empty.
            PipeWriteCl(data);
        }

        /// <summary>
        /// Every 20 seconds reconnects to the service if needed, asks it for status, and reports
        /// changes in pipeReady as a SERVICE message whose object is the boxed bool.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            try
            {
                aTimer.Interval = 20000; //20 SEconds
                if (pipeClient == null || !pipeClient.IsConnected) {
                    PreparePipe();
                }
                if (pipeReady)
                {
                    PipeWriteCl("STATUS:");
                }
                // oldPipeReady starts false, so a connection made in the constructor is reported
                // as true on the first tick.
                if (oldPipeReady != pipeReady)
                {
                    oldPipeReady = pipeReady;
                    // If nothing is subscribed, Invoke throws a NullReferenceException that the
                    // catch swallows; oldPipeReady is already updated, so the change is not raised
                    // again.
                    MessageEvent.Invoke("SERVICE", pipeReady);
                }
            }
            catch (Exception excc) 
            {
            }
        }

        /// <summary>
        /// Connects to the service pipe, accepts it only if the first message is the expected
        /// greeting, then starts the thread that reads service messages and requests status at
        /// once.
        /// </summary>
        private void PreparePipe()
        { 
            pipeReady = false;
            // A new client is created on each call and replaces the field, so ss and the read
            // thread always refer to the latest connection.
            pipeClient = new NamedPipeClientStream(".", "SOLVEMEX_L1_SDK_Srvc_Srv",
                      PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
            try
            {
                pipeClient.Connect(100);//as checked 0 is also sufficient... but 100 assuming network connected service
                ss = new StreamString(pipeClient);
                // The greeting must match exactly; any other first message, or an empty one from a
                // closed pipe, leaves pipeReady false and closes the client.
                if (ss.ReadString() == "Report to SOLVEMEX_L1 Service")
                {
                    pipeReady = true;
                    readThrd = new Thread(() =>
                    {
                        // The loop ends when the pipe closes, on the kill message, or when the
                        // thread is aborted; it polls every 50 ms.
                        while (true) //..............................READ THREAD
                        {
                            if (pipeClient == null || !pipeClient.IsConnected)
                                break;
                            try
                            {
                                PipeClRead = ss.ReadString();
                                // The checks are independent, so one message carrying several
                                // keywords fires each matching handler.
                                if (PipeClRead.Contains("REG_PIN?"))
                                {
                                    if (devReady && pipeClient.IsConnected)
                                        MessageEvent.Invoke("GET_IPIN", null);
                                }
                                if (PipeClRead.Contains("REG:"))
                                {
                                    BaloonEvent.Invoke(PipeClRead.Replace("REG:", ""));
                                }
                                if (PipeClRead.Contains("MSG:"))
                                {
                                    BaloonEvent.Invoke(PipeClRead.Replace("MSG:", ""));
                                }
                                // Closes the client and leaves the thread; the next timer tick
                                // sees the pipe closed and calls PreparePipe again.
                                if (PipeClRead.Contains("KIll APP::"))
                                {
                                    pipeClient.Close();
                                    return;
                                }
                                if (PipeClRead.Contains("ST_RESPONSE:"))
                                {
                                    // Example: "Stat-1Reg-0Port-11100Level2HTTPS-8443" sets
                                    // devReady true, devRegistered false, port "11100" and sslport
                                    // "8443", and clears ValidUpto and tamper because their
                                    // markers are absent.
                                    string finval = PipeClRead.Replace("ST_RESPONSE:", "");
                                    if (finval.Contains("Stat-"))
                                    {
                                        devReady = (finval.Contains("Stat-1"));
                                    }
                                    if (finval.Contains("Reg-"))
                                    {
                                        devRegistered = (finval.Contains("Reg-1"));
                                    }
                                    if (finval.Contains("Port-"))
                                    {
                                        port = finval.Substring(finval.IndexOf("Port-") + 5);
                                        // If "Level" does not follow the port, IndexOf gives -1
                                        // and Substring throws; the catch then skips the rest of
                                        // this reply, so the later fields keep their previous
                                        // values.
                                        port = port.Substring(0, port.IndexOf("Level"));
                                    }
                                    if (finval.Contains("Support Upto-"))
                                    {
                                        // Takes everything after the marker; the HTTPS- branch
                                        // below trims it when the HTTPS part follows.
                                        ValidUpto = finval.Substring(finval.IndexOf("Support Upto-") + 13);
                                    }
                                    else
                                    {
                                        ValidUpto = "";
                                    }
                                    if (finval.Contains("Device Tampered:-"))
                                    {
                                        tamper = finval.Substring(finval.IndexOf("Device Tampered:-") + 17);
                                    }
                                    else
                                    {
                                        tamper = "";
                                    }
                                    // The HTTPS- part is read as the tail of the message, so it is
                                    // trimmed off tamper and ValidUpto, which would otherwise
                                    // contain it.
                                    if (finval.Contains("HTTPS-"))
                                    {
                                        if (tamper.Contains("HTTPS-"))
                                        {
                                            tamper = tamper.Substring(0, tamper.IndexOf("HTTPS-"));
                                        }
                                        if (ValidUpto.Contains("HTTPS-"))
                                        {
                                            ValidUpto = ValidUpto.Substring(0, ValidUpto.IndexOf("HTTPS-"));
                                        }
                                        sslport = finval.Substring(finval.IndexOf("HTTPS-") + 6);
                                    }
                                    else
                                    {
                                        sslport = "";
                                    }
                                    PipeClRead = "";
                                }
                            }
                            catch (Exception exc) 
                            { 
                            }
                            // Paces the loop; ReadString itself blocks until data arrives.
                            Thread.Sleep(50);
                        }
                        // Reached after the break on a closed pipe, so Close runs on an already
                        // closed client.
                        pipeClient.Close();
                    }
                    );
                    readThrd.Start();
                    // First status request, so the getters fill without waiting 20 seconds for the
                    // timer.
                    PipeWriteCl("STATUS:");
                }
                else
                    pipeClient.Close();
            }
            catch (Exception esrv)
            {
                // A failed or timed-out Connect lands here, leaving pipeReady false for the next
                // tick to retry.
                pipeReady = false;
            }
        }
        /// <summary>
        /// Writes one framed message to the service; a write failure clears pipeReady, which stops
        /// STATUS polling and further writes until PreparePipe succeeds again.
        /// </summary>
        private void PipeWriteCl(String msg)
        {
            try
            {
                if (pipeClient != null && pipeClient.IsConnected && pipeReady && msg.Length > 0)
                {
                    ss.WriteString(msg);
                }
            }
            catch (Exception expw)
            {
                pipeReady = false;
            }
        }

        /// <summary>
        /// Assumes construction completed, since aTimer, server and pipeClient are used without
        /// null checks before the pipes are closed.
        /// </summary>
        public void Dispose()
        {
            // A new delegate instance can be removed because delegates compare equal by target and
            // method.
            SystemEvents.SessionSwitch -= new Microsoft.Win32.SessionSwitchEventHandler(SessionSwitchEventHandler);
            aTimer.Enabled = false;
            // Set before the pipes close so the server threads exit instead of rebuilding the
            // server.
            this.stopping = true;
            Thread.Sleep(5);
            if (!server.IsConnected)
            {
                NamedPipeClientStream pipeSrvCl = new NamedPipeClientStream(".", "SOLVEMEX_L1_SDK_TOOLS");
                try
                {
                    pipeSrvCl.Connect(10); //As Server is waiting for Client, Creating Client and connecting causes Server to suspect connection. 
                }
                catch (Exception es)
                {
                }
                Thread.Sleep(5);
                pipeSrvCl.Close();
            }
            if (pipeClient.IsConnected)
            {
                pipeClient.Close();
            }
            if (server.IsConnected)
            {
                server.Close();
            }
            // Longer than the 50 ms pause of the reader and writer loops, giving them a pass in
            // which to see stopping and return.
            Thread.Sleep(60);
            if (pipeSrv != null && pipeSrv.IsAlive)
            {
                pipeSrv.Abort();
            }
            if (readThrd != null && readThrd.IsAlive)
            {
                readThrd.Abort();
            }
            if (pipeClient != null)
            {
                pipeClient.Dispose();
            }
            if (server != null)
            {
                server.Dispose();
            }
            Thread.Sleep(5);
        }

        /// <summary>
        /// Reads and writes messages framed as a two-byte big-endian length followed by UTF-16
        /// little-endian bytes.
        /// </summary>
        private class StreamString
        {
            private Stream ioStream;
            private UnicodeEncoding streamEncoding;
            /// <summary>
            /// Only SetWriteData and GetReadData touch these two fields, and neither does any I/O.
            /// </summary>
            private string ReadData = "", WriteData = "";
            public StreamString(Stream ioStream)
            {
                this.ioStream = ioStream;
                streamEncoding = new UnicodeEncoding();
            }
            public void SetWriteData(String data)
            {
                WriteData = data;
            }
            public String GetReadData()
            {
                String retVal = ReadData;
                ReadData = "";
                return retVal;
            }
            /// <summary>
            /// Example: the bytes 0x00 0x0A give len 10, and the next 10 bytes decode to 5
            /// characters.
            /// </summary>
            public string ReadString()
            {
                try
                {
                    int len = 0;
                    int ch = ioStream.ReadByte();
                    // -1 means the peer closed the pipe; the stream is closed so IsConnected turns
                    // false for the loops that poll it.
                    if (ch == -1)
                    {
                        ioStream.Close(); //Peer gone: Mono's client pipe doesn't see it by itself
                        return "";
                    }
                    len = ch * 256;
                    len += ioStream.ReadByte();
                    byte[] inBuffer = new byte[len];
                    ioStream.Read(inBuffer, 0, len);
                    return streamEncoding.GetString(inBuffer);
                }
                catch (Exception e) {
                    // Errors and end of stream both return an empty string, which matches none of
                    // the keywords callers look for.
                    return "";
                }
            }
            /// <summary>
            /// Returns the full encoded size plus the two length bytes, or 0 if the write failed.
            /// </summary>
            public int WriteString(string outString)
            {
                try
                {
                    byte[] outBuffer = streamEncoding.GetBytes(outString);
                    int len = outBuffer.Length;
                    // Longer text is cut to 65535 bytes; for example 40000 characters encode to
                    // 80000 bytes and go out as 0xFF 0xFF followed by the first 65535 bytes.
                    if (len > UInt16.MaxValue)
                    {
                        len = UInt16.MaxValue;
                    }
                    ioStream.WriteByte((byte)(len / 256));
                    ioStream.WriteByte((byte)(len & 255));
                    ioStream.Write(outBuffer, 0, len);
                    ioStream.Flush();

                    return outBuffer.Length + 2;
                }
                catch (Exception e) { }
                return 0;
            }
        }

        /// <summary>
        /// Starts three threads for the tools pipe: one accepts clients and dispatches what they
        /// send, one reads frames into PipeRead, and one writes PipeWrite out.
        /// </summary>
        private void StartServer()
        {
            pipeSrv = new Thread(() =>
            {
                try
                {
                    PipeSecurity ps = new PipeSecurity();
                    ps.SetAccessRule(new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes
                        | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes
                        | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions,
                        AccessControlType.Allow
                        ));
                    // Up to three instances of the pipe name are allowed; this thread serves one
                    // client at a time through the single server field.
                    server = new NamedPipeServerStream("SOLVEMEX_L1_SDK_TOOLS", PipeDirection.InOut, 3, srvMode, PipeOptions.Asynchronous);
                    while (true)
                    {
                        try
                        {
                            // Blocks until a client connects; the dummy client opened during
                            // teardown is what releases it when stopping.
                            server.WaitForConnection();

                            if (server.IsConnected)
                            { 
                                stream = new StreamString(server);
                                stream.WriteString("Report to SOLVEMEX_L1 Tool");
                            }

                            // Runs about every 2 ms while the client is attached; in message mode
                            // it waits until the current pipe message is complete before
                            // dispatching PipeRead.
                            while (server.IsConnected)
                            {
                                if ((srvMode == PipeTransmissionMode.Byte || server.IsMessageComplete) && PipeRead.Length > 0)
                                {
                                    ProcessMessage(PipeRead);
                                }
                                Thread.Sleep(2);
                                // Raised on each pass of the loop, so subscribers get a regular
                                // callback on this thread while a tool is attached.
                                ProcessEvents.Invoke();
                            }
                            // Reports the end of each tools session, after which the server is
                            // closed and, unless stopping, recreated.
                            if (!server.IsConnected)
                                ServiceStopEvent.Invoke();
                            server.Close();
                        }
                        catch (Exception exc)
                        {
                        }
                        // The server is recreated after a 50 ms pause so the next tool can connect
                        // under the same name.
                        if (this.stopping) break;
                        else
                        {
                            try
                            {
                                PipeSecurity psRetry = new PipeSecurity();
                                psRetry.SetAccessRule(new PipeAccessRule(
                                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                    PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes
                                    | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes
                                    | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions,
                                    AccessControlType.Allow
                                    ));
                                server = new NamedPipeServerStream("SOLVEMEX_L1_SDK_TOOLS", PipeDirection.InOut, 3, srvMode, PipeOptions.Asynchronous);
                            }
                            catch (Exception exc)
                            {
                            }
                            Thread.Sleep(50);
                        }
                    }
                }
                catch (Exception exc)
                {
                }
                return;
            }
            );
            pipeSrv.Start();
            // for PipeRead
            Thread trdRead = new Thread(() => //Read Thread On Server
            {
                try
                {
                    while (true)
                    {
                        if (server != null && server.IsConnected)
                        {
                            int len = 0;
                            try
                            {
                                int ch = server.ReadByte();
                                if (ch == -1)
                                {
                                    // Disconnect makes IsConnected false so the server loop ends
                                    // the session and raises ServiceStopEvent.
                                    server.Disconnect(); //Client gone: Mono's server pipe doesn't see it by itself
                                }
                                len = ch * 256;
                                len += server.ReadByte();
                                // Zero-length frames are skipped, so an empty message never
                                // reaches PipeRead.
                                if (len > 0)
                                {
                                    Byte[] buffer = new byte[len];
                                    server.Read(buffer, 0, len);

                                    // Locked because ProcessMessage removes the handled prefix
                                    // from PipeRead on the server thread.
                                    lock (PipeReadLock)
                                    {
                                        PipeRead += new UnicodeEncoding().GetString(buffer);
                                    }
                                }
                            }
                            catch (Exception exs)
                            {
                            }
                        }

                        if (this.stopping) break;
                        else
                            Thread.Sleep(50);
                    }
                }
                catch (Exception excs)
                {
                    Thread.Sleep(50);
                }
                return;
            }
            );
            trdRead.Start();
            // for PipeWrite
            Thread trdWrite = new Thread(() => //Write Thread on Server
            
            {
                try
                {
                    while (true)
                    {
                        if (server != null && server.IsConnected)
                        {
                            if (PipeWrite.Length > 0)
                            {
                                try
                                {
                                    Byte[] data = new UnicodeEncoding().GetBytes(PipeWrite);
                                    // The slot is cleared before the write, so Message2Service
                                    // sees it free as soon as the text is encoded.
                                    PipeWrite = "";

                                    int len = data.Length;
                                    // Same 65535-byte cap and big-endian length prefix as
                                    // StreamString.WriteString.
                                    if (len > UInt16.MaxValue)
                                    {
                                        len = UInt16.MaxValue;
                                    }
                                    server.WriteByte((byte)(len / 256));
                                    server.WriteByte((byte)(len & 255));
                                    server.Write(data, 0, len);
                                    server.Flush();
                                }
                                catch (Exception exw)
                                {
                                }
                            }
                        }
                        else
                        {
                            // With no client attached, pending text is discarded rather than held
                            // for the next tool.
                            PipeWrite = "";
                        }
                        if (this.stopping) break;
                        else
                            Thread.Sleep(50);
                    }
                }
                catch (Exception exws)
                {
                }
            return;
            }
            );
             trdWrite.Start();

           }

        /// <summary>
        /// Removes the handled text from PipeRead and raises MessageEvent for each keyword found in
        /// it; text joined from several frames can therefore fire several events in one call.
        /// </summary>
        private void ProcessMessage(String data)
        {
            try
            {
                lock (PipeReadLock)
                {
                    // Example: if data is "STATUS:ok" and the reader has since appended "MSG:x",
                    // PipeRead is left as "MSG:x" for the next pass.
                    PipeRead = PipeRead.Substring(data.Length); //Keeps what was read after data was taken
                }
                // Without a subscriber the text is still consumed, so it is lost rather than
                // queued.
                if (this.MessageEvent != null)
                {
                    if (data.Contains("START_CAPTURE"))
                    {
                        MessageEvent.Invoke("START_CAPTURE", data.Replace("START_CAPTURE", ""));
                    }
                    if (data.Contains("END_CAPTURE"))
                    {
                        MessageEvent.Invoke("END_CAPTURE", null);
                    }
                    if (data.Contains("MULTI_CAPTURE:"))
                    {
                        MessageEvent.Invoke("GRP_CAPTURE", data.Replace("MULTI_CAPTURE:", ""));
                    }
                    if (data.Contains("STATUS:"))
                    {
                        MessageEvent.Invoke("STATUS", data.Replace("STATUS:", ""));
                    }
                    if (data.Contains("IMAGE:"))
                    {
                        // The rest of the text after IMAGE: is decoded as Base64; on bad input the
                        // event carries null.
                        MessageEvent.Invoke("IMAGE", Base64ToImage(data.Replace("IMAGE:", "")));
                    }
                    if (data.Contains("SELECT_FINGER"))
                    {
                        MessageEvent.Invoke("SELECT_FINGER", data.Replace("SELECT_FINGER", ""));
                    }
                    if (data.Contains("CAPTURE_DONE:"))
                    {
                        MessageEvent.Invoke("CAPTURE_DONE", data.Replace("CAPTURE_DONE:", ""));
                    }
                    if (data.Contains("MSG:"))
                    {
                        MessageEvent.Invoke("MSG", data.Replace("MSG:", ""));
                    }
                    if (data.Contains("ACTION:ValidateSR"))
                    {
                        MessageEvent.Invoke("ValidateSR", null);
                    }
                }
            }
            catch (Exception exccp)
            {
            }
        }
        /// <summary>
        /// Returns null for invalid Base64 or bytes that do not form an image the drawing library
        /// can read.
        /// </summary>
        private Bitmap Base64ToImage(String base64String)
        {
            try
            {
                // Convert Base64 String to byte[]
                byte[] imageBytes = Convert.FromBase64String(base64String);
                MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);

                // Convert byte[] to Image
                ms.Write(imageBytes, 0, imageBytes.Length);
                return (Bitmap)Image.FromStream(ms, true);
            }
            catch (Exception exc)
            {
                return null;
            }
        }
        /// <summary>
        /// Waits for the outbox to empty, puts data in it, then waits again for the writer thread
        /// to take it; cnt is shared by both waits, so together they last at most 100 x 20 ms = 2
        /// seconds plus the 50 ms pause.
        /// </summary>
        public void Message2Service(String data)
        {
            try
            {
                int cnt = 0;
                while (PipeWrite != null && PipeWrite.Length > 0 && cnt < 100)
                {
                    Thread.Sleep(20);
                    cnt++;
                }
                // Set even if the first wait ran out, so text still pending is replaced by this
                // message.
                PipeWrite = data;
                // Gives the writer thread, which polls every 50 ms, one pass to take the text
                // before the second wait starts.
                Thread.Sleep(50);
                while (PipeWrite != null && PipeWrite.Length > 0 && cnt < 100)
                { 
                    Thread.Sleep(20);
                    cnt++;
                }
            }
            catch (Exception exccp)
            {
            }
        }
    }
}
