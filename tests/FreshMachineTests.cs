/*
 * Opens MainForm through Ui.Run and checks its first-run behaviour: the title in the system
 * language, the port list, the trial status line, and a trial prompt shown once and then recorded
 * in the registry. The second test spends the remaining trial scans and checks that a start then
 * opens the activation dialog instead of scanning.
 */
using System.Globalization;
using App.Resources;
using Microsoft.Win32;
using ModbusScanner;

namespace ModbusScanner.Tests;

/// <summary>Run on their own by test.sh, on a machine with no trial used and no prompt shown.</summary>
[Trait("Category", "FreshMachine")]
public class FreshMachineTests
{
    /// <summary>
    /// The licence server process is started only once per run, however many tests construct this
    /// class.
    /// </summary>
    public FreshMachineTests() => StandIn.LicenceServer();

    [Fact]
    public void TheWindowStartsInTheSystemLanguageAndPromptsForTheTrialOnce() => Ui.Run(async () =>
    {
        string system = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
        // Any system language other than en or ru expects the Chinese title.
        string title = system == "en" ? StringTable.TitleEnglish() : system == "ru" ? StringTable.TitleRussian() : StringTable.TitleChinese();
        using var dialogs = new Dialogs();
        using (var form = new MainForm())
        {
            form.Show();
            await Task.Delay(500);
            Assert.Equal(title, form.Text);
            Assert.Equal(new ModbusCommunicatorV5().GetAvailablePorts(), Ui.Field<ComboBox>(form, "cmbPort").Items.Cast<string>());
            Assert.Equal(LocalizationManager.GetString("TrialRemaining", LicenseManager.GetRemainingTrialCount()),
                Ui.Field<ToolStripStatusLabel>(form, "toolStripStatus").Text);
            // Exactly one dialog is expected, recorded by Dialogs as caption|message.
            Assert.Equal(LocalizationManager.GetString("TrialVersion") + "|" + LocalizationManager.GetString("TrialPrompt"), Assert.Single(dialogs.Seen));
        }
        using (var again = new MainForm())
        {
            again.Show();
            await Task.Delay(500);
        }
        // The second window adds no dialog; the registry value read below holds the flag that
        // suppressed it.
        Assert.Single(dialogs.Seen);
        using var key = Registry.CurrentUser.OpenSubKey(StringTable.SettingsRegistryKey());
        Assert.Equal(1, Convert.ToInt32(key!.GetValue(StringTable.TrialPromptShownValue())));
    });

    [Fact]
    public void ThreeFreeScansThenTheActivationDialogWithTheTrialExhaustedLine() => Ui.Run(async () =>
    {
        string usage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModbusScanner", StringTable.UsageFileName());
        Directory.CreateDirectory(Path.GetDirectoryName(usage)!);
        File.WriteAllText(usage, "{\"UsageCount\":2,\"UsageSignature\":\"" + new string('A', 64) + "\"}");
        Assert.Equal(3, LicenseManager.GetRemainingTrialCount()); // an unsigned count is not believed

        // Each TryConsumeDetectionAsync spends one scan, leaving 2, then 1, then 0.
        for (int left = 2; left >= 0; left--)
        {
            Assert.True(await LicenseManager.TryConsumeDetectionAsync());
            Assert.Equal(left, LicenseManager.GetRemainingTrialCount());
        }

        using var device = StandIn.Device("--baud 9600");
        // Every dialog is cancelled, so the activation dialog closes without activating.
        using var dialogs = new Dialogs { Answer = (f, text) => DialogResult.Cancel };
        using var form = new MainForm();
        form.Show();
        await Task.Delay(300);
        // Dialogs raised while the form started are dropped, so Seen[0] is the one caused by the
        // button.
        dialogs.Seen.Clear();
        Ui.Field<ComboBox>(form, "cmbPort").SelectedItem = device.PortName;
        Ui.Field<Button>(form, "btnStartDetection").PerformClick();
        await Ui.Until(() => dialogs.Seen.Count > 0, 20000);
        // Dialogs joins a form's visible labels with '|'. The first three parts are the caption,
        // the title label and the TrialExhausted line.
        Assert.Equal(LocalizationManager.GetString("ActivationTitle") + "|" + LocalizationManager.GetString("ActivationTitle")
            + "|" + LocalizationManager.GetString("TrialExhausted"), dialogs.Seen[0].Split('|').Take(3).Aggregate((a, b) => a + "|" + b));
        // An empty log shows that no scan began once the trial was spent.
        Assert.Equal("", Ui.Field<RichTextBox>(form, "txtLog").Text);
        Assert.Equal(LocalizationManager.GetString("TrialRemaining", 0), Ui.Field<ToolStripStatusLabel>(form, "toolStripStatus").Text);
    });
}
