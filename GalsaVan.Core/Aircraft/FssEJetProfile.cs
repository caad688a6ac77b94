/*
 * Recognises FSS E-Jet sim titles and overlays autopilot, seatbelt and autobrake state from polled
 * lvars onto a Telemetry record. For each of these fields whose lvar is absent, the incoming value
 * is kept. It also names flap detents and lists the lvars to poll.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GalsaVan.Core.Sim;

namespace GalsaVan.Core.Aircraft;

/// <summary>
/// FSS E-Jet (E170/E175/E190/E195) over FSUIPC7. Autopilot, seatbelt sign and autobrake are read
/// from the FSS_EXX_* lvars. Each one falls back to the standard value when its lvar is missing.
/// </summary>
public sealed class FssEJetProfile : IAircraftProfile
{
    public string Name => "FSS E-Jet";
    /// <summary>
    /// False here, whereas the iFly profile returns true.
    /// </summary>
    public bool ModeLightsOffOnCapture => false;

    /// <summary>
    /// The title needs "FSS" plus "Embraer", "E-Jet" or a word starting E17x or E19x, so "FSS E175"
    /// matches through the regex; a null title returns false.
    /// </summary>
    public bool Matches(string simTitle) =>
        simTitle != null &&
        simTitle.Contains("FSS", System.StringComparison.OrdinalIgnoreCase) &&
        (simTitle.Contains("Embraer", System.StringComparison.OrdinalIgnoreCase) ||
         simTitle.Contains("E-Jet", System.StringComparison.OrdinalIgnoreCase) ||
         Regex.IsMatch(simTitle, @"\bE1[79]\d", RegexOptions.IgnoreCase));

    public Telemetry Apply(Telemetry t)
    {
        var lv = t.LVars;

        // Tries the "L:"-prefixed key before the bare name; it is declared before the guard below
        // but only called after it.
        double? Raw(string name) =>
            lv.TryGetValue("L:" + name, out var v) || lv.TryGetValue(name, out v) ? v : null;

        // A null or empty map returns the record untouched.
        if (lv == null || lv.Count == 0) return t;

        // AUTOBRAKE: selector positions 0..4 are RTO, OFF, LO, MED and HI. When the lvar is
        // missing, the last-known value is kept.
        return t with
        {
            AutopilotMaster = Raw("FSS_EXX_FGC_LT_AP") is { } ap ? ap > 0 && !t.OnGround : t.AutopilotMaster,
            Seatbelt = Raw("FSS_EXX_OVHD_PSGR_FSTN_BELT_SWITCH") is { } belt ? belt >= 1 : t.Seatbelt,
            Autobrake = PositionName(Raw("FSS_EXX_AUTOBRAKE"), "RTO", "OFF", "LO", "MED", "HI") ?? t.Autobrake,
        };
    }

    /// <summary>
    /// Indices 0 to 6 map to Flaps; anything else, such as 9, comes back as its number.
    /// </summary>
    public string FlapName(int index) => index >= 0 && index < Flaps.Length ? Flaps[index] : index.ToString();

    // Lvars to poll for the E-Jet.
    public IReadOnlyList<string> LVars { get; } = new[]
    {
        "FSS_EXX_FGC_LT_AP",
        "FSS_EXX_OVHD_PSGR_FSTN_BELT_SWITCH",
        "FSS_EXX_AUTOBRAKE",
        "FSS_EXX_PARKBRAKE_BV_LEVER",
        "FSS_EXX_OVHD_APU_MASTER",
        "FSS_EXX_ELEC_BV_APUGEN_BTN",
        "FSS_EXX_ELEC_BV_GPU_BTN",
        "FSS_EXX_OVHD_EXLT_RED_BCN_SWITCH",
        "FSS_EXX_OVHD_EXLT_NAV_SWITCH",
        "FSS_EXX_OVHD_EXLT_LOGO_SWITCH",
        "FSS_EXX_OVHD_EXLT_STROBE_SWITCH",
        "FSS_EXX_OVHD_EXLT_LANDING_L_SWITCH",
        "FSS_EXX_OVHD_EXLT_LANDING_R_SWITCH",
        "FSS_EXX_OVHD_EXLT_LANDING_NOSE_SWITCH",
        "FSS_EXX_OVHD_EXLT_TAXI_NOSE_SWITCH",
        "FSS_EXX_OVHD_EXLT_TAXI_SIDE_SWITCH",
        "FSS_EXX_OVHD_EXLT_INSP_SWITCH",
        "FSS_EXX_DCP_L_MODES_FD",
        "FSS_EXX_DCP_L_BARO_STD",
        "FSS_EXX_THROTTLE_BV_TO_MODE",
        "FSS_EXX_OVHD_HEATING_ICE_MODE",
        "FSS_EXX_OVHD_HEATING_ICE_ENG1_BTN",
        "FSS_EXX_OVHD_HEATING_ICE_ENG2_BTN",
        "FSS_EXX_OVHD_HEATING_ICE_WING_BTN",
        "FSS_EXX_PDSTL_POWERPLANT_L",
        "FSS_EXX_PDSTL_POWERPLANT_R"
    };

    private static readonly string[] Flaps = { "UP", "1", "2", "3", "4", "5", "FULL" };

    /// <summary>
    /// Rounds to the nearest index with Math.Round's default to-even rule, so 2.4 gives "LO" in the
    /// E-Jet list and 2.5 also gives "LO"; null, negatives and values past the list give null.
    /// </summary>
    internal static string? PositionName(double? v, params string[] names) => v is { } d && Math.Round(d) is var i && i >= 0 && i < names.Length ? names[(int)i] : null;
}
