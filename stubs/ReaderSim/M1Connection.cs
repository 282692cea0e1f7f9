// Reader device stand-in (not a real reader): the M1 hex protocol of QuasarMR1 and QuasarSR.
// A frame is flags, command and fields in hex between CRs; a reply is code, data and CRC, then
// CR LF; a failure answers the command code with bit 0x80 set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;

namespace ReaderSim
{
    public class M1Connection : Connection
    {
        private static readonly Dictionary<string, int> TypeCodes = new Dictionary<string, int>
        {
            { "ISO15693", 1 }, { "ICodeSL1", 2 }, { "TagItHF", 3 }, { "ISO14443A", 4 }, { "PicoTag", 6 }
        };

        // The thread of the running loop, which streams tag lines; a loop whose thread is no
        // longer this one ends.
        private Thread _loop;

        public M1Connection(Simulator sim, NetworkStream stream)
            : base(sim, stream)
        {
        }

        internal static string Crc(string hex)
        {
            return Crc16(FromHex(hex), 0).ToString("X4");
        }

        private void Reply(string text)
        {
            Write(text + Crc(text) + "\r\n");
        }

        private void Fail(int command)
        {
            Reply((command | 0x80).ToString("X2"));
        }

        protected override void Handle()
        {
            string frame;
            while ((frame = TakeLine()) != null)
            {
                if (frame.Length == 0)
                {
                    continue;
                }
                Sim.Received.Add(frame);
                // In loop mode any frame ends the loop and is not run; the ack is the last line.
                if (_loop != null)
                {
                    _loop = null;
                    Reply("9C");
                    continue;
                }
                byte[] bytes = FromHex(frame);
                if (bytes == null || bytes.Length < 2 || ((bytes[0] & 0x20) != 0 && (bytes.Length < 4 || Crc(frame.Substring(0, frame.Length - 4)) != frame.Substring(frame.Length - 4))))
                {
                    Fail(0);
                    continue;
                }
                Run(bytes[0], bytes[1], frame.Substring(4, frame.Length - 4 - ((bytes[0] & 0x20) != 0 ? 4 : 0)));
            }
        }

        protected override void Closed()
        {
            lock (Sim)
            {
                _loop = null;
            }
        }

        private static int Hex(string fields, int at)
        {
            return fields.Length >= at + 2 ? int.Parse(fields.Substring(at, 2), NumberStyles.HexNumber) : -1;
        }

        private void Run(int flags, int command, string fields)
        {
            int type = Hex(fields, 0);
            switch (command)
            {
                case 0x14:
                    Select(flags, type, (flags & 0x10) != 0 ? Hex(fields, 2) : 0);
                    break;
                case 0x21:
                    Reply("21" + Sim.Serial);
                    break;
                case 0x22:
                    if (fields != "0801")
                    {
                        Fail(command);
                        break;
                    }
                    int inputs = 0;
                    for (int i = 0; i < Sim.Inputs.Length; i++)
                    {
                        inputs |= Sim.Inputs[i] ? 1 << i : 0;
                    }
                    Reply("22" + ((inputs << 4) | (Sim.Outputs & 0x0F)).ToString("X2"));
                    break;
                case 0x42:
                    // Address 07 is the port direction, 08 the port.
                    int address = Hex(fields, 0);
                    if (fields.Length != 6 || fields.Substring(2, 2) != "01" || (address != 7 && address != 8))
                    {
                        Fail(command);
                        break;
                    }
                    if (address == 8)
                    {
                        Sim.Outputs = Hex(fields, 4);
                    }
                    Reply("42");
                    break;
                case 0x24:
                case 0x44:
                    Memory(flags, command, type, fields.Substring(Math.Min(2, fields.Length)));
                    break;
                default:
                    Fail(command);
                    break;
            }
        }

        private bool Matches(SimTag tag, int type, int afi)
        {
            return TypeCodes.ContainsKey(tag.Type) && (type == 0 || TypeCodes[tag.Type] == type) && (afi == 0 || tag.Afi == afi);
        }

        private string Line(SimTag tag, int type)
        {
            return "14" + (type == 0 ? TypeCodes[tag.Type].ToString("X2") : "") + tag.Uid;
        }

        /// <summary>
        /// Command 14: one tag, an inventory (flag 02) or a loop (flag 01, with 02 each tag once).
        /// </summary>
        private void Select(int flags, int type, int afi)
        {
            List<SimTag> found = Sim.Visible().FindAll(t => Matches(t, type, afi));
            if ((flags & 0x01) != 0)
            {
                Reply("1C");
                bool unique = (flags & 0x02) != 0;
                _loop = new Thread(() => Loop(type, afi, unique));
                _loop.IsBackground = true;
                _loop.Start();
            }
            else if ((flags & 0x02) != 0)
            {
                Thread.Sleep(20);
                foreach (SimTag tag in found)
                {
                    Reply(Line(tag, type));
                }
                Reply("94");
            }
            else if (found.Count > 0)
            {
                Reply(Line(found[0], type));
            }
            else
            {
                Fail(0x14);
            }
        }

        private void Loop(int type, int afi, bool unique)
        {
            HashSet<SimTag> reported = new HashSet<SimTag>();
            while (true)
            {
                lock (Sim)
                {
                    if (_loop != Thread.CurrentThread)
                    {
                        return;
                    }
                    List<SimTag> found = Sim.Visible().FindAll(t => Matches(t, type, afi));
                    // A tag that left the field may be reported again when it comes back.
                    reported.IntersectWith(found);
                    foreach (SimTag tag in found)
                    {
                        if (!unique || reported.Add(tag))
                        {
                            Reply(Line(tag, type));
                        }
                    }
                }
                Thread.Sleep(150);
            }
        }

        /// <summary>
        /// Commands 24 (read blocks) and 44 (write one block, or lock it with flag 04): tag ID,
        /// first block, count, and for a write the block's data.
        /// </summary>
        private void Memory(int flags, int command, int type, string fields)
        {
            SimTag tag = Sim.Visible().Find(t => Matches(t, type, 0) && fields.StartsWith(t.Uid, StringComparison.OrdinalIgnoreCase));
            string rest = tag == null ? "" : fields.Substring(tag.Uid.Length);
            int start = Hex(rest, 0), count = Hex(rest, 2);
            if (tag == null || start < 0 || count < 1 || start + count > tag.Blocks.Length)
            {
                Fail(command);
                return;
            }
            if (command == 0x24)
            {
                string data = "";
                for (int i = start; i < start + count; i++)
                {
                    data += ToHex(tag.Blocks[i]);
                }
                Reply("24" + data);
                return;
            }
            byte[] data44 = FromHex(rest.Substring(4));
            bool locking = (flags & 0x04) != 0;
            if (count != 1 || tag.Locked.Contains(start) || (!locking && (data44 == null || data44.Length != tag.BlockSize)))
            {
                Fail(command);
                return;
            }
            if (locking)
            {
                tag.Locked.Add(start);
            }
            else
            {
                tag.Blocks[start] = data44;
            }
            Reply("44");
        }
    }
}
