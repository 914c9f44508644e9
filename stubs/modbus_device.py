#!/usr/bin/env python3
"""Stand-in for Modbus RTU slave devices on a serial line (this machine has none).

Opens a pseudo-terminal, links its far end under a ttyUSB name that Mono's
SerialPort.GetPortNames() lists, and answers Modbus RTU read requests (functions
01-04, CRC-16/Modbus) as one or more slaves. It answers only while the line
settings that the program set on the port (recorded by the ptyserial.so
LD_PRELOAD stand-in in $PTY_LINE_DIR) match its own.

  modbus_device.py --link /dev/ttyUSB0 --baud 19200 --parity E --slave 5:plc --slave 17:sensor
  options: --data-bits 8 --stop-bits 1 --invert (every byte sent inverted, as with A/B swapped)
           --bad-crc (replies carry a wrong CRC); types: plc sensor instrument actuator
"""
import argparse, os, select, signal, sys, time, tty

FUNCTIONS = {"plc": {1, 2, 3, 4}, "sensor": {2, 4}, "instrument": {3, 4}, "actuator": {1, 3}}
TABLE_SIZE = 16  # coils, discrete inputs, holding and input registers per slave


def crc16(data):
    crc = 0xFFFF
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def with_crc(body):
    crc = crc16(body)
    return bytes(body) + bytes([crc & 0xFF, crc >> 8])


class Slave:
    def __init__(self, address, kind):
        self.address, self.functions = address, FUNCTIONS[kind]
        self.bits = {1: [i % 2 for i in range(TABLE_SIZE)], 2: [(i + address) % 3 == 0 for i in range(TABLE_SIZE)]}
        self.words = {3: [address * 100 + i for i in range(TABLE_SIZE)], 4: [1000 + address + i for i in range(TABLE_SIZE)]}

    def answer(self, function, start, count):
        if function not in self.functions:
            return bytes([self.address, function | 0x80, 0x01])
        if count < 1 or start + count > TABLE_SIZE:
            return bytes([self.address, function | 0x80, 0x02])
        if function in self.bits:
            values = self.bits[function][start:start + count]
            data = bytes(sum(1 << i for i, v in enumerate(values[n:n + 8]) if v) for n in range(0, count, 8))
        else:
            data = b"".join(v.to_bytes(2, "big") for v in self.words[function][start:start + count])
        return bytes([self.address, function, len(data)]) + data


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--link", default="/dev/ttyUSB0")
    parser.add_argument("--baud", type=int, default=19200)
    parser.add_argument("--data-bits", type=int, default=8)
    parser.add_argument("--parity", default="E", choices="NEO")
    parser.add_argument("--stop-bits", type=int, default=1)
    parser.add_argument("--slave", action="append", default=[])
    parser.add_argument("--invert", action="store_true")
    parser.add_argument("--bad-crc", action="store_true")
    args = parser.parse_args()
    slaves = {}
    for spec in args.slave or ["5:plc", "17:sensor"]:
        address, _, kind = spec.partition(":")
        slaves[int(address)] = Slave(int(address), kind or "plc")
    line = f"{args.baud} {args.data_bits} {args.parity} {args.stop_bits}"

    master, slave_fd = os.openpty()
    tty.setraw(slave_fd)
    name = os.ttyname(slave_fd)
    settings_file = os.path.join(os.environ.get("PTY_LINE_DIR") or "/tmp", "pts" + name.rsplit("/", 1)[1])
    if os.path.lexists(args.link):
        os.remove(args.link)
    os.symlink(name, args.link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print(f"{args.link} -> {name}: {line}, slaves {sorted(slaves)}", flush=True)
    buffer, last = b"", time.monotonic()
    try:
        while True:
            ready, _, _ = select.select([master], [], [], 0.5)
            if not ready:
                continue
            chunk = os.read(master, 256)
            now = time.monotonic()
            # A gap longer than a frame's silence starts a new frame.
            buffer = (b"" if now - last > 0.05 else buffer) + chunk
            last = now
            while len(buffer) >= 8:
                frame, rest = buffer[:8], buffer[8:]
                if crc16(frame[:6]) != frame[6] | frame[7] << 8:
                    buffer = buffer[1:]
                    continue
                buffer = rest
                try:
                    with open(settings_file) as f:
                        current = f.read().strip()
                except OSError:
                    current = ""
                device = slaves.get(frame[0])
                if current != line or device is None:
                    continue
                reply = with_crc(device.answer(frame[1], frame[2] << 8 | frame[3], frame[4] << 8 | frame[5]))
                if args.bad_crc:
                    reply = reply[:-1] + bytes([reply[-1] ^ 0xFF])
                if args.invert:
                    reply = bytes(~b & 0xFF for b in reply)
                os.write(master, reply)
    finally:
        if os.path.islink(args.link):
            os.remove(args.link)


if __name__ == "__main__":
    main()
