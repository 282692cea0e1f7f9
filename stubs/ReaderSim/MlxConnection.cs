// Reader device stand-in (not a real reader): the MLX text protocol (REV/CON handshake, CRC and
// EOF framing, INV, ISO 15693 frames through REQ and WRQ, pins) and the bootloader that
// firmware updates talk to.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Threading;

namespace ReaderSim
{
    public class MlxConnection : Connection
    {
        private bool _crc;
        private bool _eof;
        private readonly HashSet<string> _ont = new HashSet<string>();
        // In the bootloader: the records after "f" or "e" go here; null between them.
        private StringBuilder _records;
        // The last line sent answered an "i", so a burst of "i" gets one line.
        private bool _lastWasI;

        public MlxConnection(Simulator sim, NetworkStream stream)
            : base(sim, stream)
        {
        }

        protected override void Handle()
        {
            while (Sim.InBootloader ? Bootloader() : Command(TakeLine()))
            {
            }
        }

        internal static string Crc(string text)
        {
            return Crc16(Encoding.ASCII.GetBytes(text), 0xFFFF).ToString("X4");
        }

        /// <summary>
        /// One reply frame: with CRC mode each line gets " " and its CRC, with EOF mode the frame
        /// ends with LF.
        /// </summary>
        private void Reply(params string[] lines)
        {
            StringBuilder frame = new StringBuilder();
            foreach (string line in lines)
            {
                frame.Append(_crc ? line + " " + Crc(line + " ") : line).Append('\r');
            }
            if (_eof)
            {
                frame.Append('\n');
            }
            Write(frame.ToString());
        }

        private bool Command(string line)
        {
            if (line == null)
            {
                return false;
            }
            string text = line;
            if (_crc && line != "RST")
            {
                if (line.Length < 5 || line[line.Length - 5] != ' ' || Crc(line.Substring(0, line.Length - 4)) != line.Substring(line.Length - 4))
                {
                    Reply("CCE");
                    return true;
                }
                text = line.Substring(0, line.Length - 5);
            }
            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }
            Sim.Received.Add(string.Join(" ", words));
            int number;
            switch (words[0])
            {
                case "REV":
                    Write(Sim.RevName + Sim.Versions + "\r");
                    break;
                case "CON":
                    _crc = true;
                    Reply("OK!");
                    break;
                case "EOF":
                    _eof = true;
                    Reply("OK!");
                    break;
                case "BTL":
                    Sim.InBootloader = true;
                    _lastWasI = false;
                    break;
                case "RST":
                    _crc = _eof = false;
                    _ont.Clear();
                    Sim.FieldOn = false;
                    break;
                case "RSN":
                    Reply(Sim.Serial);
                    break;
                case "RHR":
                    Reply(Sim.Versions.Substring(0, 4));
                    break;
                case "MOD":
                    Reply(words.Length == 2 && words[1] == "156" ? "OK!" : "UPA");
                    break;
                case "SRI":
                    if (words.Length == 3 && words[1] == "SS" && (words[2] == "10" || words[2] == "100"))
                    {
                        Sim.FieldOn = true;
                    }
                    else if (words.Length == 2 && words[1] == "OFF")
                    {
                        Sim.FieldOn = false;
                        _ont.Clear();
                    }
                    else
                    {
                        Reply("UPA");
                        break;
                    }
                    Reply("OK!");
                    break;
                case "WOP":
                    if (words.Length != 3 || !int.TryParse(words[1], out number) || number >= Sim.OutputPins || (words[2] != "HI" && words[2] != "LOW"))
                    {
                        Reply("UPA");
                        break;
                    }
                    Sim.Outputs = words[2] == "HI" ? Sim.Outputs | (1 << number) : Sim.Outputs & ~(1 << number);
                    Reply("OK!");
                    break;
                case "RIP":
                    if (words.Length != 2 || !int.TryParse(words[1], out number) || number >= Sim.InputPins)
                    {
                        Reply("UPA");
                        break;
                    }
                    Reply(Sim.Inputs[number] ? "HI" : "LOW");
                    break;
                case "SET":
                    if (Sim.Model != "QuasarLR" || words.Length != 3 || words[1] != "PWR" || !int.TryParse(words[2], out number))
                    {
                        Reply("UPA");
                        break;
                    }
                    Sim.Power = number;
                    Reply("OK!");
                    break;
                case "INV":
                    Inventory(words);
                    break;
                case "REQ":
                case "WRQ":
                    TagCommand(words);
                    break;
                default:
                    Reply("UCO");
                    break;
            }
            return true;
        }

        /// <summary>
        /// INV [SSL] [ONT] [AFI hh]: the IDs of the tags that answer, then IVF and their count.
        /// </summary>
        private void Inventory(string[] words)
        {
            bool ssl = false, ont = false;
            int afi = 0;
            for (int i = 1; i < words.Length; i++)
            {
                if (words[i] == "SSL")
                {
                    ssl = true;
                }
                else if (words[i] == "ONT")
                {
                    ont = true;
                }
                else if (words[i] == "AFI" && i + 1 < words.Length && FromHex(words[i + 1]) != null && words[i + 1].Length == 2)
                {
                    afi = FromHex(words[++i])[0];
                }
                else
                {
                    Reply("UPA");
                    return;
                }
            }
            // A real inventory takes its time; this keeps a host's tight loop from flooding.
            Thread.Sleep(5);
            List<SimTag> found = Sim.FieldOn ? Sim.Visible().FindAll(t => (afi == 0 || t.Afi == afi) && !(ont && _ont.Contains(t.Uid))) : new List<SimTag>();
            if (ssl && found.Count > 1)
            {
                Reply("CLD", "IVF 00");
                return;
            }
            List<string> lines = new List<string>();
            foreach (SimTag tag in found)
            {
                lines.Add(tag.Uid);
                if (ont)
                {
                    _ont.Add(tag.Uid);
                }
            }
            lines.Add("IVF " + found.Count.ToString("D2"));
            Reply(lines.ToArray());
        }

        /// <summary>
        /// REQ|WRQ &lt;ISO 15693 frame&gt; CRC: flags, command, the UID when addressed, parameters.
        /// Every tag addressed runs the command; the reply carries the first one's response.
        /// </summary>
        private void TagCommand(string[] words)
        {
            byte[] frame = words.Length > 1 ? FromHex(words[1]) : null;
            bool addressed = frame != null && frame.Length > 1 && (frame[0] & 0x20) != 0;
            if (frame == null || frame.Length < 2 || (addressed && frame.Length < 10))
            {
                Reply("UPA");
                return;
            }
            List<SimTag> targets = Sim.FieldOn ? Sim.Visible() : new List<SimTag>();
            // Only the address flag narrows the targets: a frame with the ISO 15693 select flag
            // (0x10) still reaches every tag in the field in this stub, whereas the standard has
            // only a tag in the selected state run it.
            if (addressed)
            {
                string uid = ToHex(frame.Skip(2).Take(8));
                targets = targets.FindAll(t => t.Uid == uid);
            }
            if (targets.Count == 0)
            {
                Reply("TNR");
                return;
            }
            byte[] response = null;
            foreach (SimTag tag in targets)
            {
                byte[] answer = Execute(tag, frame[1], frame, addressed ? 10 : 2);
                response = response ?? answer;
            }
            int crc = Crc16(response, 0xFFFF) ^ 0xFFFF;
            Reply("TDT", ToHex(response) + ToHex(new[] { (byte)crc, (byte)(crc >> 8) }), "COK", targets.Count > 1 ? "CLD" : "NCL");
        }

        /// <summary>
        /// Runs one ISO 15693 command on a tag: flags 00 and the data, or flags 01 and the error
        /// code.
        /// </summary>
        private static byte[] Execute(SimTag tag, byte command, byte[] frame, int at)
        {
            // The request flags are not looked at: a read single block with the option flag set
            // returns no block security status byte in this stub, unlike ISO 15693, where that
            // flag adds one before the data.
            int block = frame.Length > at ? frame[at] : -1;
            switch (command)
            {
                case 0x20:
                case 0x21:
                case 0x22:
                    if (block < 0)
                    {
                        return new byte[] { 1, 0x02 };
                    }
                    if (block >= tag.Blocks.Length)
                    {
                        return new byte[] { 1, 0x10 };
                    }
                    if (command == 0x20)
                    {
                        return new byte[] { 0 }.Concat(tag.Blocks[block]).ToArray();
                    }
                    if (command == 0x21 && frame.Length - at - 1 != tag.BlockSize)
                    {
                        return new byte[] { 1, 0x02 };
                    }
                    if (tag.Locked.Contains(block))
                    {
                        return new byte[] { 1, (byte)(command == 0x21 ? 0x12 : 0x11) };
                    }
                    if (command == 0x21)
                    {
                        Array.Copy(frame, at + 1, tag.Blocks[block], 0, tag.BlockSize);
                    }
                    else
                    {
                        tag.Locked.Add(block);
                    }
                    return new byte[] { 0 };
                case 0x27:
                    if (block < 0)
                    {
                        return new byte[] { 1, 0x02 };
                    }
                    if (tag.AfiLocked)
                    {
                        return new byte[] { 1, 0x12 };
                    }
                    tag.Afi = (byte)block;
                    return new byte[] { 0 };
                case 0x28:
                    if (tag.AfiLocked)
                    {
                        return new byte[] { 1, 0x11 };
                    }
                    tag.AfiLocked = true;
                    return new byte[] { 0 };
                default:
                    return new byte[] { 1, 0x01 };
            }
        }

        /// <summary>
        /// The bootloader reads single letters (V, i, f, e, g) and, after f or e, 140-character
        /// records. Returns false when it needs more input.
        /// </summary>
        private bool Bootloader()
        {
            if (Input.Length == 0)
            {
                return false;
            }
            char c = Input[0];
            if (_records != null && "ifegV".IndexOf(c) < 0)
            {
                if (Input.Length < 140)
                {
                    return false;
                }
                _records.Append(Input.ToString(0, 140));
                Input.Remove(0, 140);
                BootloaderLine("n");
                return true;
            }
            if (c == 'R' && Input.Length < 4)
            {
                return false;
            }
            bool rev = Input.ToString().StartsWith("REV\r");
            Input.Remove(0, rev ? 4 : 1);
            switch (rev ? 'V' : c)
            {
                case 'V':
                    BootloaderLine(Sim.RevName.Trim());
                    BootloaderLine(Sim.Versions);
                    BootloaderLine("0100");
                    break;
                case 'i':
                    if (!_lastWasI)
                    {
                        BootloaderLine("BTL");
                        _lastWasI = true;
                    }
                    break;
                case 'f':
                    Sim.Firmware.Clear();
                    _records = Sim.Firmware;
                    BootloaderLine("f");
                    break;
                case 'e':
                    _records = Sim.Firmware;
                    BootloaderLine("e");
                    break;
                case 'g':
                    // The flashed image carries the REV text it will answer with.
                    Match match = Regex.Match(Sim.Firmware.ToString(), Regex.Escape(Sim.RevName) + "([0-9]{8})");
                    if (match.Success)
                    {
                        Sim.Versions = match.Groups[1].Value;
                    }
                    _records = null;
                    Sim.InBootloader = false;
                    break;
            }
            return true;
        }

        private void BootloaderLine(string text)
        {
            Write(text + "\r");
            _lastWasI = false;
        }
    }
}
