// Stand-in for the local device service, which drives a biometric device and can't be had here.
// It does the service's side of both pipes of src/RegDevice_UI.cs, with the same pipe names and
// length-prefixed UTF-16 framing, and answers STATUS: with the device state given on its command line.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace DeviceServiceStub
{
    public class DeviceService : IDisposable
    {
        public const string ServicePipe = "SOLVEMEX_L1_SDK_Srvc_Srv";
        public const string ToolsPipe = "SOLVEMEX_L1_SDK_TOOLS";
        public string Greeting = "Report to SOLVEMEX_L1 Service";
        private readonly string status = "";
        private readonly TextWriter output;
        private NamedPipeServerStream service;
        private NamedPipeClientStream tools;
        private bool stopping = false;

        public DeviceService(string[] args, TextWriter output)
        {
            this.output = output;
            // Laid out so that the ST_RESPONSE: parser in PreparePipe reads each field back as given.
            string[] fields = { "--ready", "Stat-", "--registered", "Reg-", "--port", "Port-", "--upto", "Support Upto-", "--tamper", "Device Tampered:-", "--https", "HTTPS-" };
            for (int f = 0; f < fields.Length; f += 2)
            {
                int i = Array.IndexOf(args, fields[f]);
                if (i >= 0 && i + 1 < args.Length)
                {
                    status += fields[f + 1] + args[i + 1] + (fields[f] == "--port" ? "Level" : "");
                }
            }
            service = new NamedPipeServerStream(ServicePipe, PipeDirection.InOut, 1);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (DeviceService device = new DeviceService(args, Console.Out))
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    device.Command(line);
                }
            }
        }

        // service TEXT | tools TEXT | image FILE
        public void Command(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string text = space < 0 ? "" : line.Substring(space + 1);
            try
            {
                if (verb == "service")
                {
                    Send(service, text);
                }
                else if (verb == "tools")
                {
                    Send(ConnectTools(), text);
                }
                else if (verb == "image")
                {
                    Send(ConnectTools(), "IMAGE:" + Convert.ToBase64String(File.ReadAllBytes(text)));
                }
                else
                {
                    output.WriteLine("commands: service TEXT, tools TEXT, image FILE");
                }
            }
            catch (Exception exc)
            {
                output.WriteLine(verb + ": " + exc.Message);
            }
        }

        private void Serve()
        {
            while (!stopping)
            {
                try
                {
                    service.WaitForConnection();
                    Send(service, Greeting);
                    string msg;
                    while ((msg = Receive(service)) != null)
                    {
                        output.WriteLine("service> " + msg);
                        if (msg == "STATUS:")
                        {
                            Send(service, "ST_RESPONSE:" + status);
                        }
                    }
                    output.WriteLine("service: closed");
                }
                catch (Exception exc)
                {
                    if (!stopping)
                    {
                        output.WriteLine("service: " + exc.Message);
                    }
                }
                try
                {
                    lock (this)
                    {
                        service.Dispose();
                        if (!stopping)
                        {
                            service = new NamedPipeServerStream(ServicePipe, PipeDirection.InOut, 1);
                        }
                    }
                }
                catch (Exception exc)
                {
                    output.WriteLine("service: " + exc.Message);
                    return;
                }
            }
        }

        private Stream ConnectTools()
        {
            if (tools == null || !tools.IsConnected)
            {
                NamedPipeClientStream pipe = new NamedPipeClientStream(".", ToolsPipe, PipeDirection.InOut);
                pipe.Connect(1000);
                output.WriteLine("tools> " + Receive(pipe));
                tools = pipe;
                new Thread(() =>
                {
                    string msg;
                    while ((msg = Receive(pipe)) != null)
                    {
                        output.WriteLine("tools> " + msg);
                    }
                    pipe.Dispose();
                    output.WriteLine("tools: closed");
                }) { IsBackground = true }.Start();
            }
            return tools;
        }

        private static void Send(Stream pipe, string text)
        {
            byte[] body = Encoding.Unicode.GetBytes(text);
            byte[] frame = new byte[body.Length + 2];
            frame[0] = (byte)(body.Length / 256);
            frame[1] = (byte)(body.Length & 255);
            body.CopyTo(frame, 2);
            pipe.Write(frame, 0, frame.Length);
            pipe.Flush();
        }

        // The next message, or null when the pipe has ended.
        private static string Receive(Stream pipe)
        {
            try
            {
                byte[] head = ReadExactly(pipe, 2);
                byte[] body = head == null ? null : ReadExactly(pipe, head[0] * 256 + head[1]);
                return body == null ? null : Encoding.Unicode.GetString(body);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] ReadExactly(Stream pipe, int count)
        {
            byte[] buffer = new byte[count];
            for (int got = 0, n; got < count; got += n)
            {
                n = pipe.Read(buffer, got, count - got);
                if (n <= 0)
                {
                    return null;
                }
            }
            return buffer;
        }

        public void Dispose()
        {
            lock (this)
            {
                stopping = true;
                service.Dispose();
            }
            if (tools != null)
            {
                tools.Dispose();
            }
        }
    }
}
