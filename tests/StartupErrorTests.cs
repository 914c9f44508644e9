/*
 * Makes the main window's construction fail and checks that startup reports the failure. Harmony
 * replaces ModbusCommunicatorV5.GetAvailablePorts with a prefix that throws, and the program's
 * non-public Main is then invoked by reflection. A WinForms timer finds the resulting error
 * window, records its title and text, and closes it so Main can return.
 */
using System.Reflection;
using HarmonyLib;
using ModbusScanner;

namespace ModbusScanner.Tests;

public class StartupErrorTests
{
    /// <summary>
    /// As a Harmony prefix, it throws before the patched method runs, so every port-list call fails
    /// with this message.
    /// </summary>
    public static bool Fail() => throw new InvalidOperationException("port list unavailable");

    [Fact]
    public void AFailureWhileCreatingTheMainWindowShowsTheErrorWindow() => Ui.Run(async () =>
    {
        var harmony = new Harmony(nameof(StartupErrorTests));
        harmony.Patch(typeof(ModbusCommunicatorV5).GetMethod(nameof(ModbusCommunicatorV5.GetAvailablePorts)),
            prefix: new HarmonyMethod(typeof(StartupErrorTests).GetMethod(nameof(Fail))));
        string? errorText = null;
        using var dialogs = new Dialogs();
        using var closer = new System.Windows.Forms.Timer { Interval = 100 };
        closer.Tick += (s, e) =>
        {
            // The error window is taken to be any open form other than MainForm that holds a
            // RichTextBox.
            var window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.OfType<RichTextBox>().Any() && !(f is MainForm));
            if (window == null) return;
            errorText = window.Text + "|" + window.Controls.OfType<RichTextBox>().Single().Text;
            window.Close();
        };
        closer.Start();
        try
        {
            typeof(MainForm).Assembly.GetType("Launcher.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        }
        finally { harmony.UnpatchAll(nameof(StartupErrorTests)); }

        Assert.Contains(LocalizationManager.GetString("FormInitFailed") + ": port list unavailable", Assert.Single(dialogs.Seen));
        // The error text joins the window title and a body giving the exception message, its type
        // and a stack trace that mentions MainForm.
        Assert.StartsWith("程序错误|程序启动错误：\n\nport list unavailable\n\n异常类型: InvalidOperationException\n\n堆栈跟踪:\n", errorText);
        Assert.EndsWith(LocalizationManager.GetString("ErrorMessageSuffix"), errorText);
        Assert.Contains("MainForm", errorText);
        await Task.CompletedTask;
    });
}
