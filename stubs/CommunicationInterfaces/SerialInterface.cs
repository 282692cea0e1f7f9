// Replacement for the maker's CommunicationInterfaces library (not available here): a reader on
// a Linux tty, a real serial device or a pty. Mono's SerialPort cannot open a pty, so the line is
// set with stty and the device is read and written as a file.
using System;
using System.Diagnostics;
using System.IO;

namespace CommunicationInterfaces
{
    /// <summary>
    /// A serial line to a reader.
    /// </summary>
    public class SerialInterface : StreamInterface
    {
        private readonly string _portName;

        public SerialInterface(int baudRate, string portName)
        {
            _portName = portName;
            // A read returns after a tenth of a second without data, so the collecting thread
            // sees a close in time.
            Stty(baudRate + " raw -echo min 0 time 1");
            FileStream input = new FileStream(portName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            FileStream output = new FileStream(portName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            Open(input, output);
        }

        protected override bool ZeroReadIsEnd
        {
            get { return false; }
        }

        public override void setBaudRate(int baudRate)
        {
            Stty(baudRate.ToString());
        }

        private void Stty(string settings)
        {
            ProcessStartInfo info = new ProcessStartInfo("stty", "-F " + _portName + " " + settings);
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            using (Process stty = Process.Start(info))
            {
                string error = stty.StandardError.ReadToEnd();
                stty.WaitForExit();
                if (stty.ExitCode != 0)
                {
                    throw new IOException("Couldn't set up " + _portName + ": " + error.Trim());
                }
            }
        }
    }
}
