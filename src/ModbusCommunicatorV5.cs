using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace ModbusScanner
{
    /// <summary>
    /// Searches a serial port for the line settings and slave addresses of Modbus RTU devices.
    /// </summary>
    public class ModbusCommunicatorV5 : IDisposable
    {
        public enum DeviceType
        {
            Unknown,
            PLC,
            SensorModule,
            IntelligentInstrument,
            Actuator
        }

        public class DetectedDevice
        {
            public int SlaveId { get; set; }
            public DeviceType DeviceType { get; set; }
            public string DeviceDescription { get; set; } = "";
            public byte[] SupportedFunctions { get; set; } = new byte[0];
        }

        // 9600 and 19200 are the most common rates, so they are tried first.
        private static readonly int[] BaudRates = { 9600, 19200, 1200, 2400, 4800, 38400, 57600, 115200 };

        private static readonly (Parity Parity, int DataBits, int StopBits)[] LineFormats =
        {
            (Parity.None, 8, 1), (Parity.Even, 8, 1), (Parity.Odd, 8, 1), (Parity.None, 8, 2)
        };

        private const int FirstAddress = 1;
        private const int LastAddress = 247;

        private volatile bool _stopRequested;
        private SerialPort? _port;

        public List<string> GetAvailablePorts() => SerialPort.GetPortNames().ToList();

        public void StopDetection() => _stopRequested = true;

        public void Dispose()
        {
            StopDetection();
            _port?.Dispose();
        }

        /// <summary>
        /// Blocks until a confirmed setting has been searched for devices, nothing answered or
        /// StopDetection was called. Opening the port may throw; the port is closed on return.
        /// </summary>
        public ModbusSettings DetectParameters(string portName, IProgress<DetectionProgress> progress,
            Func<ModbusSettings, bool> confirmWiring, Action<DetectedDevice> deviceDetected)
        {
            _stopRequested = false;
            int total = BaudRates.Length * LineFormats.Length;
            int step = 0;
            using (_port = new SerialPort(portName))
            {
                Report(progress, LocalizationManager.GetString("Connecting"), 0);
                _port.Open();
                Report(progress, LocalizationManager.GetString("Searching"), 0);
                foreach (int baud in BaudRates)
                {
                    foreach (var format in LineFormats)
                    {
                        int percent = step * 100 / total;
                        if (_stopRequested) return Canceled(progress, percent);
                        var candidate = new ModbusSettings
                        {
                            PortName = portName, BaudRate = baud, Parity = format.Parity,
                            DataBits = format.DataBits, StopBits = format.StopBits
                        };
                        Apply(candidate);
                        Report(progress, LocalizationManager.GetString("ScanTestingSetting",
                            baud, candidate.DataBits, candidate.ParityString, candidate.StopBits), percent);

                        for (int address = FirstAddress; address <= LastAddress; address++)
                        {
                            if (_stopRequested) return Canceled(progress, percent);
                            var reply = Request(candidate, (byte)address, 0x03);
                            if (reply == null) continue;

                            candidate.SlaveId = address;
                            candidate.WiringReversed = reply.Value.Inverted;
                            Report(progress, LocalizationManager.GetString("ScanReplyFrom", address, candidate.ConnectionString), percent);
                            if (candidate.WiringReversed)
                                Report(progress, LocalizationManager.GetString("ScanWiringReversed"), percent);
                            if (!confirmWiring(candidate))
                            {
                                Report(progress, LocalizationManager.GetString("ScanSettingsRejected", candidate.ConnectionString), percent);
                                break;
                            }
                            ListDevices(candidate, progress, deviceDetected, percent);
                            if (_stopRequested) return Canceled(progress, percent);
                            candidate.IsValid = true;
                            return candidate;
                        }
                        step++;
                    }
                }
                Report(progress, LocalizationManager.GetString("ScanNoDevice", portName), 100);
                return new ModbusSettings { PortName = portName };
            }
        }

        private ModbusSettings Canceled(IProgress<DetectionProgress> progress, int percent)
        {
            Report(progress, LocalizationManager.GetString("ScanCanceled"), percent);
            return new ModbusSettings { PortName = _port?.PortName ?? "" };
        }

        /// <summary>
        /// Probes every address at the confirmed setting, the first one included, and reports each
        /// device that answers together with the read functions it supports.
        /// </summary>
        private void ListDevices(ModbusSettings settings, IProgress<DetectionProgress> progress, Action<DetectedDevice> deviceDetected, int startPercent)
        {
            Report(progress, LocalizationManager.GetString("ScanListingDevices", settings.ConnectionString), startPercent);
            int found = 0;
            for (int address = FirstAddress; address <= LastAddress && !_stopRequested; address++)
            {
                if (address != settings.SlaveId && Request(settings, (byte)address, 0x03) == null) continue;

                int percent = startPercent + (100 - startPercent) * address / LastAddress;
                Report(progress, LocalizationManager.GetString("ScanProbingFunctions", address), percent);
                var functions = new List<byte>();
                for (byte function = 0x01; function <= 0x04; function++)
                {
                    var reply = Request(settings, (byte)address, function);
                    // A normal reply, or an exception other than 01 (illegal function), shows
                    // that the device knows the function.
                    if (reply != null && (!reply.Value.Exception || reply.Value.Code != 0x01))
                        functions.Add(function);
                }
                var type = ClassifyDevice(functions);
                var device = new DetectedDevice
                {
                    SlaveId = address,
                    DeviceType = type,
                    DeviceDescription = LocalizationManager.GetString(DescriptionKey(type)),
                    SupportedFunctions = functions.ToArray()
                };
                found++;
                Report(progress, LocalizationManager.GetString("ScanDeviceFound", address, device.DeviceDescription), percent);
                deviceDetected(device);
            }
            if (!_stopRequested)
                Report(progress, LocalizationManager.GetString("ScanFinished", settings.ConnectionString, found), 100);
        }

        /// <summary>
        /// The rule: all four read functions make a PLC; only input functions (02, 04) a sensor
        /// module; coils (01) without inputs an actuator; registers (03) without coils an
        /// intelligent instrument; none an unknown device.
        /// </summary>
        private static DeviceType ClassifyDevice(IList<byte> functions)
        {
            bool coils = functions.Contains(0x01), inputs = functions.Contains(0x02),
                holding = functions.Contains(0x03), inputRegisters = functions.Contains(0x04);
            if (functions.Count == 0) return DeviceType.Unknown;
            if (coils && inputs && holding && inputRegisters) return DeviceType.PLC;
            if (!coils && !holding) return DeviceType.SensorModule;
            if (coils) return DeviceType.Actuator;
            return DeviceType.IntelligentInstrument;
        }

        private static string DescriptionKey(DeviceType type) => type switch
        {
            DeviceType.PLC => "DescPLC",
            DeviceType.SensorModule => "DescSensor",
            DeviceType.IntelligentInstrument => "DescInstrument",
            DeviceType.Actuator => "DescActuator",
            _ => "DescUnknown"
        };

        private void Apply(ModbusSettings settings)
        {
            _port!.BaudRate = settings.BaudRate;
            _port.Parity = settings.Parity;
            _port.DataBits = settings.DataBits;
            _port.StopBits = settings.StopBits == 2 ? StopBits.Two : StopBits.One;
        }

        private static void Report(IProgress<DetectionProgress> progress, string status, int percentage)
        {
            progress?.Report(new DetectionProgress { Status = status, Percentage = Math.Max(0, Math.Min(100, percentage)) });
        }

        /// <summary>
        /// Time for the request and the longest reply (20 characters of 11 bits) plus 15 ms for
        /// the device to turn round: 38 ms at 9600 baud, 198 ms at 1200.
        /// </summary>
        private static int ReplyTimeoutMs(int baudRate) => (int)Math.Ceiling(20 * 11 * 1000.0 / baudRate) + 15;

        private struct Reply
        {
            public bool Inverted;
            public bool Exception;
            public byte Code;
        }

        /// <summary>
        /// Sends a read of one item at address 0 and waits one reply timeout for an answer from
        /// that address. Returns null when no well-formed frame with a good CRC came back.
        /// </summary>
        private Reply? Request(ModbusSettings settings, byte address, byte function)
        {
            var request = BuildReadRequest(address, function, 0, 1);
            _port!.DiscardInBuffer();
            _port.Write(request, 0, request.Length);

            var received = new List<byte>();
            var watch = Stopwatch.StartNew();
            int timeout = ReplyTimeoutMs(settings.BaudRate);
            while (watch.ElapsedMilliseconds < timeout && !_stopRequested)
            {
                int available = _port.BytesToRead;
                if (available == 0)
                {
                    Thread.Sleep(1);
                    continue;
                }
                var chunk = new byte[available];
                int read = _port.Read(chunk, 0, available);
                received.AddRange(chunk.Take(read));

                var frame = received.ToArray();
                if (ParseReply(frame, address, function) is Reply normal) return normal;
                var inverted = frame.Select(b => (byte)~b).ToArray();
                if (ParseReply(inverted, address, function) is Reply swapped)
                {
                    swapped.Inverted = true;
                    return swapped;
                }
            }
            return null;
        }

        /// <summary>
        /// A reply counts when it is a whole frame from the asked address with a good CRC: a
        /// normal reply (address, function, byte count, data, CRC) or an exception reply
        /// (address, function | 0x80, code, CRC).
        /// </summary>
        private static Reply? ParseReply(byte[] frame, byte address, byte function)
        {
            if (frame.Length < 5 || frame[0] != address || !CheckCrc(frame)) return null;
            if (frame[1] == (function | 0x80) && frame.Length == 5)
                return new Reply { Exception = true, Code = frame[2] };
            if (frame[1] == function && frame.Length == 5 + frame[2])
                return new Reply();
            return null;
        }

        private static byte[] BuildReadRequest(byte address, byte function, ushort start, ushort count)
        {
            var frame = new byte[] { address, function, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count, 0, 0 };
            ushort crc = Crc16(frame, 6);
            frame[6] = (byte)crc;
            frame[7] = (byte)(crc >> 8);
            return frame;
        }

        private static bool CheckCrc(byte[] frame)
        {
            ushort crc = Crc16(frame, frame.Length - 2);
            return frame[frame.Length - 2] == (byte)crc && frame[frame.Length - 1] == (byte)(crc >> 8);
        }

        /// <summary>
        /// CRC-16/Modbus: polynomial 0xA001 (reflected 0x8005), start value 0xFFFF, low byte sent
        /// first.
        /// </summary>
        private static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
