/*
 * Builds and reads the binary frames exchanged with the sensor. A request is written little-endian
 * as a 2-byte command, 2-byte payload length, 2-byte reserved field, 2-byte CRC16 and then the
 * payload. A reply carries a 1-byte command, 1-byte status, 2-byte length, 2-byte CRC16 and
 * payload. Both checksums are computed over the frame with the checksum field zeroed and a 0xFFFF
 * seed.
 */
using NModbus;
using System;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Ports;
using System.Net.NetworkInformation;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules.MPS
{
    public enum CommandId : byte
    {
        Answer = 0x01,
        Concentration = 0x03,
        ID = 0x04,

        Temperature = 0x21,
        Pressure = 0x22,
        RelativeHumidity = 0x23,
        AbsoluteHumidity = 0x24,

        Status = 0x41,
        Version = 0x42,
        SensorInfo = 0x43,

        Measurement = 0x61,
        Reset = 0x62
    }

    internal class RequestPacket
    {
        public RequestPacket(CommandId commandId, byte[] payload)
        {
            CommandId = (byte)commandId;
            Payload = payload;
        }
        /// <summary>
        /// Stored as ushort, so the one-byte command goes out as two bytes, for example Measurement
        /// 0x61 as 61 00.
        /// </summary>
        public ushort CommandId { get; }
        public ushort Length => (ushort)(Payload?.Length ?? 0);
        /// <summary>
        /// Has no setter and is never assigned, so it is always written as zero.
        /// </summary>
        public ushort Reserved { get; }
        public byte[] Payload { get; }
        public ushort Checksum => CalcChecksum();

        /// <summary>
        /// Example: Measurement with payload {0x02} gives 61 00 01 00 00 00, two CRC bytes, then
        /// 02, nine bytes in all. A null payload gives an eight-byte frame with length 0.
        /// </summary>
        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(CommandId);
                writer.Write(Length);
                writer.Write(Reserved);
                writer.Write(Checksum);
                if (Payload != null)
                {
                    writer.Write(Payload);
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Parses whatever bytes arrived without comparing the reply's command to this request; any
        /// parse error is logged and gives false.
        /// </summary>
        public bool TryFromBytes(byte[] data, out ResponsePacket responsePacket)
        {
            responsePacket = null;
            try
            {
                responsePacket = new ResponsePacket(data);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"RequestPacket TryFromBytes error:{ex}");
            }
            return false;
        }

        private ushort CalcChecksum()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(CommandId);
                writer.Write(Length);
                writer.Write(Reserved);
                writer.Write((ushort)0);
                if (Payload != null)
                {
                    writer.Write(Payload);
                }

                return Crc16.Compute(ms.ToArray(), 0xFFFF);
            }
        }
    }

    public class ResponsePacket
    {
        /// <summary>
        /// Reads the six-byte header, then Length payload bytes. Fewer than six bytes throws, and
        /// with Length 0 Payload stays null.
        /// </summary>
        public ResponsePacket(byte[] bytes)
        {
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                CommandId = (CommandId)reader.ReadByte();
                Status = (MPSStatus)reader.ReadByte();
                Length = reader.ReadUInt16();
                Checksum = reader.ReadUInt16();
                if (Length > 0)
                {
                    Payload = reader.ReadBytes(Length);
                }
            }
        }

        public class ANSWER
        {
            public int CYCLE_COUNT { get; set; }
            public float CONC { get; set; }
            public GasId ID { get; set; }
            public float TEMP { get; set; }
            public float PRESSURE { get; set; }
            public float REL_HUM { get; set; }
            public float ABS_HUM { get; set; }
        }
        public CommandId CommandId { get; }
        public MPSStatus Status { get; }
        public ushort Length { get; }
        public byte[] Payload { get; }
        public ushort Checksum { get; }

        /// <summary>
        /// Rebuilds the frame from the parsed fields, using the Length field rather than the
        /// payload's real size, and compares its CRC with the received one.
        /// </summary>
        public bool ValidateChecksum()
        {
            try
            {
                using (var ms = new MemoryStream())
                using (var writer = new BinaryWriter(ms))
                {
                    writer.Write((byte)CommandId);
                    writer.Write((byte)Status);
                    writer.Write(Length);
                    writer.Write((ushort)0);
                    if (Payload != null)
                    {
                        writer.Write(Payload);
                    }

                    return Crc16.Compute(ms.ToArray(), 0xFFFF) == Checksum;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"ResponsePacket ValidateChecksum error:{ex}");
            }
            return false;
        }
        /// <summary>
        /// Decodes a 28-byte little-endian payload: an int cycle count, a float concentration, a
        /// uint gas id, then four floats. A shorter payload throws EndOfStreamException, and a null
        /// one throws as well.
        /// </summary>
        public ANSWER GetANSWER()
        {
            using (var ms = new MemoryStream(Payload))
            using (var reader = new BinaryReader(ms))
            {
                return new ANSWER
                {
                    CYCLE_COUNT = reader.ReadInt32(),
                    CONC = reader.ReadSingle(),
                    ID = (GasId)reader.ReadUInt32(),
                    TEMP = reader.ReadSingle(),
                    PRESSURE = reader.ReadSingle(),
                    REL_HUM = reader.ReadSingle(),
                    ABS_HUM = reader.ReadSingle()
                };
            }
        }

        /// <summary>
        /// Reads the first payload byte of a Status reply, which is separate from the header's
        /// Status byte.
        /// </summary>
        public MPSStatus GetMPSStatus()
        {
            return (MPSStatus)Payload[0];
        }
    }

    public enum MPSStatus : byte
    {
        OK = 0x00,
        CRC_FAILED = 0x01,
        UNKNOWN_COMMAND = 0x05,
        INCOMPLETE_COMMAND = 0x07,

        /// <summary>
        /// 模拟输出寄存器实际值与理论值不符，电流输出错误
        /// </summary>
        HW_ERR_AO = 0x20,

        /// <summary>
        /// VDD_MEAS_DIG实际值与理论值不符
        /// </summary>
        HW_ERR_VDD = 0x21,

        /// <summary>
        /// VREF_DIG实际值与理论值不符
        /// </summary>
        HW_ERR_VREF = 0x22,

        /// <summary>
        /// 温度异常如果运行超出规定范围的环境
        /// </summary>
        HW_ENV_XCD_RANGE = 0x23,

        /// <summary>
        /// 环境条件超出规定范围
        /// </summary>
        HW_ENV_SNSR_MALFUNCTION = 0x24,

        /// <summary>
        /// 提供五种MCU错误状态。
        /// </summary>
        HW_ERR_MCU = 0x25,

        SENSOR_INITIALIZING = 0x26,

        SENSOR_STARTUP = 0x27,

        SENSOR_NEGATIVE = 0x30,

        CONDENSATION_DETECTED = 0x31,

        HW_SENSOR_MALFUNCTION = 0x32,

        GAS_DETECTED_DURING_STARTUP = 0x33,

        SLOW_GAS_ACCUMULATION_DETECTED = 0x34,

        BREATH_OR_HUMIDITY_SURGE = 0x35,

        WATCHDOG_MCU_RESET = 0x36,

        HW_ERR_WATCHDOG = 0x37,

        HW_ERR_DAC_ADC_XCD_RANGE = 0x38,

        /// <summary>
        /// UpdateMPS sets this value before the first answer arrives.
        /// </summary>
        DISCONNECTION = 0xFF
    }
}
