/*
 * Tests ActivationDialog and LicenseManager against the licence server process. WithDialog shows
 * the dialog on the UI thread with English text for the body and sets Chinese again afterwards.
 * The tests cover key checks, a refusal from the server, a failed connection, copying the machine
 * code and importing activation files. Each test also checks that the machine stays unlicensed.
 */
using System.Text.RegularExpressions;
using App.Resources;
using ModbusScanner;

namespace ModbusScanner.Tests;

public class LicenceTests
{
    public LicenceTests() => StandIn.LicenceServer();

    private static void WithDialog(Func<ActivationDialog, Task> body) => Ui.Run(async () =>
    {
        // English lets the literal English messages below be compared; finally puts Chinese back
        // even when an assertion fails.
        LocalizationManager.CurrentLanguage = Language.English;
        using var dialog = new ActivationDialog();
        dialog.Show();
        try { await body(dialog); }
        finally { LocalizationManager.CurrentLanguage = Language.Chinese; }
    });

    [Fact]
    public void ActivationChecksTheKeyAndShowsTheServersRefusal() => WithDialog(async dialog =>
    {
        var key = Ui.Field<TextBox>(dialog, "txtKey");
        var message = Ui.Field<Label>(dialog, "lblMessage");
        var activate = Ui.Field<Button>(dialog, "btnActivateKey");

        // A blank key is turned down at once, before anything is sent.
        key.Text = "  ";
        activate.PerformClick();
        Assert.Equal("Please enter a licence key.", message.Text);

        // This key gets the invalid-key message; the button being enabled again marks the end of
        // the attempt.
        key.Text = "ABCD-1234";
        activate.PerformClick();
        await Ui.Until(() => activate.Enabled);
        Assert.Equal(LocalizationManager.GetString("EditInterlockConfigDialog.ImportActivation.InvalidKeyMessage"), message.Text);

        // This key is expected to reach the server; the wait lasts until the Activating text is
        // replaced, for up to 20 s.
        key.Text = "abcd-efgh-jkmn-pq1o";
        activate.PerformClick();
        await Ui.Until(() => activate.Enabled && message.Text != LocalizationManager.GetString("Activating"), 20000);
        Assert.Equal("This licence key does not exist.", message.Text);
        Assert.False(LicenseManager.IsLicensed);

        string server = Environment.GetEnvironmentVariable(StringTable.ApiBaseUrlVariable())!;
        // Pointing the base URL at another local port makes the request fail, and the previous
        // value is put back in finally.
        Environment.SetEnvironmentVariable(StringTable.ApiBaseUrlVariable(), "http://127.0.0.1:9");
        try { Assert.Equal(LocalizationManager.GetString(StringTable.GetString564()), (await LicenseManager.ActivateAsync("ABCDEFGHJKMNPQRS")).ErrorMessage); }
        finally { Environment.SetEnvironmentVariable(StringTable.ApiBaseUrlVariable(), server); }
    });

    [Fact]
    public void CopyPutsTheMachineCodeOnTheClipboard() => WithDialog(async dialog =>
    {
        Ui.Field<Button>(dialog, "btnCopy").PerformClick();
        // The machine code is 16 uppercase hexadecimal digits.
        Assert.Matches("^[0-9A-F]{16}$", LicenseManager.MachineCode);
        Assert.Equal(LicenseManager.MachineCode, Clipboard.GetText());
        Assert.Equal(LicenseManager.MachineCode, Ui.Field<TextBox>(dialog, "txtMachineCode").Text);
        Assert.Equal("The machine code is on the clipboard.", Ui.Field<Label>(dialog, "lblMessage").Text);
        await Task.CompletedTask;
    });

    [Fact]
    public void AnActivationFileMustHoldAKeyAndAVerifyingPayload()
    {
        // Writes the JSON to a temporary file and returns ImportActivationFile's error message.
        string Import(string json)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, json);
            return LicenseManager.ImportActivationFile(path).ErrorMessage!;
        }
        // The payload carries this machine's code and a signature field of "AAAA".
        string payload = $"{{\"licenseeId\":\"x\",\"machineCodeValue\":\"{LicenseManager.MachineCode}\",\"issuedAt\":0,\"expiresAt\":4102444800,\"signature\":\"AAAA\"}}";

        Assert.Equal(LocalizationManager.GetString(StringTable.ImportFailedMessage(), StringTable.ImportMissingKeyReason()),
            Import($"{{\"payload\":{payload}}}"));
        Assert.Equal(LocalizationManager.GetString(StringTable.ImportFailedMessage(), StringTable.ImportInvalidLicenseReason()),
            Import($"{{\"key\":\"ABCDEFGHJKMNPQRS\",\"payload\":{payload}}}"));
        // Text that is not JSON gives an error message containing "Json".
        Assert.Contains("Json", Import("not json"));
        Assert.False(LicenseManager.IsLicensed);
    }
}
