using System.Buffers.Binary;
using GalsaVan.Core.Sim;

namespace GalsaVan.Sim.Msfs;

/// <summary>
/// One SimVar request. Null units mean the value is a string.
/// </summary>
public sealed record Datum(string Name, string? Units, SimDataType Type = SimDataType.Float64)
{
    /// <summary>
    /// The sizes must match the byte width SimConnect packs for each type, because Decode advances
    /// its offset by this value.
    /// </summary>
    public int Size => Type switch
    {
        SimDataType.Int32 or SimDataType.Float32 => 4,
        SimDataType.Int64 or SimDataType.Float64 => 8,
        SimDataType.String8 => 8,
        SimDataType.String32 => 32,
        SimDataType.String64 => 64,
        SimDataType.String128 => 128,
        SimDataType.String256 => 256,
        SimDataType.String260 => 260,
        _ => throw new NotSupportedException(Type.ToString()),
    };
};

/// <summary>
/// One SimConnect data block. A datum the sim refuses is marked rejected and left out of the
/// decode, so the block's other values still come through.
/// </summary>
public sealed class DataDefinition(uint id, string label, IEnumerable<Datum> datums)
{
    /// <summary>
    /// The list is copied once, so request order, and with it the decode offsets, is fixed at
    /// construction.
    /// </summary>
    private readonly List<Datum> _datums = datums.ToList();
    /// <summary>
    /// Data are rejected by name, so two datums that share a name are both dropped together.
    /// </summary>
    private readonly HashSet<string> _rejected = [];

    public uint Id { get; } = id;
    public string Label { get; } = label;

    /// <summary>Every datum, in request order.</summary>
    public IReadOnlyList<Datum> All => _datums;

    /// <summary>The data that were accepted — the only ones decoded.</summary>
    public IEnumerable<Datum> Accepted => _datums.Where(d => !_rejected.Contains(d.Name));

    public IReadOnlyCollection<string> Rejected => _rejected;

    /// <summary>
    /// This sums only the accepted data, so after each Reject it drops by that datum's Size. For
    /// example, rejecting one String64 datum lowers it by 64.
    /// </summary>
    public int ExpectedSize => Accepted.Sum(d => d.Size);

    /// <summary>
    /// Rejecting a name that is already rejected, or one that was never requested, changes nothing.
    /// </summary>
    public void Reject(string name) => _rejected.Add(name);

    /// <summary>
    /// Reads the accepted data back out of a block. A short block is reported whole rather than
    /// decoded part-way.
    /// </summary>
    public (Dictionary<string, object?>? Values, string? Error) Decode(ReadOnlySpan<byte> payload)
    {
        // The size is checked once, up front, so the Slice calls below can never run past the end.
        // A longer block is accepted and its surplus bytes are ignored.
        if (payload.Length < ExpectedSize)
        {
            return (null, $"{Label}: got {payload.Length} bytes, expected {ExpectedSize}");
        }
        var values = new Dictionary<string, object?>();
        var offset = 0;
        foreach (var d in Accepted)
        {
            // The offsets skip rejected data, because the sim leaves them out of the block;
            // walking All here would shift every value after a rejection.
            var slice = payload.Slice(offset, d.Size);
            values[d.Name] = d.Type switch
            {
                SimDataType.Float64 => BinaryPrimitives.ReadDoubleLittleEndian(slice),
                SimDataType.Float32 => (double)BinaryPrimitives.ReadSingleLittleEndian(slice),
                SimDataType.Int32 => (double)BinaryPrimitives.ReadInt32LittleEndian(slice),
                SimDataType.Int64 => (double)BinaryPrimitives.ReadInt64LittleEndian(slice),
                // Every numeric reading becomes a double, so an Int64 above 2^53 loses its low bits.
                _ => Dispatch.Str(slice),
            };
            offset += d.Size;
        }
        return (values, null);
    }
}

/// <summary>The SimVar sets the aircraft is read from, and their mapping onto telemetry.</summary>
public static class MsfsDatums
{
    public const uint CoreId = 1;
    public const uint SystemsId = 2;
    public const uint LVarsId = 3;

    /// <summary>
    /// Position, speeds, attitude, aircraft identity, weights, and sim state.
    /// </summary>
    public static DataDefinition Core() => new(CoreId, "core",
    [
        new Datum("TITLE", null, SimDataType.String256),
        new Datum("ATC MODEL", null, SimDataType.String64),
        new Datum("ATC ID", null, SimDataType.String32),
        new Datum("PLANE LATITUDE", "degrees"),
        new Datum("PLANE LONGITUDE", "degrees"),
        new Datum("PLANE ALTITUDE", "feet"),
        new Datum("INDICATED ALTITUDE", "feet"),
        new Datum("PLANE ALT ABOVE GROUND", "feet"),
        new Datum("PLANE HEADING DEGREES TRUE", "degrees"),
        new Datum("PLANE HEADING DEGREES MAGNETIC", "degrees"),
        new Datum("GROUND VELOCITY", "knots"),
        new Datum("AIRSPEED INDICATED", "knots"),
        new Datum("VERTICAL SPEED", "feet per minute"),
        new Datum("PLANE PITCH DEGREES", "degrees"),
        new Datum("PLANE BANK DEGREES", "degrees"),
        new Datum("G FORCE", "gforce"),
        new Datum("SIM ON GROUND", "bool"),
        new Datum("FUEL TOTAL QUANTITY WEIGHT", "pounds"),
        new Datum("TOTAL WEIGHT", "pounds"),
        new Datum("EMPTY WEIGHT", "pounds"),
        new Datum("NUMBER OF ENGINES", "number"),
        new Datum("SIMULATION RATE", "number"),
        new Datum("IS SLEW ACTIVE", "bool"),
        new Datum("ZULU TIME", "seconds"),
        new Datum("ZULU DAY OF YEAR", "number"),
        new Datum("ZULU YEAR", "number"),
    ]);

    /// <summary>
    /// The aircraft's own systems: switches, installed equipment, engine state.
    /// </summary>
    public static DataDefinition Systems() => new(SystemsId, "systems",
    [
        new Datum("BRAKE PARKING POSITION", "bool"),
        new Datum("GEAR HANDLE POSITION", "bool"),
        new Datum("GEAR TOTAL PCT EXTENDED", "percent over 100"),
        new Datum("UNLIMITED FUEL", "bool"),
        new Datum("FLAPS HANDLE INDEX", "number"),
        new Datum("FLAPS HANDLE PERCENT", "percent over 100"),
        new Datum("SPOILERS HANDLE POSITION", "percent over 100"),
        new Datum("GENERAL ENG COMBUSTION:1", "bool"),
        new Datum("GENERAL ENG COMBUSTION:2", "bool"),
        new Datum("GENERAL ENG COMBUSTION:3", "bool"),
        new Datum("GENERAL ENG COMBUSTION:4", "bool"),
        new Datum("ENG FUEL FLOW PPH:1", "pounds per hour"),
        new Datum("ENG FUEL FLOW PPH:2", "pounds per hour"),
        new Datum("ENG FUEL FLOW PPH:3", "pounds per hour"),
        new Datum("ENG FUEL FLOW PPH:4", "pounds per hour"),
        new Datum("LIGHT BEACON", "bool"),
        new Datum("LIGHT NAV", "bool"),
        new Datum("LIGHT STROBE", "bool"),
        new Datum("LIGHT LANDING", "bool"),
        new Datum("LIGHT TAXI", "bool"),
        new Datum("LIGHT LOGO", "bool"),
        new Datum("LIGHT WING", "bool"),
        new Datum("TRANSPONDER CODE:1", "BCO16"),
        new Datum("AUTOPILOT MASTER", "bool"),
        new Datum("APU PCT RPM", "percent over 100"),
        new Datum("ELECTRICAL MASTER BATTERY:1", "bool"),
        new Datum("EXTERNAL POWER ON:1", "bool"),
        new Datum("PLANE TOUCHDOWN NORMAL VELOCITY", "feet per second"),
        new Datum("EXIT OPEN:0", "percent over 100"),
        new Datum("EXIT OPEN:1", "percent over 100"),
        new Datum("EXIT OPEN:2", "percent over 100"),
        new Datum("EXIT OPEN:3", "percent over 100"),
        new Datum("CABIN SEATBELTS ALERT SWITCH", "bool"),
        new Datum("LOCAL TIME", "seconds"),
        new Datum("OVERSPEED WARNING", "bool"),
        new Datum("STALL WARNING", "bool"),
        new Datum("TURB ENG REVERSE NOZZLE PERCENT:1", "percent over 100"),
    ]);

    /// <summary>
    /// The "L:" vars a profile names, prefixed with "L:" where the name lacks it.
    /// </summary>
    public static DataDefinition LVars(IEnumerable<string> names) => new(LVarsId, "lvars",
        names.Select(n => new Datum(n.StartsWith("L:") ? n : $"L:{n}", "number")));

    /// <summary>
    /// Fenix A320 switch and indicator LVars.
    /// </summary>
    public static readonly string[] FenixA320Probe =
    [
        "S_MIP_PARKING_BRAKE", "S_MIP_GEAR",
        "S_OH_ELEC_APU_MASTER", "S_OH_ELEC_APU_START", "I_OH_ELEC_APU_START_U", "I_OH_ELEC_APU_START_L",
        "S_OH_ELEC_EXT_PWR", "I_OH_ELEC_EXT_PWR_U", "I_OH_ELEC_EXT_PWR_L",
        "S_OH_ELEC_BAT1", "S_OH_ELEC_BAT2",
        "S_OH_EXT_LT_BEACON", "S_OH_EXT_LT_NAV_LOGO", "S_OH_EXT_LT_STROBE",
        "S_OH_EXT_LT_LANDING_L", "S_OH_EXT_LT_LANDING_R",
        "S_OH_EXT_LT_NOSE", "S_OH_EXT_LT_WING", "S_OH_EXT_LT_RWY_TURNOFF",
        "S_OH_SIGNS",
    ];

    /// <summary>
    /// Maps the decoded core and systems blocks onto the telemetry model. A missing systems
    /// block leaves its readings null; a missing core reading reads as zero.
    /// </summary>
    public static Telemetry ToTelemetry(
        Dictionary<string, object?> core,
        Dictionary<string, object?>? sys,
        bool paused,
        DateTime capturedAtUtc)
    {
        // The value is clamped to 0..4 because the systems block asks for only four combustion and
        // fuel-flow slots; a count of 6 still maps to indices 1..4.
        var engines = (int)Math.Clamp(F(core, "NUMBER OF ENGINES"), 0, 4);
        // When the systems block is missing, every engine reads as not running, never null, so the
        // array length always equals EngineCount.
        bool[] running = [.. Enumerable.Range(1, engines).Select(i => Bool($"GENERAL ENG COMBUSTION:{i}") ?? false)];
        // Only the first `engines` flows are summed, so a four-slot block on a twin adds only
        // engines 1 and 2. The sum is null when there is no systems block at all, and 0 when that
        // block holds no flow readings.
        double? fuelFlowPph = sys is null ? null : Enumerable.Range(1, engines).Sum(i => Num($"ENG FUEL FLOW PPH:{i}") ?? 0);
        // The touchdown rate comes in feet per second. Below it is made negative and scaled to
        // feet per minute, so either 2.5 or -2.5 becomes -150.
        double? touchdownVs = Num("PLANE TOUCHDOWN NORMAL VELOCITY");

        return new Telemetry
        {
            CapturedAt = capturedAtUtc,
            SimTimeUtc = SimTime(F(core, "ZULU YEAR"), F(core, "ZULU DAY OF YEAR"), F(core, "ZULU TIME")),
            Lat = F(core, "PLANE LATITUDE"),
            Lon = F(core, "PLANE LONGITUDE"),
            AltitudeMslFt = F(core, "PLANE ALTITUDE"),
            IndicatedAltitudeFt = F(core, "INDICATED ALTITUDE"),
            AltitudeAglFt = F(core, "SIM ON GROUND") != 0 ? 0 : F(core, "PLANE ALT ABOVE GROUND"),
            HeadingTrue = Norm360(F(core, "PLANE HEADING DEGREES TRUE")),
            HeadingMag = Norm360(F(core, "PLANE HEADING DEGREES MAGNETIC")),
            GroundSpeedKt = F(core, "GROUND VELOCITY"),
            IasKt = F(core, "AIRSPEED INDICATED"),
            VsFpm = F(core, "VERTICAL SPEED"),
            PitchDeg = -F(core, "PLANE PITCH DEGREES"),
            BankDeg = F(core, "PLANE BANK DEGREES"),
            GForce = F(core, "G FORCE"),
            TouchdownVsFpm = touchdownVs is { } v ? -Math.Abs(v * 60) : null,
            OnGround = F(core, "SIM ON GROUND") != 0,
            ParkingBrake = Bool("BRAKE PARKING POSITION"),
            GearExtended = Bool("GEAR HANDLE POSITION") is { } gh ? (gh ? 1.0 : 0.0) : null,
            FuelLbs = F(core, "FUEL TOTAL QUANTITY WEIGHT"),
            TotalWeightLbs = F(core, "TOTAL WEIGHT"),
            EmptyWeightLbs = F(core, "EMPTY WEIGHT"),
            EngineCount = engines,
            EnginesRunning = running,
            FuelFlowPph = fuelFlowPph,
            UnlimitedFuel = Bool("UNLIMITED FUEL"),
            DoorOpen = DoorsOpen(Num),
            Seatbelt = Bool("CABIN SEATBELTS ALERT SWITCH"),
            LightBeacon = Bool("LIGHT BEACON"),
            LightNav = Bool("LIGHT NAV"),
            LightStrobe = Bool("LIGHT STROBE"),
            LightLanding = Bool("LIGHT LANDING"),
            LightTaxi = Bool("LIGHT TAXI"),
            LightLogo = Bool("LIGHT LOGO"),
            LightWing = Bool("LIGHT WING"),
            LocalHour = Num("LOCAL TIME") is { } lt ? (int)(lt / 3600) % 24 : null,
            OverspeedWarning = Bool("OVERSPEED WARNING"),
            StallWarning = Bool("STALL WARNING"),
            FlapsIndex = Num("FLAPS HANDLE INDEX") is { } fi ? (int)fi : null,
            FlapsHandle = Num("FLAPS HANDLE PERCENT"),
            SpoilersHandle = Num("SPOILERS HANDLE POSITION"),
            ReverserDeployed = Num("TURB ENG REVERSE NOZZLE PERCENT:1") is { } rd ? rd > 0.1 : null,
            Transponder = Num("TRANSPONDER CODE:1") is { } sq ? DecodeSquawk(sq) : null,
            AutopilotMaster = Bool("AUTOPILOT MASTER"),
            ApuRpm = Num("APU PCT RPM"),
            Battery = Bool("ELECTRICAL MASTER BATTERY:1"),
            ExternalPower = Bool("EXTERNAL POWER ON:1"),
            SimRate = F(core, "SIMULATION RATE") is { } sr && sr > 0 ? sr : 1,
            Slew = F(core, "IS SLEW ACTIVE") != 0,
            Paused = paused,
            AircraftTitle = Str("TITLE"),
            AtcModel = Str("ATC MODEL"),
            AtcId = Str("ATC ID"),
        };

        // Any core reading that is absent or not a double reads as 0; this is why a missing
        // SIMULATION RATE falls back to 1 below.
        double F(Dictionary<string, object?> d, string n) => d.TryGetValue(n, out var v) && v is double x ? x : 0;
        // A rejected or non-string identity datum gives null, never an empty string.
        string? Str(string n) => core.TryGetValue(n, out var v) ? v as string : null;
        // The result is null both when the systems block is missing and when a single datum was
        // rejected, so each systems field can be unknown on its own.
        double? Num(string n) => sys is not null && sys.TryGetValue(n, out var v) && v is double d ? d : null;
        bool? Bool(string n) => Num(n) is { } d ? d != 0 : null;
    }

    /// <summary>
    /// Whether any of the four exits reads open; null when none is reported.
    /// </summary>
    static bool? DoorsOpen(Func<string, double?> n)
    {
        // Exits that are not reported are dropped before the check, so a single reading exit is
        // enough to decide the result.
        var doors = Enumerable.Range(0, 4).Select(i => n($"EXIT OPEN:{i}")).Where(v => v is not null).ToList();
        if (doors.Count == 0)
        {
            // No exit reading at all: unknown.
            return null;
        }
        // The 0.05 threshold treats an exit that is less than 5% open as closed.
        return doors.Any(v => v > 0.05);
    }

    /// <summary>
    /// TRANSPONDER CODE is BCO16: each nibble is one squawk digit, so 0x1637 (5687 decimal)
    /// reads as 1637. A value that isn't valid BCO16 is returned as it is.
    /// </summary>
    public static int DecodeSquawk(double raw)
    {
        // The cast truncates toward zero, so a fractional reading such as 5687.9 is decoded as
        // 5687 (0x1637), which gives squawk 1637.
        var v = (int)raw;
        // Each digit is taken from its own four bits; a BCO16 squawk digit runs 0 to 7, so any
        // nibble above 7 marks the value as not BCO16.
        int d0 = v >> 12 & 0xF, d1 = v >> 8 & 0xF, d2 = v >> 4 & 0xF, d3 = v & 0xF;
        // Any value above 0xFFFF has bits past the four digit nibbles, so it is returned as the
        // raw integer rather than cut down to four digits.
        if (v > 0xFFFF || d0 > 7 || d1 > 7 || d2 > 7 || d3 > 7)
        {
            return v;
        }
        return d0 * 1000 + d1 * 100 + d2 * 10 + d3;
    }

    /// <summary>
    /// The day-of-year plus seconds reading resolved against its own year. A zero or bogus year
    /// yields null rather than a guessed instant.
    /// </summary>
    static DateTime? SimTime(double year, double dayOfYear, double seconds)
    {
        // Only the lower bounds are checked; a day of 366 in a non-leap year lands on 1 January of
        // the following year.
        if (year < 1900 || dayOfYear < 1)
        {
            return null;
        }
        // Day 1 is 1 January, hence the dayOfYear - 1. Any fractional day or a seconds value of
        // 86400 or more simply rolls forward.
        return new DateTime((int)year, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(dayOfYear - 1).AddSeconds(seconds);
    }

    /// <summary>
    /// The double modulo maps a negative heading into 0..360, so -10 becomes 350 and 370 becomes
    /// 10.
    /// </summary>
    static double Norm360(double h) => ((h % 360) + 360) % 360;
}
