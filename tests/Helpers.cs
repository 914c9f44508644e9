/*
 * Supports the tests in three ways. StandIn runs Python scripts from stubs as child processes: one
 * per Modbus link, and one licence server for the whole run. Ui runs async test bodies on a single
 * STA thread that keeps a Windows Forms loop going, and reads private members by reflection.
 * Dialogs answers modal forms from a timer on that thread. Parallel test runs are switched off for
 * the assembly, so tests never use links, the UI thread or the server at the same time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ModbusScanner;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModbusScanner.Tests;

/// <summary>Starts the stand-ins from stubs/ for a test; disposing stops them.</summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// Interlocked.Increment returns the new value, so the first link is /dev/ttyUSB21.
    /// </summary>
    private static int _nextPort = 20;
    private readonly Process _process;
    public string PortName { get; }
    /// <summary>What the licence server logged, one line a request.</summary>
    public static List<string> LicenceRequests { get; } = new();

    private StandIn(Process process, string portName) { _process = process; PortName = portName; }

    public static string Root
    {
        get
        {
            // Walks up from the output directory to the nearest folder holding stubs; such a
            // folder must exist above it.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    /// <summary>A Modbus device on a new /dev/ttyUSB link; args as for modbus_device.py.</summary>
    public static StandIn Device(string args)
    {
        string link = "/dev/ttyUSB" + Interlocked.Increment(ref _nextPort);
        var process = Start("modbus_device.py", $"--link {link} {args}");
        var watch = Stopwatch.StartNew();
        while (!File.Exists(link) && watch.ElapsedMilliseconds < 10000) Thread.Sleep(50);
        return new StandIn(process, link);
    }

    private static readonly Lazy<StandIn> _licenceServer = new(() =>
    {
        // Binding to port 0 makes the system choose a free port, which is released and passed to
        // the script.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = new StandIn(Start("licence_server.py", port.ToString(), true), "");
        // Set before any licence request is built, so LicenseManager reads this server's address.
        Environment.SetEnvironmentVariable(App.Resources.StringTable.ApiBaseUrlVariable(), $"http://127.0.0.1:{port}");
        var watch = Stopwatch.StartNew();
        // Connection attempts repeat every 50 ms until the script accepts one, for up to 10 s.
        while (watch.ElapsedMilliseconds < 10000)
        {
            try { using var client = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { Thread.Sleep(50); }
        }
        // Lazy never disposes its value, so the server process is killed when the test domain
        // unloads.
        AppDomain.CurrentDomain.DomainUnload += (s, e) => server.Dispose();
        return server;
    });

    /// <summary>The licence server stand-in, started once and pointed at by LicenseManager.</summary>
    public static void LicenceServer() => _ = _licenceServer.Value;

    private static Process Start(string script, string args, bool logRequests = false)
    {
        var process = Process.Start(new ProcessStartInfo("python3", $"{Path.Combine(Root, "stubs", script)} {args}")
            { UseShellExecute = false, RedirectStandardError = logRequests })!;
        if (logRequests)
        {
            // ErrorDataReceived fires on pool threads, hence the lock around LicenceRequests.
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (LicenceRequests) LicenceRequests.Add(e.Data); };
            process.BeginErrorReadLine();
        }
        return process;
    }

    public void Dispose()
    {
        // Errors from a process that has already exited are ignored; the server instance has an
        // empty PortName, so there is no link to delete.
        try { _process.Kill(); _process.WaitForExit(5000); } catch { }
        if (PortName != "" && File.Exists(PortName)) File.Delete(PortName);
    }
}

/// <summary>
/// Runs test bodies on one UI thread with a message loop that lasts the whole run (Mono's timers
/// tick only on the first thread that runs a loop), and answers dialogs.
/// </summary>
public static class Ui
{
    /// <summary>
    /// The hidden Control gives BeginInvoke a handle on the UI thread. ready keeps the caller
    /// waiting until that handle exists, and the background flag keeps this thread from holding the
    /// process open.
    /// </summary>
    private static readonly Lazy<Control> _uiThread = new(() =>
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            marshal = new Control();
            marshal.CreateControl();
            ready.Set();
            while (true) // a nested main window's loop ends this one, and takes its context, when it closes
            {
                // A fresh context is installed on each pass because the loop that ended took the
                // previous one.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                Application.Run();
            }
        }) { IsBackground = true };
        // Windows Forms and the Clipboard calls in the tests need an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal!;
    });

    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        // The body is queued onto the UI thread, and its awaits resume there through the
        // WindowsFormsSynchronizationContext, while the test thread blocks on done.
        _uiThread.Value.BeginInvoke(new Action(async () =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }));
        if (!done.Task.Wait(TimeSpan.FromMinutes(5))) throw new TimeoutException("UI test body did not finish");
        // GetResult rethrows the body's own exception rather than an AggregateException.
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Awaiting between checks keeps the UI loop pumping while it waits; the default limit is 240
    /// s.
    /// </summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 240000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException();
            await Task.Delay(50);
        }
    }

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    /// <summary>
    /// The overload is matched by the runtime types of args, so a null argument throws before the
    /// call.
    /// </summary>
    public static object? Call(object target, string name, params object[] args) =>
        target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null,
            args.Select(a => a.GetType()).ToArray(), null)!.Invoke(target, args);
}

/// <summary>
/// Watches for modal dialogs on the UI thread, records "caption|message" (or the dialog's
/// visible labels) and answers each with what Answer returns.
/// </summary>
public sealed class Dialogs : IDisposable
{
    /// <summary>
    /// A Windows Forms timer ticks on the thread that created it, so each dialog is inspected and
    /// closed on the UI thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
    /// <summary>
    /// _seen makes each open dialog be recorded and answered once, although it stays open over
    /// several ticks.
    /// </summary>
    private readonly HashSet<Form> _seen = new();
    public List<string> Seen { get; } = new();
    public Func<Form, string, DialogResult> Answer { get; set; } = (f, text) => DialogResult.OK;

    public Dialogs()
    {
        _timer.Tick += (s, e) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Modal || !form.Visible || !_seen.Add(form)) continue;
                // A private msgbox_text string, when the form has one, is taken as the message.
                string message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string
                    ?? string.Join("|", form.Controls.OfType<Label>().Where(l => l.Visible).Select(l => l.Text));
                string text = form.Text + "|" + message;
                Seen.Add(text);
                // Setting DialogResult on a modal form closes it, and ShowDialog returns that
                // value.
                form.DialogResult = Answer(form, text);
            }
        };
        _timer.Start();
    }

    public void Dispose() => _timer.Dispose();
}
