// Stands in for the gas sensor: it opens a pseudo-terminal and answers the request frames on it.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using PelteTor.Common;

namespace PelteTor.Modules.MPS.Sensor
{
    /// <summary>
    /// Links the slave end of a new pseudo-terminal at the given path and answers each request on
    /// its own thread. Conc is the concentration (%LEL) that the next Answer reports.
    /// </summary>
    public class GasSensor
    {
        const int O_RDWR = 2, O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)]
        static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)]
        static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern int unlockpt(int fd);
        [DllImport("libc")]
        static extern IntPtr ptsname(int fd);

        public volatile float Conc;
        public volatile int Requests;

        readonly FileStream master;
        // Held open so that the master end reads on while the module has the port closed.
        readonly FileStream slave;
        MeasurementMode mode = MeasurementMode.MPS_STOP;
        int cycle;

        public GasSensor(string path)
        {
            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
            {
                throw new IOException("pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 1);
            string slaveName = Marshal.PtrToStringAnsi(ptsname(fd));
            slave = new FileStream(slaveName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            File.Delete(path);
            File.CreateSymbolicLink(path, slaveName);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            var reader = new BinaryReader(master);
            while (true)
            {
                // Request: command u16, length u16, reserved u16, CRC u16, payload.
                byte[] header = reader.ReadBytes(8);
                byte[] payload = reader.ReadBytes(BitConverter.ToUInt16(header, 2));
                Requests++;
                ushort checksum = BitConverter.ToUInt16(header, 6);
                header[6] = header[7] = 0;
                byte[] reply = Crc16.Compute(header.Concat(payload).ToArray(), 0xFFFF) == checksum
                    ? Answer((CommandId)header[0], payload)
                    : Frame(header[0], MPSStatus.CRC_FAILED, new byte[0]);
                master.Write(reply, 0, reply.Length);
            }
        }

        byte[] Answer(CommandId command, byte[] payload)
        {
            switch (command)
            {
                case CommandId.Status:
                    return Frame((byte)command, MPSStatus.OK, new byte[] { 0x00 });
                case CommandId.Version:
                    return Frame((byte)command, MPSStatus.OK, new byte[] { 1, 0, 0 });
                case CommandId.Measurement:
                    mode = MeasurementCommand.FromByte(payload[0]).Mode;
                    return Frame((byte)command, MPSStatus.OK, new byte[0]);
                case CommandId.Answer:
                    if (mode == MeasurementMode.MPS_CONT)
                    {
                        cycle++;
                    }
                    float conc = Conc;
                    var ms = new MemoryStream();
                    var writer = new BinaryWriter(ms);
                    writer.Write(cycle);
                    writer.Write(conc);
                    writer.Write((uint)(conc == 0 ? GasId.NoGas : GasId.Methane));
                    writer.Write(25.0f);   // temperature, °C
                    writer.Write(101.3f);  // pressure, kPa
                    writer.Write(45.0f);   // relative humidity, %
                    writer.Write(10.4f);   // absolute humidity, g/m³
                    return Frame((byte)command, MPSStatus.OK, ms.ToArray());
                default:
                    return Frame((byte)command, MPSStatus.UNKNOWN_COMMAND, new byte[0]);
            }
        }

        /// <summary>
        /// Reply: command u8, status u8, length u16, CRC u16 (over the frame with this field 0),
        /// payload.
        /// </summary>
        public static byte[] Frame(byte command, MPSStatus status, byte[] payload)
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(command);
                writer.Write((byte)status);
                writer.Write((ushort)payload.Length);
                writer.Write((ushort)0);
                writer.Write(payload);
                byte[] frame = ms.ToArray();
                ushort crc = Crc16.Compute(frame, 0xFFFF);
                frame[4] = (byte)crc;
                frame[5] = (byte)(crc >> 8);
                return frame;
            }
        }
    }
}
