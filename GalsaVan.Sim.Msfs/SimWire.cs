/*
 * Turns one raw SimConnect receive buffer into a typed message record. Parse reads the
 * little-endian tag at offset 8 and checks that the buffer is long enough for that kind of
 * message. It then reads fixed offsets into the matching record. A short buffer or an unknown tag
 * becomes SimOther carrying the tag, or 0 when even the 12-byte header is missing. Fixed-width
 * text fields go through Str, which cuts them at the first zero byte.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace GalsaVan.Sim.Msfs;

/// <summary>
/// Codes 13 to 19 and any unknown value are named EXCEPTION_ plus the number.
/// </summary>
public sealed record SimException(uint Code, uint SendId, uint Index) : SimMessage
{
    // SIMCONNECT_EXCEPTION: common + DWORD (SENDID) + DWORD (Index).
    public string Name => Code switch
    {
        0 => "NONE",
        1 => "ERROR",
        2 => "SIZE_MISMATCH",
        3 => "UNRECOGNIZED_ID",
        4 => "UNOPENED",
        5 => "VERSION_MISMATCH",
        6 => "TOO_MANY_GROUPS",
        7 => "NAME_UNRECOGNIZED",
        8 => "TOO_MANY_EVENT_NAMES",
        9 => "EVENT_ID_DUPLICATE",
        10 => "TOO_MANY_MAPS",
        11 => "TOO_MANY_OBJECTS",
        12 => "TOO_MANY_REQUESTS",
        20 => "DATA_ERROR",
        21 => "INVALID_ARRAY",
        22 => "CREATE_OBJECT_FAILED",
        23 => "LOAD_FLIGHTPLAN_FAILED",
        24 => "OPERATION_INVALID_FOR_OBJECT_TYPE",
        25 => "ILLEGAL_OPERATION",
        26 => "ALREADY_SUBSCRIBED",
        27 => "INVALID_ENUM",
        28 => "DEFINITION_ERROR",
        29 => "DUPLICATE_ID",
        30 => "DATUM_ID",
        31 => "OUT_OF_BOUNDS",
        _ => $"EXCEPTION_{Code}",
    };
}

public sealed record SimEvent(uint EventId, uint Data) : SimMessage;

public sealed record SimEventFilename(uint EventId, string FileName) : SimMessage;

/// <summary>
/// Payload is a copy of every byte after offset 40, so it shares no memory with the span that Parse
/// read.
/// </summary>
public sealed record SimObjectData(uint RequestId, uint ObjectId, uint DefineId, byte[] Payload) : SimMessage;

public sealed record SimSystemState(uint RequestId, int Integer, float Float, string Text) : SimMessage;

public sealed record SimOther(uint RecvId) : SimMessage;

public static class Dispatch
{
    // SimConnect_RecvID tags.
    private const uint Exception = 1;
    private const uint Open = 2;
    private const uint Quit = 3;
    private const uint Event = 4;
    private const uint EventFilename = 6;
    private const uint ObjectData = 8;
    /// <summary>
    /// Shares the ObjectData layout and yields the same record type.
    /// </summary>
    private const uint ObjectDataByType = 9;
    private const uint SystemState = 15;

    // Size(4) Version(4) RecvID(4): payload starts at offset 12.
    private const int Header = 12;

    /// <summary>
    /// Each arm reads only offsets its length guard covers. The SystemState text takes up to 260
    /// bytes from offset 24, so a 30-byte reply yields a 6-byte field and a 24-byte reply yields an
    /// empty string.
    /// </summary>
    public static SimMessage Parse(ReadOnlySpan<byte> b)
    {
        // With fewer than 12 bytes there is no tag to read, so the result is SimOther(0) instead
        // of an out-of-range read.
        if (b.Length < Header)
        {
            return new SimOther(0);
        }

        var tag = U(b, 8);

        // When a length guard fails, the message falls through to the default arm, so a truncated
        // known message becomes SimOther with its real tag. Quit has no guard because it needs
        // only the header.
        return tag switch
        {
            Exception when b.Length >= 24 => new SimException(U(b, 12), U(b, 16), U(b, 20)),

            // SIMCONNECT_RECV_OPEN carries a 256-byte name, then the app version,
            // SimConnect version and build as DWORD quads.
            Open when b.Length >= 308 => new SimOpen(
                Str(b.Slice(12, 256)),
                $"{U(b, 268)}.{U(b, 272)}.{U(b, 276)}.{U(b, 280)}",
                $"{U(b, 284)}.{U(b, 288)}.{U(b, 292)}.{U(b, 296)}"),

            Quit => new SimQuit(),

            Event when b.Length >= 24 => new SimEvent(U(b, 16), U(b, 20)),

            // EventFilename: EventId at 16, 260-byte filename at 24.
            EventFilename when b.Length >= 284 => new SimEventFilename(U(b, 16), Str(b.Slice(24, 260))),

            ObjectData or ObjectDataByType when b.Length >= 40 =>
                new SimObjectData(U(b, 12), U(b, 16), U(b, 20), b.Slice(40).ToArray()),

            // SystemState is a 12-byte header then the reply: RequestId at 12,
            // Integer at 16, Float at 20, and a 260-byte string at 24.
            SystemState when b.Length >= 24 => new SimSystemState(
                U(b, 12),
                (int)U(b, 16),
                BinaryPrimitives.ReadSingleLittleEndian(b.Slice(20)),
                b.Length >= 25 ? Str(b.Slice(24, Math.Min(b.Length, 284) - 24)) : ""),

            _ => new SimOther(tag),
        };
    }

    /// <summary>
    /// Throws if fewer than four bytes remain at offset, which is why every caller in Parse sits
    /// behind a length guard.
    /// </summary>
    private static uint U(ReadOnlySpan<byte> b, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(offset));

    /// <summary>
    /// For example, the bytes 'A', 'B', ' ', 0, 'x' give "AB": the zero ends the text and the
    /// trailing space is trimmed. With no zero byte, the whole span is decoded.
    /// </summary>
    internal static string Str(ReadOnlySpan<byte> b)
    {
        var nul = b.IndexOf((byte)0);
        // Latin-1 maps each byte to exactly one character, so no byte sequence fails to decode.
        var raw = Encoding.Latin1.GetString(nul < 0 ? b : b.Slice(0, nul));

        return raw.Trim();
    }
}
