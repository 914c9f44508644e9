/*
 * Runs ModbusCommunicatorV5.DetectParameters against device processes started by StandIn.Device
 * and checks the setting it settles on, the confirmWiring calls, the devices reported and the
 * stream of progress reports. ProgressLog is passed straight in as the IProgress, so Report runs
 * on the scanning thread. The lock matters when the scan runs under Task.Run while the test reads
 * the log.
 */
using System.IO.Ports;
using ModbusScanner;
using static ModbusScanner.ModbusCommunicatorV5;

namespace ModbusScanner.Tests;

sealed class ProgressLog : IProgress<DetectionProgress>
{
    public readonly List<DetectionProgress> Items = new();
    public void Report(DetectionProgress value) { lock (Items) Items.Add(value); }
    public bool Contains(string status) { lock (Items) return Items.Any(p => p.Status == status); }
}

public class DetectionTests
{
    [Fact]
    public void FindsTheLineSettingsAndListsEveryDeviceOnIt()
    {
        // The search reaches 19200 baud with even parity at step 5 of 32 settings, after 9600 in
        // all four formats and 19200 8N1. Its address loop then stops at 5, the first address that
        // replies.
        using var device = StandIn.Device("--baud 19200 --parity E --slave 5:plc --slave 17:sensor");
        using var scanner = new ModbusCommunicatorV5();
        var asked = new List<ModbusSettings>();
        var devices = new List<DetectedDevice>();
        var log = new ProgressLog();

        // Returning true accepts the first replying address, so ListDevices then probes all 247
        // addresses at that setting.
        var result = scanner.DetectParameters(device.PortName, log, s => { asked.Add(s); return true; }, devices.Add);

        Assert.True(result.IsValid);
        Assert.Equal((device.PortName, "19200-8E1", Parity.Even, 5, false),
            (result.PortName, result.ConnectionString, result.Parity, result.SlaveId, result.WiringReversed));
        // The confirmed object is the one returned, because DetectParameters fills in and returns
        // the same candidate it passed to confirmWiring.
        Assert.Same(result, Assert.Single(asked));
        Assert.Equal(new[] { 5, 17 }, devices.Select(d => d.SlaveId));
        Assert.Equal(new[] { "PLC", "SensorModule" }, devices.Select(d => d.DeviceType.ToString()));
        // ClassifyDevice needs all four read functions for a PLC; the sensor module answers only
        // 02 and 04.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, devices[0].SupportedFunctions);
        Assert.Equal(new byte[] { 2, 4 }, devices[1].SupportedFunctions);
        var percentages = log.Items.Select(p => p.Percentage).ToList();
        // Search reports use step*100/32, which gives 15 here. ListDevices scales from there
        // towards 100 as the address rises, so the sequence never falls. It starts at 0 with
        // "Connecting" and ends at 100 with ScanFinished.
        Assert.Equal(percentages.OrderBy(p => p), percentages);
        Assert.Equal((0, 100), (percentages.First(), percentages.Last()));
        // Opening the link again checks that DetectParameters let go of the port when it returned.
        using var port = new SerialPort(device.PortName);
        port.Open(); // closed again by DetectParameters
    }

    [Fact]
    public void InvertedRepliesMarkReversedWiringAndTypesFollowTheFunctions()
    {
        // Reversed wiring is reported only when a reply parses after every received byte is
        // inverted.
        using var device = StandIn.Device("--baud 9600 --parity N --invert --slave 1:instrument --slave 2:actuator");
        using var scanner = new ModbusCommunicatorV5();
        var devices = new List<DetectedDevice>();

        // The callback accepts a setting only when its replies came back inverted.
        var result = scanner.DetectParameters(device.PortName, new ProgressLog(), s => s.WiringReversed, devices.Add);

        Assert.True(result.IsValid && result.WiringReversed);
        Assert.Equal("9600-8N1", result.ConnectionString);
        // Registers without coils make an instrument; coils without inputs make an actuator.
        Assert.Equal(new[] { "1 IntelligentInstrument", "2 Actuator" }, devices.Select(d => $"{d.SlaveId} {d.DeviceType}"));
    }

    [Fact]
    public async Task AnsweringNoMovesTheSearchOnAndStopEndsItPromptly()
    {
        // Refusing address 3 makes DetectParameters leave the address loop and move on to 9600
        // 8E1. The test waits for that setting's status, then stops the scan. Request checks the
        // stop flag about every millisecond, so the scan ends within the 1000 ms allowed.
        using var device = StandIn.Device("--baud 9600 --parity N --slave 3:plc");
        using var scanner = new ModbusCommunicatorV5();
        var log = new ProgressLog();
        var asked = new List<ModbusSettings>();
        var devices = new List<DetectedDevice>();
        var scan = Task.Run(() => scanner.DetectParameters(device.PortName, log, s => { asked.Add(s); return false; }, devices.Add));

        // These are the same arguments DetectParameters passes for 9600 8E1: baud, data bits,
        // parity string and stop bits.
        string nextSetting = LocalizationManager.GetString("ScanTestingSetting", 9600, 8, "E", 1);
        Assert.True(SpinWait.SpinUntil(() => log.Contains(nextSetting), 30000));
        var watch = System.Diagnostics.Stopwatch.StartNew();
        scanner.StopDetection();
        var result = await scan;

        Assert.InRange(watch.ElapsedMilliseconds, 0, 1000);
        Assert.False(result.IsValid);
        Assert.Equal(3, Assert.Single(asked).SlaveId);
        Assert.Empty(devices);
        // Canceled reports ScanCanceled last and returns settings that were never marked valid.
        Assert.Equal(LocalizationManager.GetString("ScanCanceled"), log.Items.Last().Status);
    }

    [Fact]
    public void APortThatCannotBeOpenedRaises()
    {
        using var scanner = new ModbusCommunicatorV5();
        // _port.Open throws for a missing device; any exception type passes.
        Assert.ThrowsAny<Exception>(() => scanner.DetectParameters("/dev/ttyUSB-missing", new ProgressLog(), s => true, d => { }));
    }
}

public class FullSearchTests
{
    [Fact]
    public void RepliesWithABadCrcAreNotCountedAndAnEmptySearchEndsInvalid()
    {
        // CheckCrc turns down every reply, so no address counts and confirmWiring is never called.
        // After 32 settings of 247 addresses each, the search ends with ScanNoDevice at 100.
        using var device = StandIn.Device("--baud 9600 --parity N --bad-crc --slave 1:plc");
        using var scanner = new ModbusCommunicatorV5();
        var log = new ProgressLog();
        bool asked = false;

        var result = scanner.DetectParameters(device.PortName, log, s => asked = true, d => { });

        Assert.False(asked);
        Assert.False(result.IsValid);
        Assert.Equal((LocalizationManager.GetString("ScanNoDevice", device.PortName), 100), (log.Items.Last().Status, log.Items.Last().Percentage));
    }
}
