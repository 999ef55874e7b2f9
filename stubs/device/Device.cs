// Stand-in for a device on the serial line: it holds 16-bit holding registers in memory and
// answers Modbus RTU functions 03 (read) and 06 (write) for its own unit address, staying silent
// for other units. Once it listens it says so, and each write is then printed as "register=value"; a "register=value" line on standard
// input changes a register, as the device itself would.
// Usage: device <serial line> <unit address> [register=value ...]
using System;
using System.IO;
using System.Linq;
using System.Threading;

static class Device {
    static readonly ushort[] registers = new ushort[65536];

    static void Main(string[] args) {
        byte unit = byte.Parse(args[1]);
        foreach (string pair in args.Skip(2))
            Set(pair);
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) Set(line); }) { IsBackground = true }.Start();
        using (var serial = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1)) {
            Console.WriteLine("unit {0} answers on {1}", unit, args[0]);
            // The last eight bytes received: every request this device answers is that long.
            var request = new byte[8];
            int received;
            while ((received = serial.ReadByte()) >= 0) {
                Array.Copy(request, 1, request, 0, 7);
                request[7] = (byte)received;
                if (request[0] != unit || Crc(request, 6) != (request[6] | request[7] << 8))
                    continue;
                int addr = request[2] << 8 | request[3], data = request[4] << 8 | request[5];
                byte[] answer;
                if (request[1] == 3)
                    answer = new byte[] { unit, 3, (byte)(2 * data) }.Concat(registers.Skip(addr).Take(data)
                        .SelectMany(value => new[] { (byte)(value >> 8), (byte)value })).ToArray();
                else if (request[1] == 6) {
                    registers[addr] = (ushort)data;
                    Console.WriteLine("{0}={1}", addr, data);
                    answer = request.Take(6).ToArray();
                } else
                    continue;
                ushort crc = Crc(answer, answer.Length);
                answer = answer.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
                serial.Write(answer, 0, answer.Length);
                serial.Flush();
                Array.Clear(request, 0, 8);
            }
        }
    }

    static void Set(string pair) {
        string[] parts = pair.Split('=');
        registers[int.Parse(parts[0])] = ushort.Parse(parts[1]);
    }

    static ushort Crc(byte[] data, int length) {
        ushort crc = 0xFFFF;
        for (int i = 0; i < length; i++) {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
        }
        return crc;
    }
}
