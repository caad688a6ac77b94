/*
 * Builds raw SimConnect receive packets byte by byte and checks that Dispatch.Parse returns the
 * right message type with each field read from its offset. It also checks that the core datum
 * definition decodes object data correctly after some datums are rejected, and that squawk values
 * decode nibble by nibble. Packet writes the common 12-byte header and then lets a callback fill
 * in the fields specific to each kind.
 */
using System.Buffers.Binary;
using System.Text;
using GalsaVan.Sim.Msfs;

namespace GalsaVan.Tests;

/// <summary>SimConnect packets as the sim lays them out: header, per-kind fields, datum blocks.</summary>
public class SimDecodeTests
{
    /// <summary>
    /// The size argument is both the buffer length and the first header field. Every field is
    /// little-endian.
    /// </summary>
    static byte[] Packet(uint recvId, int size, Action<byte[]> fill)
    {
        var b = new byte[size];
        BinaryPrimitives.WriteUInt32LittleEndian(b, (uint)size);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), 4);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8), recvId);
        fill(b);
        return b;
    }

    static void U(byte[] b, int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(at), v);
    /// <summary>
    /// No terminator is written, so each string ends at the zero bytes that the new buffer already
    /// holds.
    /// </summary>
    static void S(byte[] b, int at, string s) => Encoding.ASCII.GetBytes(s).CopyTo(b, at);

    [Fact]
    public void Object_data_after_a_rejected_datum_decodes_in_line_into_telemetry()
    {
        var def = MsfsDatums.Core();
        // Rejected datums drop out of Accepted. The data block below is built only from Accepted,
        // so decoding has to read the remaining datums back to back, with no gaps where the
        // rejected ones were.
        def.Reject("ATC MODEL");        // a String64 between two strings
        def.Reject("PLANE ALTITUDE");   // a Float64 between two numbers
        var nums = new Dictionary<string, double>
        {
            ["PLANE LATITUDE"] = 52.3093, ["PLANE LONGITUDE"] = 4.7633, ["INDICATED ALTITUDE"] = 120,
            ["PLANE PITCH DEGREES"] = -2.5, ["NUMBER OF ENGINES"] = 2, ["ZULU YEAR"] = 2025,
            ["ZULU DAY OF YEAR"] = 121, ["ZULU TIME"] = 36000, ["SIM ON GROUND"] = 1,
        };
        var data = new List<byte>();
        foreach (var d in def.Accepted)
        {
            var cell = new byte[d.Size];
            // Datums with null Units are strings: TITLE gets the aircraft title and the other
            // string gets the registration. Numbers are written as float64 bits, and any name
            // missing from nums becomes 0.
            if (d.Units == null) S(cell, 0, d.Name == "TITLE" ? "Airbus A320 GalsaVan" : "PH-GVA");
            else BinaryPrimitives.WriteInt64LittleEndian(cell, BitConverter.DoubleToInt64Bits(nums.TryGetValue(d.Name, out var v) ? v : 0));
            data.AddRange(cell);
        }
        // The request id goes at offset 12, the define id at offset 20, and the datum block starts
        // at offset 40.
        var raw = Packet(8, 40 + data.Count, b => { U(b, 12, 1); U(b, 16, 1); U(b, 20, MsfsDatums.CoreId); data.CopyTo(b, 40); });

        var msg = Assert.IsType<SimObjectData>(Dispatch.Parse(raw));
        Assert.Equal((1u, MsfsDatums.CoreId), (msg.RequestId, msg.DefineId));
        var (values, error) = def.Decode(msg.Payload);
        Assert.Null(error);
        // The rejected ATC MODEL comes back as null and the rejected PLANE ALTITUDE as 0. A pitch
        // of -2.5 comes out as 2.5. Day of year 121 plus 36000 seconds gives the expected UTC
        // instant at 10:00.
        var t = MsfsDatums.ToTelemetry(values!, null, false, DateTime.UtcNow);
        Assert.Equal(("Airbus A320 GalsaVan", null, "PH-GVA"), (t.AircraftTitle, t.AtcModel, t.AtcId));
        Assert.Equal((52.3093, 4.7633, 0.0, 120.0), (t.Lat, t.Lon, t.AltitudeMslFt, t.IndicatedAltitudeFt));
        Assert.Equal((2.5, 2, true), (t.PitchDeg, t.EngineCount, t.OnGround));
        Assert.Equal(new DateTime(2025, 5, 1, 10, 0, 0, DateTimeKind.Utc), t.SimTimeUtc);
        // A payload one byte shorter than ExpectedSize yields an error instead of values.
        Assert.NotNull(def.Decode(msg.Payload.AsSpan(0, def.ExpectedSize - 1)).Error);
    }

    /// <summary>
    /// Each hex nibble is read as one decimal digit, so 0x1637 becomes 1637, and a fractional part
    /// is dropped. A nibble of 8, which is outside 0 to 7, returns the raw value unchanged.
    /// </summary>
    [Theory]
    [InlineData(0x1637, 1637)]
    [InlineData(0x7700 + 0.9, 7700)]
    [InlineData(0x1839, 0x1839)]   // an 8 is no BCO16 digit: passed through
    public void Squawk_reads_one_digit_per_nibble(double raw, int squawk) =>
        Assert.Equal(squawk, MsfsDatums.DecodeSquawk(raw));

    [Fact]
    public void Parse_reads_each_packet_kind_at_its_offsets()
    {
        var open = Assert.IsType<SimOpen>(Dispatch.Parse(Packet(2, 308, b =>
        {
            S(b, 12, "MSFS stand-in");
            for (int i = 0; i < 8; i++) U(b, 268 + 4 * i, (uint)(i + 1));
        })));
        Assert.Equal(("MSFS stand-in", "1.2.3.4", "5.6.7.8"), (open.AppName, open.AppVersion, open.SimConnectVersion));

        // Code 7 maps to NAME_UNRECOGNIZED, while code 19, which has no name, falls back to
        // "EXCEPTION_19".
        var ex = Assert.IsType<SimException>(Dispatch.Parse(Packet(1, 24, b => { U(b, 12, 7); U(b, 16, 42); U(b, 20, 1); })));
        Assert.Equal(("NAME_UNRECOGNIZED", 42u, 1u), (ex.Name, ex.SendId, ex.Index));
        Assert.Equal(("DATA_ERROR", "EXCEPTION_19", "OUT_OF_BOUNDS"), (new SimException(20, 0, 0).Name, new SimException(19, 0, 0).Name, new SimException(31, 0, 0).Name));

        var ev = Assert.IsType<SimEvent>(Dispatch.Parse(Packet(4, 24, b => { U(b, 12, 9); U(b, 16, 1); U(b, 20, 1); })));
        Assert.Equal((1u, 1u), (ev.EventId, ev.Data));

        var st = Assert.IsType<SimSystemState>(Dispatch.Parse(Packet(15, 284, b => { U(b, 12, 10); U(b, 16, 1); S(b, 24, "Sim"); })));
        Assert.Equal((10u, 1, "Sim"), (st.RequestId, st.Integer, st.Text));

        Assert.IsType<SimQuit>(Dispatch.Parse(Packet(3, 12, _ => { })));
        // A 20-byte packet with the exception id is too short for the exception fields, so it
        // becomes SimOther carrying the id.
        Assert.Equal(new SimOther(1), Dispatch.Parse(Packet(1, 20, _ => { })));   // too short for an exception
    }
}
