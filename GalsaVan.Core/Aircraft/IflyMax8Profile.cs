/*
 * Recognises iFly titles and reshapes Telemetry for that aircraft. It first clears fields it does
 * not supply and forces the gear down on the ground. Then, when lvars are present, it derives
 * autopilot, autothrust, flight director, LOC/APP arm and autobrake from VC_* light and switch
 * values. Small local helpers turn raw lvar doubles into nullable numbers and booleans and combine
 * several lights into one. It also names the nine flap detents and lists the lvars to poll.
 */
using System.Collections.Generic;
using System.Linq;
using GalsaVan.Core.Sim;

namespace GalsaVan.Core.Aircraft;

/// <summary>
/// iFly 737 MAX 8 over FSUIPC7. The cockpit state comes from the VC_* lvars: the A/P and CWS
/// lights, the A/T arm light, the flight director lights, the LOC/APP lights and the autobrake
/// selector.
/// </summary>
public sealed class IflyMax8Profile : IAircraftProfile
{
    // Flap detents 0,1,2,5,10,15,25,30,40.
    private static readonly string[] Flaps = { "UP", "1", "2", "5", "10", "15", "25", "30", "40" };

    public string Name => "iFly 737 MAX 8";

    /// <summary>
    /// Any title containing "ifly" in any case matches, and null gives false. AircraftProfiles.For
    /// tries the Fenix and FSS profiles first, so one of those wins if it also matches.
    /// </summary>
    public bool Matches(string simTitle) =>
        simTitle?.Contains("ifly", System.StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// True here, unlike the FSS E-Jet profile.
    /// </summary>
    public bool ModeLightsOffOnCapture => true;

    public Telemetry Apply(Telemetry t)
    {
        // Runs before the lvar guard, so even without lvars Seatbelt and LightNav come back null
        // and GearExtended reads 1 while OnGround.
        t = t with
        {
            Seatbelt = null,
            LightNav = null,
            GearExtended = t.OnGround ? 1 : t.GearExtended,
        };

        var lv = t.LVars;
        // With no lvars, the record from the step above is returned as it is.
        if (lv == null || lv.Count == 0) return t;

        // Looks up the "L:"-prefixed key first, then the bare name; null when neither exists.
        double? V(string n) =>
            lv.TryGetValue("L:" + n, out var v) || lv.TryGetValue(n, out v) ? v : null;
        // Any value above zero counts as lit, so 0.5 is true and 0 or a negative is false; a
        // missing lvar stays null.
        bool? B(string n) => V(n) is { } v ? (v > 0) : null;
        // Null unless every named lvar is present, then true if at least one is lit. With CMD B at
        // 1 and the other three at 0 it gives true, but a missing CWS B makes it null even then.
        bool? any(params string[] ns)
        {
            // Materialised once so All and Any reuse the same lookups.
            var xs = ns.Select(B).ToList();
            return !xs.All(x => x.HasValue) ? null : xs.Any(x => x == true);
        }

        // VC_Autobrake_SW_VAL: 0,10,..,50 -> RTO OFF 1 2 3 MAX
        string PositionName(string n, params string[] names) =>
            V(n) is { } d && Math.Round(d / 10) is var i && i >= 0 && i < names.Length
                ? names[(int)i]
                : null;

        // AutopilotMaster and Autobrake keep the incoming value when their lvars are missing,
        // while Autothrust, FlightDirector, LocArmed and ApproachArmed become null. Autobrake
        // divides by ten before rounding, so 20 gives index 2 ("1") and 50 gives "MAX". A value of
        // 60 gives index 6, past the list, so the prior value stays.
        return t with
        {
            // (CMD A/B or CWS A/B) and not on the ground.
            AutopilotMaster = any("VC_CMD_A_SW_LIGHT_VAL", "VC_CMD_B_SW_LIGHT_VAL",
                "VC_CWS_A_SW_LIGHT_VAL", "VC_CWS_B_SW_LIGHT_VAL") is { } ap ? ap && !t.OnGround : t.AutopilotMaster,
            Autothrust = B("VC_AT_ARM_LIGHT_VAL"),
            FlightDirector = any("VC_MA_1_LIGHT_VAL", "VC_MA_2_LIGHT_VAL"),
            LocArmed = B("VC_VOR_LOC_SW_LIGHT_VAL"),
            ApproachArmed = B("VC_APP_SW_LIGHT_VAL"),

            Autobrake = PositionName("VC_Autobrake_SW_VAL", "RTO", "OFF", "1", "2", "3", "MAX")
                        ?? t.Autobrake,
        };
    }

    /// <summary>
    /// Nine detents map indices 0 to 8; index 9 or -1 comes back as its number.
    /// </summary>
    public string FlapName(int index) => index >= 0 && index < Flaps.Length ? Flaps[index] : index.ToString();

    // Lvars to poll for the iFly 737.
    public IReadOnlyList<string> LVars { get; } = new[]
    {
        // Autopilot/FD
        "VC_CMD_A_SW_LIGHT_VAL", "VC_CMD_B_SW_LIGHT_VAL",
        "VC_CWS_A_SW_LIGHT_VAL", "VC_CWS_B_SW_LIGHT_VAL",
        "VC_AT_ARM_LIGHT_VAL",
        "VC_MA_1_LIGHT_VAL", "VC_MA_2_LIGHT_VAL",
        "VC_N1_SW_LIGHT_VAL", "VC_SPEED_SW_LIGHT_VAL",
        "VC_VNAV_SW_LIGHT_VAL", "VC_LVL_CHG_SW_LIGHT_VAL",
        "VC_HDG_SEL_SW_LIGHT_VAL", "VC_LNAV_SW_LIGHT_VAL",
        "VC_VOR_LOC_SW_LIGHT_VAL", "VC_APP_SW_LIGHT_VAL",
        "VC_ALT_HLD_SW_LIGHT_VAL", "VC_VS_SW_LIGHT_VAL",
        "VC_IASMACH_SW_VAL",

        // Autopilot / autothrottle / FMC status lights
        "VC_AP_1_Indicators_Light_Color_VAL", "VC_AP_2_Indicators_Light_Color_VAL",
        "VC_AT_1_Indicators_Light_Color_VAL", "VC_AT_2_Indicators_Light_Color_VAL",
        "VC_FMC_1_Indicators_Light_Color_VAL", "VC_FMC_2_Indicators_Light_Color_VAL",

        // Overhead panels
        "VC_Autobrake_SW_VAL",
        "VC_Ignition_Select_SW_VAL",
        "VC_IRS_1_SW_VAL", "VC_IRS_2_SW_VAL",
        "VC_CAPT_EFIS_FPV_SW_VAL", "VC_CAPT_EFIS_VORADF_L_SW_VAL",
        "VC_HUD_MOVE_VAL",

        // Electrical panel
        "VC_ELECTRICAL_LIGHT_APU_GEN_OFF_BUS_LIGHT_VAL",
        "VC_ELECTRICAL_LIGHT_GRD_POWER_AVAILAB_LIGHT_VAL",
        "VC_ELECTRICAL_LIGHT_BAT_DISCHARGE_LIGHT_VAL",
        "VC_ELECTRICAL_LIGHT_DRIVE_1_LIGHT_VAL", "VC_ELECTRICAL_LIGHT_DRIVE_2_LIGHT_VAL",
        "VC_ELECTRICAL_LIGHT_GEN_OFF_BUS_1_LIGHT_VAL", "VC_ELECTRICAL_LIGHT_GEN_OFF_BUS_2_LIGHT_VAL",
        "VC_ELECTRICAL_LIGHT_SOURCE_OFF_1_LIGHT_VAL", "VC_ELECTRICAL_LIGHT_SOURCE_OFF_2_LIGHT_VAL",
        "VC_ELECTRICAL_LIGHT_TRANSFER_BUS_OFF_1_LIGHT_VAL", "VC_ELECTRICAL_LIGHT_TRANSFER_BUS_OFF_2_LIGHT_VAL",

        // Engine / APU
        "VC_ENGAPU_LIGHT_APU_FAULT_LIGHT_VAL",
        "VC_ENGAPU_LIGHT_APU_LOW_OIL_PRESSURE_LIGHT_VAL",
        "VC_ENGAPU_LIGHT_APU_OVER_SPEED_LIGHT_VAL",

        // Flight controls
        "VC_FLTCTRL_LIGHT_FLT_CTL_A_LOW_PRESSURE_LIGHT_VAL", "VC_FLTCTRL_LIGHT_FLT_CTL_B_LOW_PRESSURE_LIGHT_VAL",
        "VC_FLTCTRL_LIGHT_MACH_TRIM_FAIL_LIGHT_VAL", "VC_FLTCTRL_LIGHT_SPEED_TRIM_FAIL_LIGHT_VAL",
        "VC_FLTCTRL_LIGHT_STBY_HYD_LOW_PRESSURE_LIGHT_VAL", "VC_FLTCTRL_LIGHT_STBY_HYD_LOW_QUANTITY_LGHT_VAL",
        "VC_FLTCTRL_LIGHT_STBY_RUD_ON_LIGHT_VAL", "VC_FLTCTRL_LIGHT_YAW_DAMPER_LIGHT_VAL",

        // Fuel
        "VC_FUEL_LIGHT_FWD_1_LOW_PRESSURE_LIGHT_VAL", "VC_FUEL_LIGHT_FWD_2_LOW_PRESSURE_LIGHT_VAL",
        "VC_FUEL_LIGHT_AFT_1_LOW_PRESSURE_LIGHT_VAL", "VC_FUEL_LIGHT_AFT_2_LOW_PRESSURE_LIGHT_VAL",
        "VC_FUEL_LIGHT_CTR_L_LOW_PRESSURE_LIGHT_VAL", "VC_FUEL_LIGHT_CTR_R_LOW_PRESSURE_LIGHT_VAL",
        "VC_FUEL_LIGHT_ENG_VALVE_CLOSED_1_LIGHT_VAL", "VC_FUEL_LIGHT_ENG_VALVE_CLOSED_2_LIGHT_VAL",
        "VC_FUEL_LIGHT_SPAR_VALVE_CLOSED_1_LIGHT_VAL", "VC_FUEL_LIGHT_SPAR_VALVE_CLOSED_2_LIGHT_VAL",
        "VC_FUEL_LIGHT_FILTER_BYPASS_1_LIGHT_VAL", "VC_FUEL_LIGHT_FILTER_BYPASS_2_LIGHT_VAL",
        "VC_FUEL_LIGHT_VALVE_OPEN_LIGHT_VAL",

        // Maintenance / hydraulics
        "VC_WARNING_MAINT_LIGHT_LIGHT_VAL",
        "VC_HYDRAULIC_LIGHT_ENG_1_LOW_PRESSURE_VAL", "VC_HYDRAULIC_LIGHT_ENG_2_LOW_PRESSURE_VAL",
        "VC_HYDRAULIC_LIGHT_ELEC_1_LOW_PRESSURE_VAL", "VC_HYDRAULIC_LIGHT_ELEC_2_LOW_PRESSURE_VAL",

        // FMS / GPS
        "VC_FMS_IRS_L_LIGHT_ALIGN_LIGHT_VAL", "VC_FMS_IRS_L_LIGHT_DC_FAIL_LIGHT_VAL",
        "VC_FMS_IRS_L_LIGHT_FAULT_LIGHT_VAL", "VC_FMS_IRS_L_LIGHT_ON_DC_LIGHT_VAL",
        "VC_FMS_IRS_R_LIGHT_ALIGN_LIGHT_VAL", "VC_FMS_IRS_R_LIGHT_DC_FAIL_LIGHT_VAL",
        "VC_FMS_IRS_R_LIGHT_ON_DC_LIGHT_VAL", "VC_FMS_LIGHT_GPS_LIGHT_VAL",

        // General / status lights
        "VC_GENERAL_LIGHT_NOT_ARMED_LIGHT_VAL",

        // CDU 1 / 2 lights
        "VC_CDU_1_CALL_LIGHT_VAL", "VC_CDU_1_EXEC_LIGHT_VAL", "VC_CDU_1_FAIL_LIGHT_VAL",
        "VC_CDU_1_MSG_LIGHT_VAL", "VC_CDU_1_OFST_LIGHT_VAL",
        "VC_CDU_2_CALL_LIGHT_VAL", "VC_CDU_2_EXEC_LIGHT_VAL", "VC_CDU_2_FAIL_LIGHT_VAL",
        "VC_CDU_2_MSG_LIGHT_VAL", "VC_CDU_2_OFST_LIGHT_VAL",

        // Flood / panel
        "VC_Aft_Electronics_Flood_Light_SW_VAL",
        "VC_Aft_Electronics_Panel_Light_SW_VAL"
    };
}
