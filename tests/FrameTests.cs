/*
 * Checks the byte framing without a port. It covers requests built by RequestPacket, replies built
 * by GasSensor.Frame and parsed back, the packed measurement command byte, and field-by-field
 * comparison of answers. Replies carry a six-byte header of command, status, length and CRC before
 * the payload.
 */
using System.IO;
using PelteTor.Modules.MPS;
using PelteTor.Modules.MPS.Sensor;
using Xunit;

public class FrameTests
{
    [Fact]
    public void StatusRequestIsHeaderWithCrc()
    {
        // A Status request has no payload, so the frame is only the eight-byte header, with the
        // CRC in its last two bytes.
        Assert.Equal(new byte[] { 0x41, 0, 0, 0, 0, 0, 0x3D, 0x80 }, new RequestPacket(CommandId.Status, null).ToBytes());
    }

    [Fact]
    public void AnswerReplyValidatesAndGivesItsFields()
    {
        var ms = new MemoryStream();
        var writer = new BinaryWriter(ms);
        writer.Write(7);
        writer.Write(31.5f);
        writer.Write((uint)GasId.OverRange);
        writer.Write(25f);
        writer.Write(101.3f);
        writer.Write(45f);
        writer.Write(10.4f);
        byte[] frame = GasSensor.Frame((byte)CommandId.Answer, MPSStatus.OK, ms.ToArray());
        var request = new RequestPacket(CommandId.Answer, null);

        Assert.True(request.TryFromBytes(frame, out ResponsePacket reply));
        Assert.True(reply.ValidateChecksum());
        var answer = reply.GetANSWER();
        Assert.Equal((7, 31.5f, GasId.OverRange, 25f, 101.3f, 45f, 10.4f),
            (answer.CYCLE_COUNT, answer.CONC, answer.ID, answer.TEMP, answer.PRESSURE, answer.REL_HUM, answer.ABS_HUM));

        // Byte 10 is the first byte of CONC, since the cycle count fills bytes 6 to 9. Flipping it
        // leaves the length intact, so the frame still parses but the CRC no longer matches.
        frame[10] ^= 0x01;
        Assert.True(request.TryFromBytes(frame, out reply));
        Assert.False(reply.ValidateChecksum());
    }

    [Fact]
    public void EmptyOrCutReplyDoesNotParse()
    {
        var request = new RequestPacket(CommandId.Status, null);
        // Both inputs are shorter than the six-byte reply header.
        Assert.False(request.TryFromBytes(new byte[0], out _));
        Assert.False(request.TryFromBytes(new byte[] { 0x41, 0x00, 0x01 }, out _));
    }

    [Theory]
    [InlineData(ConcentrationUnit.PercentLEL_ISO, MeasurementMode.MPS_CONT, 0x02)]
    [InlineData(ConcentrationUnit.PercentLEL_IEC, MeasurementMode.MPS_STOP, 0x23)]
    public void UnitAndModeShareOneByte(ConcentrationUnit unit, MeasurementMode mode, byte value)
    {
        // Unit and mode are packed into one byte, and each case checks both directions.
        Assert.Equal(value, new MeasurementCommand { Unit = unit, Mode = mode }.ToByte());
        var parsed = MeasurementCommand.FromByte(value);
        Assert.Equal((unit, mode), (parsed.Unit, parsed.Mode));
    }

    [Fact]
    public void AnswersCompareByEveryField()
    {
        var answer = new ResponsePacket.ANSWER { CYCLE_COUNT = 3, CONC = 12 };
        // Two nulls count as equal and one null does not; a single differing field such as CONC
        // makes two answers unequal.
        Assert.True(MPSEquipment.AreAnswersEqual(null, null));
        Assert.False(MPSEquipment.AreAnswersEqual(answer, null));
        Assert.True(MPSEquipment.AreAnswersEqual(answer, new ResponsePacket.ANSWER { CYCLE_COUNT = 3, CONC = 12 }));
        Assert.False(MPSEquipment.AreAnswersEqual(answer, new ResponsePacket.ANSWER { CYCLE_COUNT = 3, CONC = 13 }));
    }
}
