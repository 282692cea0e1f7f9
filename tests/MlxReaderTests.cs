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
            sim.Serial = "4711000042";
            IRfidReader reader;
            Process socat = null;
            if (type == ReaderType.DeskID_ISO)
            {
                string pty = Path.Combine(Path.GetTempPath(), "deskid-" + sim.Port);
                socat = Helpers.Pty(sim, pty);
                reader = new DeskID_ISO(pty);
            }
            else
            {
                reader = Open(sim);
            }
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
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => new QuasarMX(sim.Address, sim.Port));
            Assert.Contains("Wrong reader type detected: QR15", e.InnerException.Message);
        }
    }
}
