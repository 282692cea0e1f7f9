/*
 * Runs QuasarMR1 and QuasarSR readers against the simulator's M1 protocol. It covers connecting
 * and failing to connect, single, unique and continuous tag ID reads, block writes and reads,
 * block locking, antenna and pin access through the port register, raw frames, and the calls the
 * family refuses. Most tests go through WithQuasarMR1, which opens a reader on a fresh simulator
 * seeded with Field and closes both afterwards. Results are checked through the reader's tag and
 * block queues and the simulator's state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ReaderSim;
using Xunit;
using ZensaLix;

/// <summary>
/// QuasarMR1 and QuasarSR (M1Reader) against the simulated reader.
/// </summary>
public class M1ReaderTests
{
    /// <summary>
    /// All four tags lie on antenna 1, the one selected while the outputs are 0. The UID starting
    /// 60 gives 8-byte blocks; the others have 4-byte blocks. Unique reads report the tags in this
    /// order, and the sim.Tags indexes below rely on it.
    /// </summary>
    static readonly SimTag[] Field =
    {
        new SimTag("E00401001A2B3C4D", 0x07),
        new SimTag("6000000000000001"),
        new SimTag("E0040000AABBCCDD", 0, "ICodeSL1"),
        new SimTag("A1B2C3D4", 0, "TagItHF"),
    };

    static void WithQuasarMR1(SimTag[] tags, Action<Simulator, M1Reader> test)
    {
        Helpers.WithReader<M1Reader>("QuasarMR1", tags, sim => new QuasarMR1(sim.Address, sim.Port), test);
    }

    /// <summary>
    /// A tag carrying only type and ID, which is how the data and lock calls below address it.
    /// </summary>
    static RfidTag Tag(TagType type, string id)
    {
        return new RfidTag(type) { TagId = id };
    }

    [Theory]
    [InlineData(ReaderType.QuasarMR1)]
    [InlineData(ReaderType.QuasarSR)]
    public void BothModelsConnect(ReaderType type)
    {
        Func<string, int, M1Reader> open = (ip, tcpPort) => type == ReaderType.QuasarSR ? (M1Reader)new QuasarSR(ip, tcpPort) : new QuasarMR1(ip, tcpPort);
        string address;
        int port;
        using (Simulator sim = Helpers.Sim(type.ToString()))
        {
            address = sim.Address;
            port = sim.Port;
            // Set before the reader connects, so the serial it reports must come from the
            // simulator rather than the default 00A1B2C3.
            sim.Serial = "0BADCAFE";
            M1Reader reader = open(sim.Address, sim.Port);
            Assert.Equal(type, reader.GetReaderType());
            Assert.Equal("0BADCAFE", reader.ReaderSerialNumber());
            Assert.Equal("M1", reader.GetFirmwareversion());
            Assert.Equal(4, reader.GetNumberInputPins());
            Assert.Equal(4, reader.GetNumberOutputPins());
            reader.Close();
        }
        // Where no reader listens, the constructor says what failed.
        InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => open(address, port));
        Assert.Equal("Creating reader object failed", e.Message);
        Assert.IsType<SocketException>(e.InnerException);

        // Where the reader never answers, the constructor gives up after a few read timeouts.
        TcpListener silent = new TcpListener(IPAddress.Parse(address), port);
        silent.Start();
        try
        {
            AggregateException failed = Assert.Throws<AggregateException>(() => Task.Run(() => open(address, port)).Wait(10000));
            Assert.Equal("Creating reader object failed", failed.InnerException.Message);
            Assert.IsType<TimeoutException>(failed.InnerException.InnerException);
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public void ReadSingleTagIdWithAFixedTypeAndWithAuto()
    {
        WithQuasarMR1(Field, (sim, reader) =>
        {
            reader.ReadSingleTagId(TagType.TagItHF);
            reader.ReadSingleTagId(TagType.ICodeSL1, 0x07);
            // Removes the two ISO15693 tags, leaving the ICodeSL1 and TagItHF tags for the Auto
            // read. Three reads leave two IDs, so one of them queues nothing.
            sim.Tags.RemoveRange(0, 2);
            reader.ReadSingleTagId(TagType.Auto);
            Assert.Equal(new[] { "TagItHF A1B2C3D4", "ICodeSL1 E0040000AABBCCDD" }, Helpers.Fetched(reader));
        });
    }

    [Fact]
    public void ReadUniqueTagIdsListsEveryTagOnceAndFiltersByAfi()
    {
        WithQuasarMR1(Field, (sim, reader) =>
        {
            ManualResetEvent completed = new ManualResetEvent(false);
            reader.TagIdReadCompletedEvent += (s, e) => completed.Set();
            reader.ReadUniqueTagIds(TagType.Auto);
            Assert.True(completed.WaitOne(5000));
            // Auto finds all four tags, each once, in the simulator's order. Fetched drains the
            // queue, so the next check sees only the AFI-filtered read.
            Assert.Equal(new[] { "ISO15693 E00401001A2B3C4D", "ISO15693 6000000000000001", "ICodeSL1 E0040000AABBCCDD", "TagItHF A1B2C3D4" }, Helpers.Fetched(reader));

            completed.Reset();
            // Only the first tag carries AFI 0x07.
            reader.ReadUniqueTagIds(TagType.ISO15693, 0x07);
            Assert.True(completed.WaitOne(5000));
            Assert.Equal(new[] { "ISO15693 E00401001A2B3C4D" }, Helpers.Fetched(reader));
        });
    }

    [Fact]
    public void ContinuousReadsDeliverTagsUntilCancelled()
    {
        WithQuasarMR1(Field, (sim, reader) =>
        {
            int read = 0;
            AutoResetEvent completed = new AutoResetEvent(false);
            reader.TagIdReadEvent += (s, e) => Interlocked.Increment(ref read);
            reader.TagIdReadCompletedEvent += (s, e) => completed.Set();

            // Each tag once while the loop runs.
            reader.ReadUniqueTagIdsContinuously(TagType.ISO15693);
            Helpers.WaitFor(() => read == 2);
            // Gives the loop time to find both tags again; a unique read must still queue each
            // only once.
            Thread.Sleep(400);
            reader.CancelContinuousTagIdRead();
            Assert.True(completed.WaitOne(5000));
            Assert.Equal(new[] { "ISO15693 E00401001A2B3C4D", "ISO15693 6000000000000001" }, Helpers.Fetched(reader));
            // The reader takes commands again after cancelling.
            Assert.Null(Record.Exception(() => reader.ReadSingleTagId(TagType.TagItHF)));
            Assert.Equal(new[] { "TagItHF A1B2C3D4" }, Helpers.Fetched(reader));

            // The same tag again and again; another type's loop right after that one delivers
            // only its own tags (ReadSingleTagId signalled completed too).
            completed.Reset();
            foreach (string expected in new[] { "ICodeSL1 E0040000AABBCCDD", "TagItHF A1B2C3D4" })
            {
                // Reset for each type so the wait counts only this loop's reads; at least three
                // events show the same tag delivered repeatedly.
                read = 0;
                reader.ReadTagIdsContinuously(expected.StartsWith("ICodeSL1") ? TagType.ICodeSL1 : TagType.TagItHF);
                Helpers.WaitFor(() => read >= 3);
                reader.CancelContinuousTagIdRead();
                Assert.True(completed.WaitOne(5000));
                Assert.All(Helpers.Fetched(reader), id => Assert.Equal(expected, id));
            }
            // None of the loops left a background error on the reader.
            Assert.Equal("No exception has occurred", reader.AsynchronousException().Message);

            // Cancelled at once, before its worker runs, the loop ends all the same.
            reader.ReadTagIdsContinuously(TagType.TagItHF);
            reader.CancelContinuousTagIdRead();
            Assert.True(completed.WaitOne(5000));
            Assert.Null(Record.Exception(() => reader.ReadSingleTagId(TagType.TagItHF)));
        });
    }

    [Fact]
    public void WrittenDataReadsBackAtTheSameBlock()
    {
        WithQuasarMR1(Field, (sim, reader) =>
        {
            reader.WriteDataOnTag(Tag(TagType.ISO15693, "E00401001A2B3C4D"), "Hello World!", 0);
            reader.ReadDataFromTag(Tag(TagType.ISO15693, "E00401001A2B3C4D"), 0, 3);
            // Twelve bytes fill three 4-byte blocks and read back as hex.
            Assert.Equal("48656C6C6F20576F726C6421", reader.FetchNextBlock());

            // ICodeSL1 tags start three blocks further in.
            reader.WriteDataOnTag(Tag(TagType.ICodeSL1, "E0040000AABBCCDD"), "ABCD", 0);
            // sim.Tags[2] is the ICodeSL1 tag. Block 0 as the host counts it is the simulator's
            // block 3, and the read goes through the same shift.
            Assert.Equal(new byte[] { 0x41, 0x42, 0x43, 0x44 }, sim.Tags[2].Blocks[3]);
            reader.ReadDataFromTag(Tag(TagType.ICodeSL1, "E0040000AABBCCDD"), 0, 1);
            Assert.Equal("41424344", reader.FetchNextBlock());

            // ISO15693 tags whose ID starts 60 have 8-byte blocks.
            byte[] buffer = new byte[8];
            reader.WriteDataOnTag(Tag(TagType.ISO15693, "6000000000000001"), 1, new byte[] { 1, 2, 3 });
            reader.ReadDataFromTag(Tag(TagType.ISO15693, "6000000000000001"), 1, 1, buffer);
            // Three bytes were written into an 8-byte block, and the other five read back as zero.
            Assert.Equal(new byte[] { 1, 2, 3, 0, 0, 0, 0, 0 }, buffer);

            // A UID that is not in the field fails the read.
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => reader.ReadDataFromTag(Tag(TagType.ISO15693, "E0040100FFFFFFFF"), 0, 1));
            Assert.Equal("Block read unsuccessful!", e.InnerException.Message);
        });
    }

    [Fact]
    public void ALockedBlockRefusesWrites()
    {
        WithQuasarMR1(Field, (sim, reader) =>
        {
            RfidTag tag = Tag(TagType.ICodeSL1, "E0040000AABBCCDD");
            reader.WriteDataOnTag(tag, "KEEP", 1);
            reader.LockTagBlock(1, tag);
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => reader.WriteDataOnTag(tag, "LOST", 1));
            Assert.Equal("Data was not successfully written!", e.InnerException.Message);
            reader.ReadDataFromTag(tag, 1, 1);
            // KEEP as hex: the refused write left the block unchanged.
            Assert.Equal("4B454550", reader.FetchNextBlock());
        });
    }

    [Fact]
    public void AntennaOutputAndInputPinsUseThePortRegister()
    {
        SimTag away = new SimTag("A1B2C3D4", 0, "TagItHF") { Antenna = 3 };
        WithQuasarMR1(new[] { away }, (sim, reader) =>
        {
            // Pin 2 is bit 1, so Outputs becomes 0x02 and the simulator's antenna is 1 + 2 = 3,
            // where the only tag lies.
            reader.SetOutputPinHigh(2, true);
            Assert.Equal(0x02, sim.Outputs);
            Assert.Equal(3, reader.AntennaSelected());
            reader.SetOutputPinHigh(2, false);
            Assert.Equal(0x00, sim.Outputs);

            // Selecting antenna 3 writes 3 − 1 = 2 into the port register, which makes the tag on
            // antenna 3 readable.
            Assert.Equal(3, reader.AntennaSelected(3));
            Assert.Equal(0x02, sim.Outputs);
            reader.ReadSingleTagId(TagType.TagItHF);
            Assert.Equal(new[] { "TagItHF A1B2C3D4" }, Helpers.Fetched(reader));

            // Inputs are 0-based and pins 1-based: inputs 0 and 2 are pins 1 and 3.
            sim.Inputs[0] = true;
            sim.Inputs[2] = true;
            Assert.True(reader.GetInputPinIsHigh(1));
            Assert.False(reader.GetInputPinIsHigh(2));
            Assert.True(reader.GetInputPinIsHigh(3));
            Assert.False(reader.GetInputPinIsHigh(4));
        });
    }

    [Fact]
    public void DirectAccessSendsAFrameAndReadsTheReplyWithoutItsCrc()
    {
        WithQuasarMR1(Field, (sim, reader) =>
        {
            // The reply comes back as hex with its CRC bytes removed. A second read times out once
            // the single reply has been taken, and non-hex text is refused.
            reader.ReaderDirectSend("20210001");
            Assert.Equal("2100A1B2C3", reader.ReaderDirectRead());
            Assert.Throws<TimeoutException>(() => reader.ReaderDirectRead());
            Assert.Throws<InvalidOperationException>(() => reader.ReaderDirectSend("XYZ"));
        });
    }

    [Fact]
    public void WhatTheFamilyDoesNotOfferIsRefused()
    {
        WithQuasarMR1(Field, (sim, reader) =>
        {
            RfidTag tag = Tag(TagType.ISO15693, "E00401001A2B3C4D");
            Assert.Throws<InvalidOperationException>(() => reader.WriteAfi(tag, 1));
            Assert.Throws<InvalidOperationException>(() => reader.LockAfi(tag));
            // The overloads without a tag, and AFI writes and locks, are refused by the M1 family.
            Assert.Throws<InvalidOperationException>(() => reader.LockTagBlock(1));
            Assert.Throws<InvalidOperationException>(() => reader.ReadDataFromTag(0, 1));
            Assert.Throws<InvalidOperationException>(() => reader.WriteDataOnTag("data", 0));
            // An unsupported type is reported as such and refused when read.
            Assert.False(reader.TagTypeSupported(TagType.ISO15693ASK100));
            Assert.Throws<InvalidOperationException>(() => reader.ReadSingleTagId(TagType.ISO15693ASK100));
        });
    }
}
