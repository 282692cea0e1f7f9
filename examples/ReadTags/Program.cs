// Example: opens a reader, prints what it is, lists the tags in its field and reads block 0 of each.
//   ReadTags <ReaderType> <ip> <tcpPort>
//   ReadTags <ReaderType> <portName>
using System;
using System.Threading;
using ZensaLix;

namespace ReadTags
{
    public static class Program
    {
        /// <summary>
        /// Chooses the link by argument count: three or more arguments mean args[1] is an IP
        /// address and args[2] a TCP port, which int.Parse turns into a number or rejects with
        /// FormatException; two arguments mean args[1] is a serial port name.
        /// </summary>
        static IRfidReader Open(ReaderType type, string[] args)
        {
            if (args.Length > 2)
            {
                string ip = args[1];
                int port = int.Parse(args[2]);
                switch (type)
                {
                    case ReaderType.QuasarMX: return new QuasarMX(ip, port);
                    case ReaderType.QR15: return new QR15(ip, port);
                    case ReaderType.Dwarf15: return new Dwarf15(ip, port);
                    case ReaderType.QuasarLR: return new QuasarLR(ip, port);
                    case ReaderType.QuasarMR1: return new QuasarMR1(ip, port);
                    case ReaderType.QuasarSR: return new QuasarSR(ip, port);
                    // The Ethernet switch lists six types, so DeskID_ISO and any other type not
                    // listed above ends here with an ArgumentException.
                    default: throw new ArgumentException(type + " readers have no Ethernet interface");
                }
            }
            switch (type)
            {
                case ReaderType.DeskID_ISO: return new DeskID_ISO(args[1]);
                case ReaderType.QuasarMX: return new QuasarMX(args[1]);
                case ReaderType.QR15: return new QR15(args[1]);
                case ReaderType.Dwarf15: return new Dwarf15(args[1]);
                case ReaderType.QuasarLR: return new QuasarLR(args[1]);
                case ReaderType.QuasarMR1: return new QuasarMR1(args[1]);
                // Takes QuasarSR and every type not listed above.
                default: return new QuasarSR(args[1]);
            }
        }

        /// <summary>
        /// Returns 2 on a usage error and 0 once the reader is closed; exceptions from parsing or
        /// opening happen before the try, when there is no reader to close.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ReadTags <ReaderType> <ip> <tcpPort> | ReadTags <ReaderType> <portName>");
                return 2;
            }
            // Enum.Parse without ignoreCase is case-sensitive, so the first argument must match a
            // ReaderType member exactly.
            IRfidReader reader = Open((ReaderType)Enum.Parse(typeof(ReaderType), args[0]), args);
            try
            {
                Console.WriteLine("Reader " + reader.GetReaderType() + ", serial number " + reader.ReaderSerialNumber() + ", firmware " + reader.GetFirmwareversion());

                // The first tag type the reader supports; Auto on the M1 readers.
                TagType tagType = TagType.Auto;
                // Tries TagType values in numeric order from Auto and uses the first one the
                // reader accepts.
                while (!reader.TagTypeSupported(tagType))
                {
                    tagType++;
                }

                // The inventory runs in the background and ends with TagIdReadCompletedEvent.
                ManualResetEvent completed = new ManualResetEvent(false);
                // Subscribed before the inventory starts so an early completion is not missed; the
                // event stays set, so WaitOne returns at once if it already fired.
                reader.TagIdReadCompletedEvent += (sender, e) => completed.Set();
                reader.ReadUniqueTagIds(tagType);
                // The result is ignored, so after five seconds the program fetches tags whether or
                // not the inventory ended.
                completed.WaitOne(5000);
                while (true)
                {
                    RfidTag tag;
                    try
                    {
                        // An InvalidOperationException here is taken as "no more tags" and ends
                        // the listing.
                        tag = reader.FetchNextTag();
                    }
                    catch (InvalidOperationException)
                    {
                        break;
                    }
                    try
                    {
                        // Reads one block starting at block 0; a failure is printed with its inner
                        // exception's message if there is one, and the next tag is still tried.
                        reader.ReadDataFromTag(tag, 0, 1);
                        Console.WriteLine(tag.TagId + " (" + tag.Type + "): block 0 = " + reader.FetchNextBlock());
                    }
                    catch (InvalidOperationException e)
                    {
                        Console.WriteLine(tag.TagId + " (" + tag.Type + "): " + (e.InnerException ?? e).Message);
                    }
                }
            }
            finally
            {
                // Runs even when a call above throws, and that exception then still leaves Main.
                reader.Close();
            }
            return 0;
        }
    }
}
