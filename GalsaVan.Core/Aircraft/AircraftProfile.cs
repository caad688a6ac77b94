namespace GalsaVan.Core.Aircraft;

using Sim;

/// <summary>Known ICAO type codes and the title phrases SimConnect publishes for them, so a Fenix "A320-214
/// Sharklets" satisfies filed code A320 and a Discovery "A320-271N" likewise.</summary>
public static class AircraftMatch
{
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["BCS3"] = "A223",
    };

    private static readonly Dictionary<string, string[]> Titles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A223"] = ["A220-300", "A220", "A223", "BCS3"],
        ["A319"] = ["A319"],
        ["A320"] = ["A320"],
        ["A20N"] = ["A320neo", "A320 neo", "A320-neo", "A20N", "A32NX", "A320-25", "A320-27"],
        ["A321"] = ["A321"],
        ["A21N"] = ["A321neo", "A321 neo", "A321-neo", "A21N", "A321LR", "A321XLR", "A321-25", "A321-27"],
        ["A359"] = ["A350-900", "A350", "A359"],
        ["B737"] = ["737-700", "B737"],
        ["B738"] = ["737-800", "B738"],
        ["B38M"] = ["737-MAX8", "737 MAX 8", "737MAX8", "737-8 ", "B38M"],
        ["B77W"] = ["777-300", "77W", "777"],
        ["CRJ7"] = ["CRJ700", "CRJ-700", "CRJ 700", "CRJ7"],
        ["E175"] = ["E175", "E-175", "ERJ-175", "ERJ175", "E170"],
        ["E190"] = ["E190", "E-190", "ERJ-190", "ERJ190"],
        ["E195"] = ["E195", "E-195", "ERJ-195", "ERJ195"],
        ["E55P"] = ["Phenom 300", "Phenom300", "E55P"],
    };

    /// <summary>The canonical (legacy-aliased) code: BCS3 → A223, otherwise the input uppercased.</summary>
    public static string Canonical(string? icao)
    {
        // Null and blank input both become the empty key, which no alias or title entry holds.
        var key = (icao ?? "").Trim().ToUpperInvariant();
        return Aliases.TryGetValue(key, out var canon) ? canon : key;
    }

    public static bool Knows(string? icao) => Titles.ContainsKey(Canonical(icao));

    /// <summary>Whether the loaded SimConnect title + ATC type satisfy a filed ICAO type code.</summary>
    public static bool Matches(string? icao, string simTitle, string atcModel)
    {
        // A trailing space is appended so a phrase ending in a space, such as "737-8 ", can still
        // match at the very end of the ATC model.
        var hay = simTitle + " " + atcModel + " ";
        var code = Canonical(icao);
        // An unknown code falls back to matching its own text, so a filed "C172" matches any title
        // containing "C172".
        var phrases = Titles.TryGetValue(code, out var known) ? known : [code];
        // Substring matching is loose: "A320" is also found inside "A320neo" titles, so a filed
        // A320 accepts a neo.
        return phrases.Any(p => hay.Contains(p, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// An aircraft-specific telemetry profile. A third-party airliner exposes its cockpit state through its own
/// L-vars, so a profile reads those and maps them into the same <see cref="Telemetry"/> fields the rest of
/// the app already uses (gear, lights, FCU, autobrake, transponder, anti-ice, engine masters, …).
/// </summary>
public interface IAircraftProfile
{
    /// <summary>Short label for the sim banner.</summary>
    string Name { get; }

    /// <summary>Whether SimConnect's title identifies this aircraft family.</summary>
    bool Matches(string simTitle);

    /// <summary>L-var names to read each pass (without the "L:" prefix).</summary>
    IReadOnlyList<string> LVars { get; }

    /// <summary>Whether this profile's sim leaves the realistic mode display lights powered after capture.</summary>
    bool ModeLightsOffOnCapture { get; }

    /// <summary>Map raw L-vars onto a copy of the telemetry. Anything we can't read stays null.</summary>
    Telemetry Apply(Telemetry t);

    /// <summary>Flap lever position → readable label for the chip.</summary>
    string FlapName(int index);
}

/// <summary>Stock pattern — aircraft whose state SimConnect reports directly.</summary>
public sealed class StandardProfile : IAircraftProfile
{
    public string Name => "Standard";
    public bool ModeLightsOffOnCapture => false;
    /// <summary>
    /// Matches every title, so this profile has to be the last one tried.
    /// </summary>
    public bool Matches(string simTitle) => true;
    public IReadOnlyList<string> LVars => [];                                   // nothing to read
    public Telemetry Apply(Telemetry t) => t;                                   // SimConnect values pass through unchanged
    public string FlapName(int index) => index == 0 ? "UP" : index.ToString();
}

/// <summary>
/// Fenix A319/A320/A321. Reads the cockpit's own L-vars; where an L-var is present its value wins over the
/// SimConnect one.
/// </summary>
public sealed class FenixA32xProfile : IAircraftProfile
{
    public string Name => "Fenix A320 family";
    public bool ModeLightsOffOnCapture => false;
    /// <summary>
    /// A null title gives false rather than throwing.
    /// </summary>
    public bool Matches(string simTitle) => simTitle?.Contains("fenix", StringComparison.OrdinalIgnoreCase) == true;

    public IReadOnlyList<string> LVars { get; } =
    [
        "S_MIP_PARKING_BRAKE", "S_MIP_GEAR",
        "S_OH_ELEC_APU_MASTER", "I_OH_ELEC_APU_START_U", "I_OH_ELEC_APU_START_L", "S_OH_ELEC_EXT_PWR", "I_OH_ELEC_EXT_PWR_U", "I_OH_ELEC_EXT_PWR_L",
        "S_OH_EXT_LT_BEACON", "S_OH_EXT_LT_NAV_LOGO", "S_OH_EXT_LT_STROBE", "S_OH_EXT_LT_LANDING_L", "S_OH_EXT_LT_LANDING_R", "S_OH_EXT_LT_NOSE", "S_OH_EXT_LT_WING", "S_OH_EXT_LT_RWY_TURNOFF", "S_OH_SIGNS",
        "I_FCU_AP1", "I_FCU_AP2", "I_FCU_ATHR", "I_FCU_EFIS1_FD", "I_FCU_LOC", "I_FCU_APPR", "I_FCU_EXPED",
        "I_MIP_AUTOBRAKE_LO_L", "I_MIP_AUTOBRAKE_MED_L", "I_MIP_AUTOBRAKE_MAX_L", "A_FC_SPEEDBRAKE",
        "S_XPDR_OPERATION", "S_XPDR_MODE", "S_XPDR_ALTREPORTING", "S_FCU_EFIS1_BARO_STD",
        "S_OH_PNEUMATIC_ENG1_ANTI_ICE", "S_OH_PNEUMATIC_ENG2_ANTI_ICE", "S_OH_PNEUMATIC_WING_ANTI_ICE", "S_OH_PROBE_HEAT",
        "S_ENG_MASTER_1", "S_ENG_MASTER_2", "S_ENG_MODE",
    ];

    public Telemetry Apply(Telemetry t)
    {
        // Without any L-var values the SimConnect telemetry is returned untouched rather than
        // nulling the mapped fields.
        if (t.LVars is not { Count: > 0 } v) return t;

        // exterior: nav/logo switch, landing lights on when either side is at ON
        var navLogo = B("S_OH_EXT_LT_NAV_LOGO");
        // Both landing switches must be readable; position 2 or above on either side counts as on,
        // otherwise SimConnect's value is kept.
        var landing = N("S_OH_EXT_LT_LANDING_L") is { } ll && N("S_OH_EXT_LT_LANDING_R") is { } lr
            ? Math.Max(ll, lr) >= 2
            : (bool?)null;

        return t with
        {
            ParkingBrake = B("S_MIP_PARKING_BRAKE") ?? t.ParkingBrake,
            ApuRpm = N("I_OH_ELEC_APU_START_U") is { } apuStart && N("S_OH_ELEC_APU_MASTER") is { } apuMaster ? (apuStart > 0 && apuMaster > 0 ? 1 : 0) : t.ApuRpm,

            LightBeacon = B("S_OH_EXT_LT_BEACON") ?? t.LightBeacon,
            LightNav = navLogo ?? t.LightNav, LightLogo = navLogo ?? t.LightLogo,
            LightStrobe = N("S_OH_EXT_LT_STROBE") is { } st ? st >= 2 || (st >= 1 && !t.OnGround) : t.LightStrobe,
            LightLanding = landing ?? t.LightLanding,
            LightTaxi = B("S_OH_EXT_LT_NOSE") ?? t.LightTaxi,
            LightWing = B("S_OH_EXT_LT_WING") ?? t.LightWing,

            Seatbelt = B("S_OH_SIGNS") ?? t.Seatbelt,
            // FCU
            AutopilotMaster = N("I_FCU_AP1") is { } ap1 && N("I_FCU_AP2") is { } ap2 ? (ap1 > 0 || ap2 > 0) && !t.OnGround : t.AutopilotMaster,
            Autothrust = Lit("I_FCU_ATHR"), FlightDirector = Lit("I_FCU_EFIS1_FD"),
            LocArmed = Lit("I_FCU_LOC"), ApproachArmed = Lit("I_FCU_APPR"), Expedite = Lit("I_FCU_EXPED"),

            // autobrake: three indicator lights, the highest lit one is the mode
            Autobrake = Lit("I_MIP_AUTOBRAKE_MAX_L") == true ? "MAX" : Lit("I_MIP_AUTOBRAKE_MED_L") == true ? "MED" : Lit("I_MIP_AUTOBRAKE_LO_L") == true ? "LO" : N("I_MIP_AUTOBRAKE_LO_L") is not null ? "OFF" : null,
            SpoilersArmed = N("A_FC_SPEEDBRAKE") is { } spd ? spd < 0.5 : null,
            // speedbrake lever: 1..3 maps to 0..100 %
            SpeedbrakePct = N("A_FC_SPEEDBRAKE") is { } sb ? Math.Round(Math.Clamp((sb - 1) / 2, 0, 1) * 100) : null,

            // transponder and TCAS selectors
            TransponderMode = PositionName(N("S_XPDR_OPERATION"), ["STBY", "AUTO", "ON"]),
            TcasMode = PositionName(N("S_XPDR_MODE"), ["STBY", "TA", "TA/RA"]),
            AltitudeReporting = B("S_XPDR_ALTREPORTING"),
            BaroStd = B("S_FCU_EFIS1_BARO_STD"),

            // anti-ice and probe heat
            EngineAntiIce1 = B("S_OH_PNEUMATIC_ENG1_ANTI_ICE"), EngineAntiIce2 = B("S_OH_PNEUMATIC_ENG2_ANTI_ICE"),
            WingAntiIce = B("S_OH_PNEUMATIC_WING_ANTI_ICE"), ProbeHeat = B("S_OH_PROBE_HEAT"),

            // engine masters and mode selector
            EngineMaster1 = B("S_ENG_MASTER_1"), EngineMaster2 = B("S_ENG_MASTER_2"),
            EngineModeSelector = PositionName(N("S_ENG_MODE"), ["CRANK", "NORM", "IGN/START"]),
        };

        // atLeast defaults to 1, so any switch position from 1 upward reads as on.
        bool? B(string n, double atLeast = 1) => N(n) is { } d ? d >= atLeast : null;
        // Each name is looked up both with and without the "L:" prefix, so either key form in the
        // dictionary works.
        double? N(string n) => v.TryGetValue("L:" + n, out var d) || v.TryGetValue(n, out d) ? d : null;

        bool? Lit(string n) => N(n) is { } d ? d > 0 : null;

        // discrete switch position (CRANK/NORM/…) → name
        static string? PositionName(double? v, string[] names) => v is { } d && Math.Round(d) is var i && i >= 0 && i < names.Length ? names[(int)i] : null;
    }

    private static readonly string[] Flaps = ["UP", "CONF 1", "CONF 1+F", "CONF 2", "CONF 3", "FULL"];
    /// <summary>
    /// Indexes outside the six Airbus positions fall back to the plain number.
    /// </summary>
    public string FlapName(int index) => index >= 0 && index < Flaps.Length ? Flaps[index] : index.ToString();
}
