/*
 * Drives firmwareUpdater against a simulated QuasarMX three ways: over Ethernet, over a socat pty,
 * and over a pty that the USB finder lists as a device. Each time Flash writes a generated
 * six-record file. The last test checks which files and reader models the constructor refuses.
 * Flash waits for the simulator to leave its bootloader before a normal QuasarMX connection
 * reports the flashed version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using ReaderSim;
using Xunit;
using ZensaLix;

/// <summary>
/// firmwareUpdater flashing the simulated reader's bootloader.
/// </summary>
public class FirmwareUpdaterTests
{
    /// <summary>
    /// A firmware file: the header line, type and versions, then the records; the image itself
    /// carries the REV text the reader answers with once it runs.
    /// </summary>
    static string FirmwareFile(string header, string typeAndVersions, int records)
    {
        // The image starts with the type and version line so that the running reader reports it,
        // then is padded with a repeating hex pattern to 140 characters per record. For six
        // records and the 23-character line, the loop stops at 855 characters and 840 are written.
        StringBuilder image = new StringBuilder(typeAndVersions);
        while (image.Length < records * 140)
        {
            image.Append("0123456789ABCDEF");
        }
        string path = Path.GetTempFileName();
        // Header line, then the 15-character type name with the HHhhFFff versions, then the image,
        // which has no line break of its own.
        File.WriteAllText(path, header + "\r\n" + typeAndVersions + "\r\n" + image.ToString(0, records * 140));
        return path;
    }

    static readonly string Header = "AlroTor GmbH Flash File";

    /// <summary>Flashes six records and checks the progress and the new version.</summary>
    static void Flash(Simulator sim, Func<string, firmwareUpdater> open)
    {
        // Versions 01000205 keep the hardware at 01.00, as in the simulator's default 01000204,
        // and raise the firmware to 02.05, which the reader reports afterwards.
        string file = FirmwareFile(Header, "QUASAR_MX      01000205", 6);
        firmwareUpdater updater = open(file);
        int progress = 0;
        updater.FWUpdateProgressEvent += (s, e) => progress++;
        Assert.Equal(6, updater.GetUpdateStepMax());
        Assert.True(updater.updateFirmware());
        Assert.Equal(6, progress);
        updater.Dispose();

        // The new version can only be read once the simulator has left the bootloader; WaitFor
        // fails the test after five seconds.
        Helpers.WaitFor(() => !sim.InBootloader);
        QuasarMX reader = new QuasarMX(sim.Address, sim.Port);
        Assert.Equal("02.05", reader.GetFirmwareversion());
        reader.Close();
    }

    [Fact]
    public void FlashesOverEthernet()
    {
        using (Simulator sim = Helpers.Sim("QuasarMX"))
        {
            Flash(sim, file => new firmwareUpdater(IPAddress.Parse(sim.Address), sim.Port, ReaderType.QuasarMX, file, false));
        }
    }

    [Fact]
    public void FlashesOverASerialPort()
    {
        using (Simulator sim = Helpers.Sim("QuasarMX"))
        {
            string pty = Path.Combine(Path.GetTempPath(), "fw-" + sim.Port);
            // Helpers.Pty returns only once socat's link exists, so the updater can open the path
            // at once.
            Process socat = Helpers.Pty(sim, pty);
            try
            {
                Flash(sim, file => new firmwareUpdater(pty, ReaderType.QuasarMX, file, 115200, 115200, false));
            }
            finally
            {
                Helpers.Stop(socat);
            }
        }
    }

    [Fact]
    public void FlashesOverUsbAtTwoBaudRates()
    {
        using (Simulator sim = Helpers.Sim("QuasarMX"))
        {
            string folder = Path.Combine(Path.GetTempPath(), "usb-" + sim.Port);
            Directory.CreateDirectory(folder);
            // The USB finder looks in this folder, and the link's name carries the description and
            // the serial number FW plus the port that the Find below matches.
            Environment.SetEnvironmentVariable("COMMUNICATIONINTERFACES_USB_DIR", folder);
            Process socat = Helpers.Pty(sim, Path.Combine(folder, "usb-Sim_Reader_FW" + sim.Port + "-if00-port0"));
            try
            {
                USBDevice device = new USBDeviceFinder().FindUSBDevices().Find(d => d.SerialNumber == "FW" + sim.Port);
                Assert.Equal("Sim Reader", device.Description);
                Flash(sim, file => new firmwareUpdater(device, ReaderType.QuasarMX, file, 115200, 57600, false));
            }
            finally
            {
                Helpers.Stop(socat);
                // Cleared so that later tests' finders do not look in this folder.
                Environment.SetEnvironmentVariable("COMMUNICATIONINTERFACES_USB_DIR", null);
            }
        }
    }

    [Fact]
    public void WrongFilesAndM1ReadersAreRefused()
    {
        using (Simulator sim = Helpers.Sim("QuasarMX"))
        {
            IPAddress ip = IPAddress.Parse(sim.Address);
            // Each file differs from the good one in one part: first the reader type, then the
            // header, then hardware 02.00 against the simulator's 01.00.
            string other = FirmwareFile(Header, "QR15           01000205", 6);
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => new firmwareUpdater(ip, sim.Port, ReaderType.QuasarMX, other, false));
            Assert.Contains("Reader type does not match", e.Message);

            string headless = FirmwareFile("Some other file", "QUASAR_MX      01000205", 6);
            e = Assert.Throws<InvalidOperationException>(() => new firmwareUpdater(ip, sim.Port, ReaderType.QuasarMX, headless, false));
            Assert.Contains("Invalid firmware file", e.Message);

            string otherHardware = FirmwareFile(Header, "QUASAR_MX      02000205", 6);
            e = Assert.Throws<InvalidOperationException>(() => new firmwareUpdater(ip, sim.Port, ReaderType.QuasarMX, otherHardware, false));
            Assert.Contains("Hardware requirement and hardware version do not match", e.Message);
        }
        // The M1 models are refused before port 1, /dev/null or the file named none can raise a
        // different error.
        Assert.Equal("QuasarMR1 readers cannot update firmware", Assert.Throws<InvalidOperationException>(() => new firmwareUpdater(IPAddress.Loopback, 1, ReaderType.QuasarMR1, "none", false)).Message);
        Assert.Equal("QuasarSR readers cannot update firmware", Assert.Throws<InvalidOperationException>(() => new firmwareUpdater("/dev/null", ReaderType.QuasarSR, "none", 9600, 9600, false)).Message);
    }
}
