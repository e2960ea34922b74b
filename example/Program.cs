// The example host of RegDevice_UI: what the tray program does with it, on a console. See README.md.
using System;
using System.Drawing;

namespace BrivoNex.Example
{
    public static class Program
    {
        /// <summary>
        /// Commands are read until standard input ends, when ReadLine returns null; the device is
        /// then disposed and the program exits with 0.
        /// </summary>
        public static int Main()
        {
            RegDevice_UI device = new RegDevice_UI();
            device.MessageEvent += (message, msgObj) =>
            {
                if (message == "IMAGE")
                {
                    // The `as` cast turns any payload that is not a Bitmap, null included, into
                    // null, which prints as none instead of throwing.
                    Bitmap image = msgObj as Bitmap;
                    Console.WriteLine("IMAGE " + (image == null ? "none" : image.Width + "x" + image.Height));
                }
                else
                {
                    // String concatenation prints a null payload as nothing, so message X with a
                    // null msgObj prints as "X " with a trailing space.
                    Console.WriteLine(message + " " + msgObj);
                }
            };
            device.BaloonEvent += message => Console.WriteLine("BALOON " + message);
            device.ServiceStopEvent += () => Console.WriteLine("SERVICE_STOP");
            // ProcessEvents gets a handler that does nothing, because the console has no work to
            // do when it fires.
            device.ProcessEvents += () => { };
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line == "status")
                {
                    Console.WriteLine("isConnected2Service " + device.isConnected2Service() + ", isDeviceReady " + device.isDeviceReady()
                        + ", isDeviceRegistered " + device.isDeviceRegistered() + ", RD_Port " + device.RD_Port() + ", SSL_Port " + device.SSL_Port()
                        + ", SupportUpto " + device.SupportUpto() + ", Tampered " + device.Tampered());
                }
                else if (line.StartsWith("send "))
                {
                    // The text after the five characters of "send " is passed unchanged, so "send
                    // " alone sends an empty string; "reply " is six characters long.
                    device.Send2Service(line.Substring(5));
                }
                else if (line.StartsWith("reply "))
                {
                    device.Message2Service(line.Substring(6));
                }
                else
                {
                    // Anything else lands here, including "send" or "status " that differ by a
                    // space.
                    Console.WriteLine("commands: status, send TEXT, reply TEXT");
                }
            }
            device.Dispose();
            return 0;
        }
    }
}
