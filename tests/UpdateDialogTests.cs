/*
 * Tests the firmware and software update dialogs against a local python http.server serving
 * stubs/updates. The constructor finds that folder above the test binaries, picks a free loopback
 * port, starts the server, waits until it accepts connections, points the UpdateBaseAddress
 * setting at it, and makes a temporary program folder holding only FirmwareVersions.xml, which it
 * sets as ReaderControl2._cwd. Dispose stops the server, restores _cwd to the startup path and
 * deletes the temporary tree. xUnit builds a new instance for each test, so each test gets its own
 * server and folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using ReaderSim;
using Xunit;
using static ReaderControl2Tests;

/// <summary>
/// The firmware and software update dialogs against the update server stand-in: python's
/// http.server over stubs/updates on 127.0.0.1.
/// </summary>
public class UpdateDialogTests : IDisposable
{
    readonly Process _server;
    /// <summary>
    /// Ends in bin/Debug under a unique temporary folder; the software test uses the bin folder
    /// above it, and Dispose deletes the unique folder two levels up.
    /// </summary>
    readonly string _cwd = Path.Combine(Path.GetTempPath(), "rc2-" + Guid.NewGuid().ToString("N"), "bin", "Debug");

    public UpdateDialogTests()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test binaries; TrimEnd makes GetDirectoryName drop the last folder
        // rather than only a trailing slash.
        while (!Directory.Exists(Path.Combine(root, "stubs", "updates")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        }
        // Port 0 lets the system pick a free port, which is released at once so the server can
        // bind it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        _server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + Path.Combine(root, "stubs", "updates")) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
        // Waits until a TCP connection succeeds, so the dialogs do not query a server that is
        // still starting.
        Helpers.WaitFor(() =>
        {
            try { new TcpClient("127.0.0.1", port).Close(); return true; }
            catch (SocketException) { return false; }
        });
        ReaderControl2.Properties.Settings.Default["UpdateBaseAddress"] = "http://127.0.0.1:" + port + "/";
        // A fresh install: the program's folder holds only what ships with it.
        Directory.CreateDirectory(_cwd);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirmwareVersions.xml"), Path.Combine(_cwd, "FirmwareVersions.xml"));
        ReaderControl2.ReaderControl2._cwd = _cwd;
    }

    public void Dispose()
    {
        Helpers.Stop(_server);
        ReaderControl2.ReaderControl2._cwd = Application.StartupPath;
        Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(_cwd)), true);
    }

    static string[] Items(ComboBox box)
    {
        return box.Items.Cast<object>().Select(i => i.ToString()).ToArray();
    }

    [Fact]
    public void CheckingForFirmwareListsTheVersionsForTheConnectedReader()
    {
        OnUiThread(() =>
        {
            using (Simulator sim = Helpers.Sim("QuasarMX"))
            using (ReaderControl2.ReaderControl2 main = Connect(sim))
            {
                InDialog<ReaderControl2.ReaderFWUpdate>(main, "buttonFWUpdate", dialog =>
                {
                    ComboBox versions = Find<ComboBox>(dialog, "comboBoxAvailableFW");
                    // The list is empty when the dialog opens; Check now fills it with the
                    // versions for the connected QuasarMX.
                    Assert.Empty(Items(versions));
                    Click(dialog, "buttonCheckNow");
                    Assert.Equal(new[] { "QuasarMX 02.04", "QuasarMX 02.05" }, Items(versions));
                });
                // The next opening reads the overview that was downloaded.
                InDialog<ReaderControl2.ReaderFWUpdate>(main, "buttonFWUpdate", dialog =>
                {
                    Assert.Equal(2, Find<ComboBox>(dialog, "comboBoxAvailableFW").Items.Count);
                    // With automatic download checked, OK hides the dialog and sets the static
                    // _FWDLAuto flag.
                    Find<CheckBox>(dialog, "checkBoxFWDLAuto").Checked = true;
                    Click(dialog, "buttonOK");
                    Assert.False(dialog.Visible);
                });
                Assert.True(ReaderControl2.ReaderControl2._FWDLAuto);
                main.Close();
            }
        });
    }

    [Fact]
    public void WithoutAVersionOverviewTheFirmwareDialogListsNothing()
    {
        // A failed check leaves no overview in the program's folder.
        File.Delete(Path.Combine(_cwd, "FirmwareVersions.xml"));
        OnUiThread(() =>
        {
            using (Simulator sim = Helpers.Sim("QuasarMX"))
            using (ReaderControl2.ReaderControl2 main = Connect(sim))
            {
                InDialog<ReaderControl2.ReaderFWUpdate>(main, "buttonFWUpdate", dialog => Assert.Empty(Items(Find<ComboBox>(dialog, "comboBoxAvailableFW"))));
                main.Close();
            }
        });
    }

    [Fact]
    public void TheSoftwareDialogListsInstalledAndOnlineVersions()
    {
        // Of the three folders beside the program folder, only r2.1 is expected in the installed
        // list: r2.0 has no ReaderControl2.exe, and old has one but is not listed.
        string bin = Path.GetDirectoryName(_cwd);
        Directory.CreateDirectory(Path.Combine(bin, "r2.0"));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(bin, "r2.1")).FullName, "ReaderControl2.exe"), "");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(bin, "old")).FullName, "ReaderControl2.exe"), "");
        OnUiThread(() =>
        {
            // The software dialog needs no connected reader.
            using (ReaderControl2.ReaderControl2 main = new ReaderControl2.ReaderControl2())
            {
                main.Show();
                InDialog<ReaderControl2.SWUpdateConfig>(main, "buttonSWUpdate", dialog =>
                {
                    Assert.Equal(new[] { "r2.1" }, Items(Find<ComboBox>(dialog, "comboBox1")));
                    ComboBox online = Find<ComboBox>(dialog, "comboBoxAvailableUpdates");
                    Assert.Empty(Items(online));
                    Click(dialog, "buttonUpdateNow");
                    Assert.Equal(new[] { "ReaderControl2 2.0.0.0", "ReaderControl2 2.1.0.0" }, Items(online));
                });
                // An overview cut short, as an interrupted download leaves it, lists nothing and
                // does not keep the next search from replacing it.
                File.WriteAllText(Path.Combine(_cwd, "SoftwareVersions.xml"), "<Versionsuebersicht>");
                InDialog<ReaderControl2.SWUpdateConfig>(main, "buttonSWUpdate", dialog =>
                {
                    ComboBox online = Find<ComboBox>(dialog, "comboBoxAvailableUpdates");
                    Assert.Empty(Items(online));
                    CloseMessageBox(main);
                    Click(dialog, "buttonUpdateNow");
                    // The search replaced the cut-short file, so both online versions are listed
                    // again.
                    Assert.Equal(2, Items(online).Length);
                });
                main.Close();
            }
        });
    }
}
