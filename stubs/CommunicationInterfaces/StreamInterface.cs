// Replacement for the maker's CommunicationInterfaces library (not available here): the line
// and frame handling shared by the TCP and the serial links.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace CommunicationInterfaces
{
    /// <summary>
    /// A link over a byte stream. A background thread collects what arrives, so that a send never
    /// waits for a read that is blocked in another thread.
    /// </summary>
    public abstract class StreamInterface : ICommunicationInterface
    {
        /// <summary>How long read() and readAnswer() wait for their line or frame.</summary>
        public const int Timeout = 500;

        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly StringBuilder _received = new StringBuilder();
        private Stream _input;
        private Stream _output;
        private Thread _pump;
        private string _newline = "\r";
        private bool _closed;
        private bool _lost;

        /// <summary>
        /// Starts collecting from input; output takes what send writes.
        /// </summary>
        protected void Open(Stream input, Stream output)
        {
            _input = input;
            _output = output;
            _pump = new Thread(Pump);
            _pump.IsBackground = true;
            _pump.Start();
        }

        /// <summary>
        /// True when a read of 0 bytes means the peer has closed (TCP); a serial line returns 0
        /// when its read time runs out.
        /// </summary>
        protected abstract bool ZeroReadIsEnd { get; }

        private void Pump()
        {
            byte[] buffer = new byte[4096];
            try
            {
                while (!_closed)
                {
                    int n = _input.Read(buffer, 0, buffer.Length);
                    if (n == 0 && ZeroReadIsEnd)
                    {
                        break;
                    }
                    lock (_received)
                    {
                        _received.Append(Latin1.GetString(buffer, 0, n));
                        Monitor.PulseAll(_received);
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (_received)
            {
                _lost = true;
                Monitor.PulseAll(_received);
            }
        }

        public void send(string data)
        {
            if (_closed || _lost)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            byte[] bytes = Latin1.GetBytes(data);
            try
            {
                _output.Write(bytes, 0, bytes.Length);
                _output.Flush();
            }
            catch (Exception e)
            {
                if (_closed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                throw new IOException("Sending failed", e);
            }
        }

        /// <summary>
        /// Takes everything up to the first terminator out of the received text; throws
        /// TimeoutException when it has not come within Timeout, and keeps what has come.
        /// </summary>
        private string Take(string terminator)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(Timeout);
            lock (_received)
            {
                while (true)
                {
                    if (_closed)
                    {
                        throw new ObjectDisposedException(GetType().Name);
                    }
                    int at = _received.ToString().IndexOf(terminator, StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        string taken = _received.ToString(0, at);
                        _received.Remove(0, at + terminator.Length);
                        return taken;
                    }
                    if (_lost)
                    {
                        throw new ObjectDisposedException(GetType().Name, "The connection was closed by the reader");
                    }
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                    {
                        throw new TimeoutException("No answer from the reader");
                    }
                    Monitor.Wait(_received, left);
                }
            }
        }

        public string read()
        {
            return Take(_newline);
        }

        public void setnewline(string newline)
        {
            _newline = newline;
        }

        public void sendRequest(string command)
        {
            send(command + " " + Crc(command + " ") + "\r");
        }

        /// <summary>
        /// A frame is lines that each end with CR, and one LF after the last of them.
        /// </summary>
        public Answer readAnswer()
        {
            Answer answer = new Answer();
            foreach (string line in Take("\n").Split('\r'))
            {
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.Length < 5 || line[line.Length - 5] != ' ' || Crc(line.Substring(0, line.Length - 4)) != line.Substring(line.Length - 4))
                {
                    throw new InvalidOperationException("CRC error in answer line: " + line);
                }
                answer.answerstrings.Add(line.Substring(0, line.Length - 5));
            }
            return answer;
        }

        public void CloseConnection()
        {
            lock (_received)
            {
                _closed = true;
                Monitor.PulseAll(_received);
            }
            try { _output.Close(); }
            catch { }
            try { _input.Close(); }
            catch { }
            // A read still waiting on the old handle would take the first reply meant for the next
            // link on this port.
            if (Thread.CurrentThread != _pump)
            {
                _pump.Join();
            }
        }

        public virtual void setBaudRate(int baudRate)
        {
        }

        /// <summary>
        /// CRC-16 with polynomial 0x8408 (reflected), start value 0xFFFF and no final XOR over the
        /// bytes of the text, as 4 upper-case hex digits.
        /// </summary>
        public static string Crc(string text)
        {
            int crc = 0xFFFF;
            foreach (byte b in Latin1.GetBytes(text))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
                }
            }
            return crc.ToString("X4");
        }
    }
}
