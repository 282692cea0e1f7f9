/*
 * Drives the ReaderControl2 windows through their named controls against a simulated reader.
 * OnUiThread runs each test on its own STA thread and rethrows its failure; Pump runs the message
 * loop while waiting, and Find and Click reach controls by name. Connect fills the Ethernet fields
 * of the main window and clicks connect. InDialog queues the dialog body with BeginInvoke before
 * clicking the button that opens the dialog, so the body runs once the dialog's message loop
 * handles it; it finds the form in Application.OpenForms, closes it afterwards and carries any
 * failure back out.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using ReaderSim;
using Xunit;

/// <summary>
/// The program's windows, driven through their controls under Xvfb.
/// </summary>
public class ReaderControl2Tests
{
    /// <summary>Runs the body on a UI thread of its own.</summary>
    public static void OnUiThread(Action body)
    {
        // An exception on the worker thread would not reach the test's thread, so it is kept and
        // rethrown after Join; ExceptionDispatchInfo keeps its original stack trace.
        Exception failure = null;
        Thread thread = new Thread(() =>
        {
            try { body(); }
            catch (Exception e) { failure = e; }
        });
        // Windows Forms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure != null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>Handles the window messages until the condition holds, at most five seconds.</summary>
    public static void Pump(Func<bool> condition)
    {
        Helpers.WaitFor(() =>
        {
            Application.DoEvents();
            return condition();
        });
    }

    public static T Find<T>(Control form, string name) where T : Control
    {
        // Searches all nested controls and takes the first match; a missing name throws
        // IndexOutOfRangeException.
        return (T)form.Controls.Find(name, true)[0];
    }

    public static void Click(Control form, string button)
    {
        Find<Button>(form, button).PerformClick();
    }

    /// <summary>Opens the main window and connects it to the simulated reader over Ethernet.</summary>
    public static ReaderControl2.ReaderControl2 Connect(Simulator sim)
    {
        ReaderControl2.ReaderControl2 main = new ReaderControl2.ReaderControl2();
        main.Show();
        // The port box takes the simulator's address for an Ethernet connection.
        Find<ComboBox>(main, "comboBoxPort").Text = sim.Address;
        Find<TextBox>(main, "textBoxTCPPort").Text = sim.Port.ToString();
        Click(main, "buttonConnect");
        Assert.Equal("Connected", Find<Label>(main, "labelStatus").Text);
        return main;
    }

    static string Row(ListViewItem item)
    {
        // Joins the texts of the first four columns, e.g. "1 E004010012345678 ISO15693ASK10 2".
        return string.Join(" ", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(4).Select(s => s.Text));
    }

    [Fact]
    public void TheMainWindowConnectsAndListsTheTagsItReads()
    {
        OnUiThread(() =>
        {
            using (Simulator sim = Helpers.Sim("QuasarMX", new SimTag("E004010012345678"), new SimTag("E007000011223344")))
            using (ReaderControl2.ReaderControl2 main = Connect(sim))
            {
                Assert.Equal("Serial number: 0123456789", Find<Label>(main, "labelSerialNumber").Text);
                Assert.Equal("Firmware version: 02.04", Find<Label>(main, "labelFirmware").Text);
                ListView tags = Find<ListView>(main, "listViewTags");
                Click(main, "buttonReadTags");
                Pump(() => tags.Items.Count == 2);
                // After the second read the list still has two rows and the fourth column of the
                // second row reaches 2.
                Click(main, "buttonReadTags");
                Pump(() => tags.Items[1].SubItems[3].Text == "2");
                Assert.Equal(new[] { "1 E004010012345678 ISO15693ASK10 2", "1 E007000011223344 ISO15693ASK10 2" }, tags.Items.Cast<ListViewItem>().Select(Row));

                Click(main, "buttonDisconnect");
                Assert.Equal("Disconnected", Find<Label>(main, "labelStatus").Text);
                // Disconnecting is expected to reset the reader, seen as RST at the simulator.
                Helpers.WaitFor(() => sim.Received.Contains("RST"));
            }
        });
    }

    /// <summary>Clicks the button that opens the dialog and runs the body in the dialog.</summary>
    public static void InDialog<T>(Form main, string button, Action<T> body) where T : Form
    {
        Exception failure = null;
        // Queued before the click, since the click does not return while the dialog stays open.
        main.BeginInvoke(new MethodInvoker(() =>
        {
            // Exactly one open form of the type is expected; Single throws otherwise.
            T form = Application.OpenForms.OfType<T>().Single();
            try { body(form); }
            catch (Exception e) { failure = e; }
            finally { form.Close(); }
        }));
        Click(main, button);
        if (failure != null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>Closes a message box that the next step shows, so that a failing step ends the test instead of waiting.</summary>
    public static void CloseMessageBox(Form main)
    {
        // Finds message boxes by the type name MessageBoxForm and closes every one open when the
        // queued call runs.
        main.BeginInvoke(new MethodInvoker(() => Application.OpenForms.OfType<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList().ForEach(f => f.Close())));
    }

    /// <summary>Lists the tags, opens the read/write window on the first one and runs the body in it.</summary>
    static void WithWRForm(Simulator sim, Action<ReaderControl2.WRForm> body)
    {
        using (ReaderControl2.ReaderControl2 main = Connect(sim))
        {
            ListView tags = Find<ListView>(main, "listViewTags");
            Click(main, "buttonReadTags");
            Pump(() => tags.Items.Count == 1);
            // Selecting the first row makes the read/write window open on that tag.
            tags.Items[0].Selected = true;
            InDialog(main, "buttonReadWrite", body);
            main.Close();
        }
    }

    [Fact]
    public void TheReadWriteWindowWritesReadsAndLocksBlocks()
    {
        OnUiThread(() =>
        {
            SimTag tag = new SimTag("E004010012345678");
            using (Simulator sim = Helpers.Sim("QuasarMX", tag))
            {
                WithWRForm(sim, form =>
                {
                    // Six bytes written from block 2 and two blocks read back give 8 bytes, the
                    // last two zero, so the hex ends in 0000 and the ASCII text ends in two NULs,
                    // trimmed before the check.
                    Find<MaskedTextBox>(form, "WriteStartBlock").Text = "2";
                    Find<TextBox>(form, "textBox_WriteHex").Text = "48656C6C6F21";
                    Click(form, "WriteButton");
                    Assert.Equal("Success", Find<Label>(form, "SuccessWrite").Text);

                    Find<MaskedTextBox>(form, "Startblock").Text = "2";
                    Find<MaskedTextBox>(form, "NumberBlocks").Text = "2";
                    Click(form, "ReadData");
                    Assert.Equal("48656C6C6F210000", Find<TextBox>(form, "textBox_ReadHex").Text);
                    Assert.Equal("Hello!", Find<TextBox>(form, "textBox_ReadASCII").Text.TrimEnd((char)0));

                    Find<TextBox>(form, "textBox_LockBlockNumber").Text = "2";
                    Click(form, "LockButton");
                    // label7 shows the lock result; a second write to the locked block then
                    // reports Failed.
                    Assert.Equal("Success", Find<Label>(form, "label7").Text);
                    Click(form, "WriteButton");
                    Assert.Equal("Failed", Find<Label>(form, "SuccessWrite").Text);
                });
                // Only block 2 is locked on the simulated tag after the window closes.
                Assert.Equal(new[] { 2 }, tag.Locked);
            }
        });
    }

    [Fact]
    public void AStartBlockThatIsNoNumberIsCleared()
    {
        OnUiThread(() =>
        {
            using (Simulator sim = Helpers.Sim("QuasarMX", new SimTag("E004010012345678")))
            {
                WithWRForm(sim, form =>
                {
                    MaskedTextBox start = Find<MaskedTextBox>(form, "Startblock");
                    // "1 5" is no number, so the box is emptied and reading stays disabled.
                    start.Text = "1 5";
                    Assert.Equal("", start.Text);
                    Assert.False(Find<Button>(form, "ReadData").Enabled);
                });
            }
        });
    }
}
