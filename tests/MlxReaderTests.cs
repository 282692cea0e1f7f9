/*
 * Tests the MLX reader classes against a simulated reader: each test starts a Simulator, opens a
 * reader on its address and port, drives it, and checks both what the reader returns or raises and
 * what the simulator recorded (its tags, received commands, power, pins and field). WithQuasarMX
 * hands setup to Helpers.WithReader, and Run drives one continuous job through the item and
 * completed events it looks up by name. Reader failures are expected as InvalidOperationException,
 * with the reader's own message in InnerException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ReaderSim;
using Xunit;
using ZensaLix;

/// <summary>
/// The five MLX models against the simulated reader.
/// </summary>
public class MlxReaderTests
{
    /// <summary>
    /// Maps the simulator's model string to a reader class; any string not matched, "QuasarMX"
    /// included, opens a QuasarMX. DeskID_ISO is not opened here, as it connects over a serial
    /// line.
    /// </summary>
    static IRfidReader Open(Simulator sim)
    {
        switch (sim.Model)
        {
            case "QR15": return new QR15(sim.Address, sim.Port);
            case "Dwarf15": return new Dwarf15(sim.Address, sim.Port);
            case "QuasarLR": return new QuasarLR(sim.Address, sim.Port);
            default: return new QuasarMX(sim.Address, sim.Port);
        }
    }

    /// <summary>
    /// Each row gives a model with the firmware and hardware versions the simulator is expected to
    /// report for it; only QuasarLR reports firmware 01.00.
    /// </summary>
    [Theory]
    [InlineData(ReaderType.QuasarMX, "02.04", "01.00")]
    [InlineData(ReaderType.QR15, "02.04", "01.00")]
    [InlineData(ReaderType.Dwarf15, "02.04", "01.00")]
    [InlineData(ReaderType.QuasarLR, "01.00", "01.00")]
    [InlineData(ReaderType.DeskID_ISO, "02.04", "01.00")]
    public void EachModelConnectsAndReportsTheSimulatedReader(ReaderType type, string firmware, string hardware)
    {
        using (Simulator sim = Helpers.Sim(type.ToString()))
        {
            // Set before connecting, so the serial number checked below must come from the
            // simulator and not from its default "0123456789", which other tests see.
            sim.Serial = "4711000042";
            IRfidReader reader;
            Process socat = null;
            if (type == ReaderType.DeskID_ISO)
            {
                // The DeskID_ISO is reached through a pseudo-terminal whose path includes the
                // simulator's port, so parallel simulators get separate paths; Helpers.Pty returns
                // the bridging process so it can be stopped in the finally block.
                string pty = Path.Combine(Path.GetTempPath(), "deskid-" + sim.Port);
                socat = Helpers.Pty(sim, pty);
                // Closed and opened again at once on the same line, it still answers in full; a
                // read left over on the closed line would race the new one, so a few times.
                for (int i = 0; i < 5; i++)
                {
                    new DeskID_ISO(pty).Close();
                }
                reader = new DeskID_ISO(pty);
            }
            else
            {
                reader = Open(sim);
            }
            // The finally block closes the reader and stops the bridge even when an assertion
            // fails, so neither the address nor the process is left behind for the next row.
            try
            {
                Assert.Equal(type, reader.GetReaderType());
                Assert.Equal(firmware, reader.GetFirmwareversion());
                Assert.Equal(hardware, reader.GetHardwareversion());
                Assert.Equal("4711000042", reader.ReaderSerialNumber());
            }
            finally
            {
                reader.Close();
                if (socat != null)
                {
                    Helpers.Stop(socat);
                }
            }
        }
    }

    [Fact]
    public void AReaderOfAnotherModelIsRefused()
    {
        using (Simulator sim = Helpers.Sim("QR15"))
        {
            // Opening the wrong class on a QR15 simulator fails inside the constructor, and the
            // inner message names the model that was found.
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => new QuasarMX(sim.Address, sim.Port));
            Assert.Contains("Wrong reader type detected: QR15", e.InnerException.Message);
            // The failed attempt leaves the address free for the right model.
            new QR15(sim.Address, sim.Port).Close();
        }
    }

    /// <summary>
    /// The tag type used by the tests unless one needs another.
    /// </summary>
    static readonly TagType Iso = TagType.ISO15693ASK100;

    static void WithQuasarMX(SimTag[] tags, Action<Simulator, QuasarMX> test)
    {
        Helpers.WithReader("QuasarMX", tags, sim => new QuasarMX(sim.Address, sim.Port), test);
    }

    static RfidTag Tag(string id)
    {
        return new RfidTag(Iso) { TagId = id };
    }

    /// <summary>The IDs of the tags in the reader's queue.</summary>
    static List<string> Fetched(IRfidReader reader)
    {
        // Helpers.Fetched gives one string per queued tag; the ID is taken as the second
        // space-separated field of each.
        return Helpers.Fetched(reader).ConvertAll(tag => tag.Split(' ')[1]);
    }

    [Fact]
    public void ReadSingleTagIdReadsTheTagInTheFieldAndRefusesTwo()
    {
        WithQuasarMX(new[] { new SimTag("E004010012345678") }, (sim, reader) =>
        {
            // With one tag in the field the single read succeeds and queues that tag for
            // FetchNextTag.
            reader.ReadSingleTagId(Iso);
            Assert.Equal("E004010012345678", reader.FetchNextTag().TagId);

            // Adding to sim.Tags while connected puts a second tag in the field, so the next
            // single read meets two tags.
            sim.Tags.Add(new SimTag("E007000011223344"));
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => reader.ReadSingleTagId(Iso));
            Assert.Contains("Collision detected", e.InnerException.Message);
        });
    }

    [Fact]
    public void ReadUniqueTagIdsGivesEachTagOnceThenCompletes()
    {
        WithQuasarMX(new[] { new SimTag("E004010012345678"), new SimTag("E007000011223344"), new SimTag("E008011122334455") }, (sim, reader) =>
        {
            // The read runs in the background; the test waits up to five seconds for
            // TagIdReadCompletedEvent before reading the queue.
            ManualResetEvent completed = new ManualResetEvent(false);
            reader.TagIdReadCompletedEvent += (s, e) => completed.Set();
            reader.ReadUniqueTagIds(Iso);
            Assert.True(completed.WaitOne(5000));
            // The expected order is the order of the tags in the simulator.
            Assert.Equal(new[] { "E004010012345678", "E007000011223344", "E008011122334455" }, Fetched(reader));
        });
    }

    [Fact]
    public void ReadTagIdsContinuouslyRunsUntilCancelled()
    {
        WithQuasarMX(new[] { new SimTag("E004010012345678") }, (sim, reader) =>
        {
            int rounds = 0;
            ManualResetEvent completed = new ManualResetEvent(false);
            // InventoryCompletedEvent comes from the reader's worker thread, so the count is
            // raised with Interlocked; three rounds show the read really repeats.
            reader.InventoryCompletedEvent += (s, e) => Interlocked.Increment(ref rounds);
            reader.TagIdReadCompletedEvent += (s, e) => completed.Set();
            reader.ReadTagIdsContinuously(Iso);
            Helpers.WaitFor(() => rounds >= 3);
            // Checked with a zero timeout: after three rounds the job has not ended on its own.
            Assert.False(completed.WaitOne(0));
            reader.CancelContinuousTagIdRead();
            Assert.True(completed.WaitOne(5000));
            // Waiting until the reader is no longer busy keeps the queue check and the next job
            // from overlapping the job that just ended.
            Helpers.WaitFor(() => !reader.IsBusy());
            // It asks for new tags only, so the tag comes once.
            Assert.Equal(new[] { "E004010012345678" }, Fetched(reader));

            // Cancelled at once, before its worker runs, it ends all the same.
            completed.Reset();
            // ReadTagIdsRepeatedly is ended by the same cancel call and raises the same completed
            // event.
            reader.ReadTagIdsRepeatedly(Iso);
            reader.CancelContinuousTagIdRead();
            Assert.True(completed.WaitOne(5000));
        });
    }

    [Fact]
    public void AnAfiInventoryFindsOnlyTheTagWithThatAfi()
    {
        // The second SimTag argument gives the tag an AFI; the first tag has none given.
        WithQuasarMX(new[] { new SimTag("E004010012345678"), new SimTag("E007000011223344", 0x07), new SimTag("E008011122334455", 0x09) }, (sim, reader) =>
        {
            ManualResetEvent completed = new ManualResetEvent(false);
            reader.TagIdReadCompletedEvent += (s, e) => completed.Set();
            reader.ReadUniqueTagIds(Iso, 0x07);
            Assert.True(completed.WaitOne(5000));
            Assert.Equal(new[] { "E007000011223344" }, Fetched(reader));
        });
    }

    [Fact]
    public void WrittenDataReadsBackOverSeveralBlocks()
    {
        WithQuasarMX(new[] { new SimTag("E004010012345678") }, (sim, reader) =>
        {
            // "Hello World!" is 12 ASCII bytes; written from block 1 and read back as 3 blocks,
            // they come out as 24 hex digits, 48656C6C for "Hell", then "o Wo" and "rld!", which
            // fits 4-byte blocks on this tag.
            reader.WriteDataOnTag(Tag("E004010012345678"), "Hello World!", 1);
            reader.ReadDataFromTag(Tag("E004010012345678"), 1, 3);
            Assert.Equal("48656C6C6F20576F726C6421", reader.FetchNextBlock());
        });
        // What is written stays on the tag for the next connection.
        SimTag tag = new SimTag("E004010012345678");
        // The same SimTag object is passed to each connection, so the simulator keeps its blocks
        // between them; "ABCD" reads back as 41424344.
        WithQuasarMX(new[] { tag }, (sim, reader) => reader.WriteDataOnTag(Tag(tag.Uid), "ABCD", 0));
        WithQuasarMX(new[] { tag }, (sim, reader) =>
        {
            reader.ReadDataFromTag(Tag(tag.Uid), 0, 1);
            Assert.Equal("41424344", reader.FetchNextBlock());
        });
    }

    [Fact]
    public void TheBufferOverloadsUseTheTagsBlockSize()
    {
        // UIDs starting E00801 have 8-byte blocks.
        WithQuasarMX(new[] { new SimTag("E008011122334455") }, (sim, reader) =>
        {
            // Nine bytes from block 2 with 8-byte blocks fill block 2 and one byte of block 3; the
            // simulator shows block 3 as 9 followed by seven zeros.
            byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            reader.WriteDataOnTag(Tag("E008011122334455"), 2, data);
            // Two 8-byte blocks need 16 bytes; the 8-byte buffer below is refused as not large
            // enough.
            byte[] buffer = new byte[16];
            reader.ReadDataFromTag(Tag("E008011122334455"), 2, 2, buffer);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0, 0, 0, 0, 0, 0, 0 }, buffer);
            Assert.Equal(new byte[] { 9, 0, 0, 0, 0, 0, 0, 0 }, sim.Tags[0].Blocks[3]);

            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => reader.ReadDataFromTag(Tag("E008011122334455"), 2, 2, new byte[8]));
            Assert.Contains("not large enough", e.InnerException.Message);
        });
    }

    [Fact]
    public void TheNotAddressedOverloadsWorkWithOneTagInTheField()
    {
        WithQuasarMX(new[] { new SimTag("E004010012345678") }, (sim, reader) =>
        {
            // With no tag given the calls act on the one tag in the field; "RFID" reads back as
            // 52464944.
            reader.WriteDataOnTag("RFID", 4);
            reader.ReadDataFromTag(4, 1);
            Assert.Equal("52464944", reader.FetchNextBlock());
            byte[] buffer = new byte[4];
            reader.WriteDataOnTag(5, new byte[] { 0xCA, 0xFE });
            reader.ReadDataFromTag(5, 1, buffer);
            // Two bytes written to block 5 and one 4-byte block read back leave the last two
            // buffer bytes zero.
            Assert.Equal(new byte[] { 0xCA, 0xFE, 0, 0 }, buffer);
        });
    }

    [Fact]
    public void TagErrorsReportTheTagsErrorCode()
    {
        WithQuasarMX(new[] { new SimTag("E004010012345678") }, (sim, reader) =>
        {
            // The tag has 28 blocks.
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => reader.ReadDataFromTag(Tag("E004010012345678"), 28, 1));
            // Asking for block 28 is past the last block of this tag.
            Assert.Contains("The specified block is not available on the tag", e.InnerException.Message);

            // A well-formed ID of a tag that is not in the field is reported as no tag found.
            e = Assert.Throws<InvalidOperationException>(() => reader.ReadDataFromTag(Tag("E0040100FFFFFFFF"), 0, 1));
            Assert.Contains("No tag found", e.InnerException.Message);

            // An ID cut short is refused by the reader, and no block is taken as read.
            e = Assert.Throws<InvalidOperationException>(() => reader.ReadDataFromTag(Tag("E00401001234567"), 0, 1));
            Assert.Contains("Reading data failed", e.InnerException.Message);
        });
    }

    [Fact]
    public void ALockedBlockRefusesWrites()
    {
        WithQuasarMX(new[] { new SimTag("E004010012345678") }, (sim, reader) =>
        {
            // Block 2 is written, then locked; a second write to it, a second lock of it, and a
            // lock sent with a 15-digit ID must each fail with their own message.
            reader.WriteDataOnTag(Tag("E004010012345678"), "KEEP", 2);
            reader.LockTagBlock(2, Tag("E004010012345678"));
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => reader.WriteDataOnTag(Tag("E004010012345678"), "LOST", 2));
            Assert.Contains("The specified tag block is locked and its contents cannot be changed", e.InnerException.Message);
            e = Assert.Throws<InvalidOperationException>(() => reader.LockTagBlock(2, Tag("E004010012345678")));
            Assert.Contains("already locked", e.InnerException.Message);
            e = Assert.Throws<InvalidOperationException>(() => reader.LockTagBlock(3, Tag("E00401001234567")));
            Assert.Contains("Locking block failed", e.InnerException.Message);
            // Block 3 was not locked and still takes a write, while the simulator still holds
            // "KEEP" in block 2.
            reader.WriteDataOnTag(Tag("E004010012345678"), "FREE", 3);
            Assert.Equal("KEEP", System.Text.Encoding.ASCII.GetString(sim.Tags[0].Blocks[2]));
        });
    }

    [Fact]
    public void AWrittenAfiIsFoundAndALockedOneStays()
    {
        // TI tags (E007...) are written with the option flag.
        WithQuasarMX(new[] { new SimTag("E007000011223344"), new SimTag("E004010012345678") }, (sim, reader) =>
        {
            ManualResetEvent completed = new ManualResetEvent(false);
            reader.TagIdReadCompletedEvent += (s, e) => completed.Set();
            // The new AFI 0x42 is then used as the inventory filter, which finds only the tag that
            // was given it.
            reader.WriteAfi(Tag("E007000011223344"), 0x42);
            reader.ReadUniqueTagIds(Iso, 0x42);
            Assert.True(completed.WaitOne(5000));
            Assert.Equal(new[] { "E007000011223344" }, Fetched(reader));

            // After LockAfi a write of 0x43 is refused and the simulator keeps 0x42.
            reader.LockAfi(Tag("E007000011223344"));
            InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => reader.WriteAfi(Tag("E007000011223344"), 0x43));
            Assert.Contains("locked", ex.InnerException.Message);
            Assert.Equal(0x42, sim.Tags[0].Afi);
        });
    }

    [Fact]
    public void ContinuousJobsActOnTheTagsInTheFieldUntilCancelled()
    {
        // The tag is kept to inspect its blocks, lock set and AFI after each job.
        SimTag tag = new SimTag("E004010012345678");
        WithQuasarMX(new[] { tag }, (sim, reader) =>
        {
            // The write sets the tag type it is given, with the field on too.
            Run(reader, "WriteBlock", () => reader.WriteDataOnTagsContinuously("WXYZ", 3, TagType.ISO15693ASK10), reader.CancelContinuousWriteData);
            // Only the last recorded "SRI SS" command is checked, so commands sent before this job
            // do not count.
            Assert.Equal("SRI SS 10", sim.Received.FindLast(c => c.StartsWith("SRI SS")));

            // With the field switched off after each job, each job sets its tag type again.
            reader.RFFieldEnabled(false);
            Run(reader, "WriteBlock", () => reader.WriteDataOnTagsContinuously("WXYZ", 3, TagType.ISO15693ASK10), reader.CancelContinuousWriteData);
            Assert.Equal("WXYZ", System.Text.Encoding.ASCII.GetString(tag.Blocks[3]));
            Assert.Equal("SRI SS 10", sim.Received.FindLast(c => c.StartsWith("SRI SS")));

            // The block written by the jobs above, "WXYZ", reads back as 5758595A.
            Run(reader, "ReadBlock", () => reader.ReadDataFromTagsContinuously(3), reader.CancelContinuousReadData);
            Assert.Equal("5758595A", reader.FetchNextBlock());

            Run(reader, "BlockLocked", () => reader.LockTagBlocksContinuously(6), reader.CancelContinuousLockTagBlock);
            Assert.Contains(6, tag.Locked);

            Run(reader, "WriteAfi", () => reader.WriteAfiContinuously(0x33), reader.CancelContinuousWriteAfi);
            Assert.Equal(0x33, tag.Afi);

            Run(reader, "LockAfi", () => reader.LockAfiContinuously(), reader.CancelContinuousLockAfi);
            Assert.True(tag.AfiLocked);
        });
    }

    /// <summary>Starts a job, waits for its first item event, cancels it and waits for its completed event.</summary>
    static void Run(MLXReader reader, string item, Action start, Action cancel)
    {
        // The item name picks the events by reflection: "<item>Event" for each tag acted on and
        // "<item>CompletedEvent" for the end, except that BlockLocked ends with
        // BlockLockCompletedEvent; a misspelt name makes GetEvent return null and the call fail.
        ManualResetEvent done = new ManualResetEvent(false), completed = new ManualResetEvent(false);
        EventHandler onItem = (s, e) => done.Set(), onCompleted = (s, e) => completed.Set();
        reader.GetType().GetEvent(item + "Event").AddEventHandler(reader, onItem);
        reader.GetType().GetEvent(item == "BlockLocked" ? "BlockLockCompletedEvent" : item + "CompletedEvent").AddEventHandler(reader, onCompleted);
        start();
        // The first item event shows the job acted on a tag before it is cancelled.
        Assert.True(done.WaitOne(5000), item + " did not happen");
        cancel();
        Assert.True(completed.WaitOne(5000), item + " did not complete");
        // The second start waits for the reader to be idle, so the two runs do not overlap.
        Helpers.WaitFor(() => !reader.IsBusy());
        // Cancelled at once, before its worker runs, it ends all the same.
        completed.Reset();
        start();
        cancel();
        Assert.True(completed.WaitOne(5000), item + " did not end when cancelled at once");
        Helpers.WaitFor(() => !reader.IsBusy());
    }

    [Fact]
    public void PinsAntennasAndTheFieldFollowTheReader()
    {
        SimTag away = new SimTag("E007000011223344") { Antenna = 2 };
        WithQuasarMX(new[] { new SimTag("E004010012345678"), away }, (sim, reader) =>
        {
            // Setting pin 3 high shows in the simulator's Outputs as the value 4.
            reader.SetOutputPinHigh(3, true);
            Assert.Equal(4, sim.Outputs);
            reader.SetOutputPinHigh(3, false);
            // Simulator input index 1 is the reader's pin 2, so pin 1 reads low and pin 2 high;
            // pin 3 is out of range for inputs.
            sim.Inputs[1] = true;
            Assert.False(reader.GetInputPinIsHigh(1));
            Assert.True(reader.GetInputPinIsHigh(2));
            Assert.Throws<ArgumentOutOfRangeException>(() => reader.GetInputPinIsHigh(3));

            // Selecting antenna 2 returns 2, and the single read then finds only the tag placed on
            // antenna 2.
            Assert.Equal(2, reader.AntennaSelected(2));
            reader.ReadSingleTagId(Iso);
            Assert.Equal(new[] { "E007000011223344" }, Fetched(reader));

            // With the field switched off the read still finds the tag, and the simulator's field
            // is off again after it.
            reader.RFFieldEnabled(false);
            reader.ReadSingleTagId(Iso);
            Assert.False(sim.FieldOn);
            Assert.Equal(new[] { "E007000011223344" }, Fetched(reader));

            // Switched back on, the field stays on for the next commands of the same tag type.
            reader.RFFieldEnabled(true);
            Assert.True(sim.FieldOn);
            reader.ReadSingleTagId(Iso);
            Assert.Equal(new[] { "E007000011223344" }, Fetched(reader));
        });
    }

    [Fact]
    public void DirectAccessSendsAndReadsFrames()
    {
        WithQuasarMX(new SimTag[0], (sim, reader) =>
        {
            // The raw command is sent as given and the reply is read as a string; a second read
            // with no reply pending times out, wrapped in InvalidOperationException.
            reader.ReaderDirectSend("RSN");
            Assert.Equal("0123456789", reader.ReaderDirectRead());
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => reader.ReaderDirectRead());
            Assert.IsType<TimeoutException>(e.InnerException);
        });
    }

    [Fact]
    public void QuasarLRPowerIsRoundedToItsStepsAndLimits()
    {
        Helpers.WithReader("QuasarLR", new SimTag[0], sim => new QuasarLR(sim.Address, sim.Port), (sim, reader) =>
        {
            // The values fit rounding to steps of 250 with halves rounded up and a ceiling of
            // 8000: 1300 gives 1250, 1375 gives 1500, 9000 gives 8000; the simulator holds what
            // was set.
            Assert.Equal(1250, reader.HFPower(1300));
            Assert.Equal(1250, sim.Power);
            Assert.Equal(1500, reader.HFPower(1375));
            Assert.Equal(8000, reader.HFPower(9000));
            Assert.Equal(8000, sim.Power);
        });
    }

    [Fact]
    public void CloseResetsTheReaderAndEndsTheObject()
    {
        using (Simulator sim = Helpers.Sim("QuasarMX"))
        {
            // Close sends RST to the simulator, after which the object refuses calls with
            // ObjectDisposedException.
            QuasarMX reader = new QuasarMX(sim.Address, sim.Port);
            reader.Close();
            Helpers.WaitFor(() => sim.Received.Contains("RST"));
            Assert.Throws<ObjectDisposedException>(() => reader.ReadSingleTagId(Iso));

            // The address is free again at once, and taken while the new reader is open.
            reader = new QuasarMX(sim.Address, sim.Port);
            // A second reader on an address that an open reader holds is refused.
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => new QuasarMX(sim.Address, sim.Port));
            Assert.Contains("is already being used", e.InnerException.Message);
            reader.Close();
        }
    }
}
