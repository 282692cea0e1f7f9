// Reader device stand-in (not a real reader): a plain simulation of one RFID reader of a given
// model on a loopback TCP port, so that the library's code can run. The MLX models speak the
// text protocol (MlxConnection.cs, with the bootloader), QuasarMR1 and QuasarSR the M1 hex
// protocol (M1Connection.cs). Device state (tags, pins, field, firmware) lives here and survives
// reconnects; connection modes live in the connections.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ReaderSim
{
    /// <summary>
    /// A tag in the simulated field, with real memory.
    /// </summary>
    public class SimTag
    {
        public readonly string Uid;
        /// <summary>Tag type name as in ZensaLix.TagType (used by the M1 models).</summary>
        public readonly string Type;
        public readonly int BlockSize;
        public readonly byte[][] Blocks;
        public readonly HashSet<int> Locked = new HashSet<int>();
        public byte Afi;
        public bool AfiLocked;
        /// <summary>The antenna the tag lies on; only tags on the selected antenna answer.</summary>
        public int Antenna = 1;

        public SimTag(string uid, byte afi = 0, string type = "ISO15693", int blocks = 0)
        {
            Uid = uid.ToUpperInvariant();
            Afi = afi;
            Type = type;
            switch (type)
            {
                case "ISO15693": BlockSize = Uid.StartsWith("E00801") || Uid.StartsWith("E00803") || Uid.StartsWith("60") ? 8 : 4; break;
                case "ISO14443A": BlockSize = 16; break;
                case "PicoTag": BlockSize = 8; break;
                default: BlockSize = 4; break;
            }
            if (blocks == 0)
            {
                blocks = type == "ICodeSL1" ? 16 : type == "TagItHF" || type == "ISO14443A" || Uid.StartsWith("E007") ? 64 : BlockSize == 8 ? 32 : 28;
            }
            Blocks = new byte[blocks][];
            for (int i = 0; i < blocks; i++)
            {
                Blocks[i] = new byte[BlockSize];
            }
        }

        /// <summary>
        /// UID, UID:AFI, Type:UID or Type:UID:AFI.
        /// </summary>
        public static SimTag Parse(string text)
        {
            string[] parts = text.Split(':');
            int at = parts.Length > 1 && !IsHex(parts[0]) ? 1 : 0;
            byte afi = parts.Length > at + 1 ? byte.Parse(parts[at + 1], NumberStyles.HexNumber) : (byte)0;
            return new SimTag(parts[at], afi, at == 1 ? parts[0] : "ISO15693");
        }

        internal static bool IsHex(string text)
        {
            foreach (char c in text)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }
            return text.Length > 0;
        }
    }

    /// <summary>
    /// One simulated reader listening on a TCP port.
    /// </summary>
    public class Simulator : IDisposable
    {
        public readonly string Model;
        public readonly bool IsM1;
        /// <summary>The REV reply's model field (15 characters, 16 for QuasarLR).</summary>
        public readonly string RevName;
        public readonly int InputPins;
        public readonly int OutputPins;
        public readonly List<SimTag> Tags;
        public string Serial;
        /// <summary>HHhhFFff: hardware and firmware version digits.</summary>
        public string Versions;
        public readonly bool[] Inputs;
        /// <summary>Output pin levels, bit 0 = pin 1 (M1: the port register).</summary>
        public int Outputs;
        public bool FieldOn;
        public int Power;
        public bool InBootloader;
        /// <summary>The records flashed by the last firmware update.</summary>
        public readonly StringBuilder Firmware = new StringBuilder();
        /// <summary>Every command received, for a look at what the host sent.</summary>
        public readonly List<string> Received = new List<string>();

        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private bool _stopped;

        public Simulator(string model, string ip, int port, IEnumerable<SimTag> tags = null)
        {
            Model = model;
            IsM1 = model == "QuasarMR1" || model == "QuasarSR";
            Versions = "01000204";
            switch (model)
            {
                case "DeskID_ISO": RevName = "DESKID_ISO"; break;
                case "QuasarMX": RevName = "QUASAR_MX"; InputPins = 2; OutputPins = 4; break;
                case "QR15": RevName = "QR15"; InputPins = 8; OutputPins = 8; break;
                case "Dwarf15": RevName = "DWARF15"; InputPins = 8; OutputPins = 8; break;
                case "QuasarLR": RevName = "QuasarLR"; InputPins = 2; OutputPins = 4; Versions = "01000100"; Power = 500; break;
                case "QuasarMR1":
                case "QuasarSR": InputPins = 4; OutputPins = 4; break;
                default: throw new ArgumentException("Unknown reader type " + model);
            }
            RevName = (RevName ?? "").PadRight(model == "QuasarLR" ? 16 : 15);
            Serial = IsM1 ? "00A1B2C3" : "0123456789";
            Inputs = new bool[InputPins];
            Tags = new List<SimTag>(tags ?? (IsM1
                ? new[] { new SimTag("E00401001A2B3C4D", 0x07), new SimTag("E0040000AABBCCDD", 0, "ICodeSL1"), new SimTag("A1B2C3D4", 0, "TagItHF") }
                : new[] { new SimTag("E004010012345678"), new SimTag("E007000011223344"), new SimTag("E008011122334455") }));
            _listener = new TcpListener(IPAddress.Parse(ip), port);
            _listener.Start();
            Thread accept = new Thread(Accept);
            accept.IsBackground = true;
            accept.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public string Address
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Address.ToString(); }
        }

        /// <summary>
        /// The selected antenna: 1 plus the number that output pins 1 to 4 make.
        /// </summary>
        public int Antenna
        {
            get { return 1 + (Outputs & 0x0F); }
        }

        /// <summary>
        /// The tags on the selected antenna.
        /// </summary>
        public List<SimTag> Visible()
        {
            return Tags.FindAll(t => t.Antenna == Antenna);
        }

        private void Accept()
        {
            while (!_stopped)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                client.NoDelay = true;
                lock (_clients)
                {
                    _clients.Add(client);
                }
                Connection connection = IsM1 ? (Connection)new M1Connection(this, client.GetStream()) : new MlxConnection(this, client.GetStream());
                Thread thread = new Thread(() =>
                {
                    connection.Run();
                    client.Close();
                });
                thread.IsBackground = true;
                thread.Start();
            }
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                {
                    client.Close();
                }
            }
        }
    }

    /// <summary>
    /// One host connection: collects what arrives and hands it to Handle.
    /// </summary>
    public abstract class Connection
    {
        protected readonly Simulator Sim;
        protected readonly StringBuilder Input = new StringBuilder();
        private readonly NetworkStream _stream;

        protected Connection(Simulator sim, NetworkStream stream)
        {
            Sim = sim;
            _stream = stream;
        }

        public void Run()
        {
            byte[] buffer = new byte[4096];
            try
            {
                int n;
                while ((n = _stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Input.Append(Encoding.ASCII.GetString(buffer, 0, n));
                    lock (Sim)
                    {
                        Handle();
                    }
                }
            }
            catch (Exception)
            {
            }
            Closed();
        }

        /// <summary>Takes what it can use from Input and answers it.</summary>
        protected abstract void Handle();

        protected virtual void Closed()
        {
        }

        protected void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            lock (_stream)
            {
                _stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>Takes the text up to the first CR out of Input, or null.</summary>
        protected string TakeLine()
        {
            string text = Input.ToString();
            int at = text.IndexOf('\r');
            if (at < 0)
            {
                return null;
            }
            Input.Remove(0, at + 1);
            return text.Substring(0, at).Trim('\n');
        }

        internal static byte[] FromHex(string hex)
        {
            if (hex.Length % 2 != 0 || !SimTag.IsHex(hex))
            {
                return null;
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber);
            }
            return bytes;
        }

        internal static string ToHex(IEnumerable<byte> bytes)
        {
            StringBuilder hex = new StringBuilder();
            foreach (byte b in bytes)
            {
                hex.Append(b.ToString("X2"));
            }
            return hex.ToString();
        }

        /// <summary>
        /// CRC-16, polynomial 0x8408 reflected, over the given bytes.
        /// </summary>
        internal static int Crc16(IEnumerable<byte> bytes, int start)
        {
            int crc = start;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
                }
            }
            return crc;
        }
    }
}
