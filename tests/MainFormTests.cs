/*
 * Drives MainForm through its private controls, reached by their field names. Serial devices and a
 * licence server are stubbed through StandIn, and message boxes are recorded by Dialogs as
 * "title|text" strings. Every UI test goes through WithMainForm, which shows the form, switches it
 * to Chinese, runs the body and then resets the language. Assertions compare against localized
 * texts fetched at assertion time, so they hold in whichever language is selected.
 */
using System.IO.Ports;
using App.Resources;
using ModbusScanner;

namespace ModbusScanner.Tests;

public class MainFormTests
{
    /// <summary>
    /// xUnit constructs the class anew for each test, so StandIn.LicenceServer is called before
    /// every test method.
    /// </summary>
    public MainFormTests() => StandIn.LicenceServer();

    private static void WithMainForm(Func<MainForm, Dialogs, Task> body) => Ui.Run(async () =>
    {
        using var dialogs = new Dialogs();
        using var form = new MainForm();
        form.Show();
        // This gives the freshly shown form 200 ms before the test starts touching its controls.
        await Task.Delay(200);
        // The combo box index is cast from Language, so index 0 must line up with Chinese just as
        // index 1 and 2 line up with English and Russian in the language test.
        Ui.Field<ComboBox>(form, "cmbLanguage").SelectedIndex = (int)Language.Chinese;
        // The finally block resets CurrentLanguage even when the body fails, so a test that
        // switched languages cannot leak that choice into the next test.
        try { await body(form, dialogs); }
        finally { LocalizationManager.CurrentLanguage = Language.Chinese; }
    });

    private static string Status(MainForm form) => Ui.Field<Label>(form, "lblStatus").Text;
    private static ComboBox Ports(MainForm form) => Ui.Field<ComboBox>(form, "cmbPort");

    [Fact]
    public void RefreshRebuildsThePortListAndLogsTheCount() => WithMainForm(async (form, dialogs) =>
    {
        var device = StandIn.Device("--baud 9600");
        Ui.Field<Button>(form, "btnRefreshPort").PerformClick();
        Assert.Contains(device.PortName, Ports(form).Items.Cast<string>());
        int count = Ports(form).Items.Count;
        // The status reads prefix + count + suffix. For example, three ports give the Chinese
        // prefix, then "3", then the suffix.
        Assert.Equal(StringTable.PortsFoundPrefixChinese() + count + StringTable.PortsFoundSuffixChinese(), Status(form));

        // Disposing the device removes its port, so the next refresh must list exactly one port
        // fewer.
        device.Dispose();
        Ui.Field<Button>(form, "btnRefreshPort").PerformClick();
        Assert.DoesNotContain(device.PortName, Ports(form).Items.Cast<string>());
        Assert.Equal(count - 1, Ports(form).Items.Count);
        await Task.CompletedTask;
    });

    [Fact]
    public void TheLanguageBoxSwitchesEveryText() => WithMainForm(async (form, dialogs) =>
    {
        var box = Ui.Field<ComboBox>(form, "cmbLanguage");
        box.SelectedIndex = 1;
        // Comparing tuples checks all four texts in a single assertion after switching to English.
        Assert.Equal((StringTable.TitleEnglish(), StringTable.StartDetectionEnglish(), "Refresh ports", StringTable.LogGroupEnglish()),
            (form.Text, Ui.Field<Button>(form, "btnStartDetection").Text, Ui.Field<Button>(form, "btnRefreshPort").Text, Ui.Field<GroupBox>(form, "grpLog").Text));
        Assert.Equal(string.Format("Trial: {0} scan(s) left", LicenseManager.GetRemainingTrialCount()), Ui.Field<ToolStripStatusLabel>(form, "toolStripStatus").Text);
        Assert.Equal("Detection completed", LocalizationManager.GetString("DetectionCompleted"));

        box.SelectedIndex = 2;
        Assert.Equal((StringTable.TitleRussian(), StringTable.RefreshPortRussian(), StringTable.ResultGroupRussian(), "Поиск завершён"),
            (form.Text, Ui.Field<Button>(form, "btnRefreshPort").Text, Ui.Field<GroupBox>(form, "grpResultOut").Text, LocalizationManager.GetString("DetectionCompleted")));
        await Task.CompletedTask;
    });

    [Fact]
    public void StartDetectionFindsTheDevicesAndShowsTheCopyableResult() => WithMainForm(async (form, dialogs) =>
    {
        // The device answers at 19200 baud with even parity as slaves 5 (PLC) and 17 (sensor), so
        // the scan must find both.
        using var device = StandIn.Device("--baud 19200 --parity E --slave 5:plc --slave 17:sensor");
        Ui.Field<Button>(form, "btnRefreshPort").PerformClick();
        Ports(form).SelectedItem = device.PortName;
        string question = LocalizationManager.GetString("WiringConfirmTitle");
        // The wiring confirmation question is answered Yes so the scan proceeds. Every other
        // dialog is answered OK.
        dialogs.Answer = (f, text) => text.StartsWith(question + "|") ? DialogResult.Yes : DialogResult.OK;

        Ui.Field<Button>(form, "btnStartDetection").PerformClick();
        string completed = LocalizationManager.GetString("DetectionCompleted");
        // Detection runs in the background, so the test waits until the success dialog has been
        // recorded.
        await Ui.Until(() => dialogs.Seen.Contains(LocalizationManager.GetString("Success") + "|" + completed));

        string result = Ui.Field<RichTextBox>(form, "txtResult").Text;
        // "19200-8E1" is the usual serial shorthand for 19200 baud, 8 data bits, even parity and 1
        // stop bit.
        Assert.Contains("19200-8E1", result);
        foreach (var part in new[] { "SerialPortParameters", "BaudRate", "ParityCheck", "DecimalAddress" })
            Assert.Contains(LocalizationManager.GetString(part), result);
        Assert.Contains(LocalizationManager.GetString("EvenParity"), result);
        Assert.Contains(LocalizationManager.GetString("NormalSendReceiveWiring"), result);
        Assert.Contains(LocalizationManager.GetString("DecimalAddress") + "17", result);
        Assert.Contains(LocalizationManager.GetString("SensorModule"), result);
        // Exactly one wiring question and one success dialog must appear, so a repeated prompt
        // fails the test.
        Assert.Equal(2, dialogs.Seen.Count(t => t.StartsWith(question + "|") || t.StartsWith(LocalizationManager.GetString("Success"))));
        Assert.True(Ui.Field<Button>(form, "btnStartDetection").Enabled);
    });

    [Fact]
    public void StopEndsARunningDetection() => WithMainForm(async (form, dialogs) =>
    {
        using var device = StandIn.Device("--baud 115200 --parity O");
        Ui.Field<Button>(form, "btnRefreshPort").PerformClick();
        Ports(form).SelectedItem = device.PortName;
        var start = Ui.Field<Button>(form, "btnStartDetection");
        var stop = Ui.Field<Button>(form, "btnStopDetection");
        start.PerformClick();
        // The log already mentions 9600, a rate other than the device's 115200, so the scan is
        // still searching when Stop is pressed.
        await Ui.Until(() => stop.Enabled && Ui.Field<ProgressBar>(form, "progressBar").Value >= 0 && Ui.Field<RichTextBox>(form, "txtLog").Text.Contains("9600"));

        stop.PerformClick();
        // Stopping must re-enable Start within 2000 ms, reset the progress bar to 0 and raise no
        // failure dialog.
        await Ui.Until(() => start.Enabled, 2000);
        Assert.Equal(LocalizationManager.GetString("DetectionCanceled"), Status(form));
        Assert.Equal(0, Ui.Field<ProgressBar>(form, "progressBar").Value);
        Assert.DoesNotContain(dialogs.Seen, t => t.Contains(LocalizationManager.GetString("DetectionFailed")));
    });

    [Fact]
    public void CopyResultPutsTheResultPaneOnTheClipboard() => WithMainForm(async (form, dialogs) =>
    {
        var pane = Ui.Field<RichTextBox>(form, "txtResult");
        var copy = Ui.Field<Button>(form, "btnCopyResult");
        // With the result pane empty, Copy only reports that there is nothing to copy.
        copy.PerformClick();
        Assert.Equal(LocalizationManager.GetString("NoResultToCopy"), Status(form));

        pane.Text = "19200-8E1";
        copy.PerformClick();
        Assert.Equal(LocalizationManager.GetString("ResultCopied"), Status(form));
        Assert.Equal("19200-8E1", Clipboard.GetText());
        await Task.CompletedTask;
    });

    [Fact]
    public void ClearEmptiesTheResultPane() => WithMainForm(async (form, dialogs) =>
    {
        var pane = Ui.Field<RichTextBox>(form, "txtResult");
        pane.Text = "19200-8E1";
        Ui.Field<Button>(form, "btnClearResult").PerformClick();
        Assert.Equal("", pane.Text);
        await Task.CompletedTask;
    });

    [Fact]
    public void TheBackgroundLicenceCheckRunsAfterTheWindowShows()
    {
        // Requests are cleared under the same lock used when reading them, because they are
        // recorded concurrently with the test.
        lock (StandIn.LicenceRequests) StandIn.LicenceRequests.Clear();
        WithMainForm(async (form, dialogs) =>
        {
            // The licence check may take a while, so the test allows up to 20 s for a
            // /trial/status request. It then allows 5 s for the status bar to show the remaining
            // trial count.
            await Ui.Until(() => { lock (StandIn.LicenceRequests) return StandIn.LicenceRequests.Any(l => l.Contains("/trial/status")); }, 20000);
            await Ui.Until(() => Ui.Field<ToolStripStatusLabel>(form, "toolStripStatus").Text
                == LocalizationManager.GetString("TrialRemaining", LicenseManager.GetRemainingTrialCount()), 5000);
            Assert.Equal(LocalizationManager.GetString("BuyButton"), Ui.Field<ToolStripStatusLabel>(form, "slblActivate").Text);
        });
    }
}
