using System;
using System.Collections.Generic;

namespace GalsaVan.Core.Sim;

/// <summary>
/// Telemetry snapshot pulled from the simulator.
///
/// Values carry SimVar base units unless otherwise noted:
///   degrees / feet / knots / fpm / Hz-RPM / percent.
///
/// Optional fields are nullable: a value of <c>null</c> means the underlying
/// signal wasn't provided by the connector.
/// </summary>
public sealed record Telemetry
{
    // ============================================================
    // Core flight data
    // ============================================================
    public required DateTime CapturedAt { get; init; }

    /// <summary>Simulator clock time, when the connector provides it.</summary>
    public DateTime? SimTimeUtc { get; init; }

    /// <summary>
    /// Latitude in degrees, per the SimVar base units above. It is required, like Lon, so a
    /// snapshot cannot be built without a position. Left unset it would default to 0.0, which is a
    /// real coordinate and would pass unnoticed as a plausible point. With required, leaving it out
    /// of an object initializer is a compile-time error rather than a silent zero.
    /// </summary>
    public required double Lat { get; init; }
    /// <summary>
    /// Longitude in degrees, required for the same reason as Lat. The two must be set together to
    /// describe a position, since a default of 0.0 on either would still look like a valid point.
    /// </summary>
    public required double Lon { get; init; }

    /// <summary>Altitude MSL in feet.</summary>
    public double AltitudeMslFt { get; init; }

    /// <summary>Indicated altitude in feet.</summary>
    public double IndicatedAltitudeFt { get; init; }

    /// <summary>Altitude AGL in feet.</summary>
    public double AltitudeAglFt { get; init; }

    /// <summary>True heading in degrees (0-360).</summary>
    public double HeadingTrue { get; init; }

    /// <summary>Magnetic heading in degrees (0-360).</summary>
    public double HeadingMag { get; init; }

    /// <summary>Ground speed in knots.</summary>
    public double GroundSpeedKt { get; init; }

    /// <summary>Indicated airspeed in knots.</summary>
    public double IasKt { get; init; }

    /// <summary>Vertical speed in feet-per-minute (positive = climb).</summary>
    public double VsFpm { get; init; }

    /// <summary>Pitch attitude degrees (positive = nose up).</summary>
    public double PitchDeg { get; init; }

    /// <summary>Bank angle degrees (positive = right wing down).</summary>
    public double BankDeg { get; init; }

    /// <summary>G-force, normalized to ~1.0 in straight-and-level flight.</summary>
    public double GForce { get; init; }

    /// <summary>Captured at touchdown (vsFpm when wheels first hit). Null in flight.</summary>
    public double? TouchdownVsFpm { get; init; }

    /// <summary>True if the wheels are on the ground.</summary>
    public bool OnGround { get; init; }

    /// <summary>
    /// True if parking brake set. Null = source sim did not provide
    /// this signal.
    /// </summary>
    public bool? ParkingBrake { get; init; }

    /// <summary>
    /// Gear position 0..1 (0 = fully retracted, 1 = fully extended).
    /// Null = source sim did not provide this signal.
    /// </summary>
    public double? GearExtended { get; init; }

    /// <summary>Flap notch index (0 = clean).</summary>
    public int? FlapsIndex { get; init; }

    /// <summary>
    /// Flap lever position 0..1. Null when the signal is absent.
    /// </summary>
    public double? FlapsHandle { get; init; }

    /// <summary>
    /// Spoiler/ground-spoiler lever position 0..1. Null when absent.
    /// </summary>
    public double? SpoilersHandle { get; init; }

    /// <summary>Total fuel in pounds (sum of all tanks).</summary>
    public double FuelLbs { get; init; }

    /// <summary>Total aircraft weight in pounds.</summary>
    public double? TotalWeightLbs { get; init; }

    /// <summary>Empty (BOW) weight in pounds.</summary>
    public double? EmptyWeightLbs { get; init; }

    /// <summary>Engine count from sim.</summary>
    public int EngineCount { get; init; }

    /// <summary>Per-engine running flag. <c>[]</c> if not provided.</summary>
    public bool[] EnginesRunning { get; init; } = Array.Empty<bool>();

    /// <summary>Total fuel flow across engines in pounds per hour.</summary>
    public double? FuelFlowPph { get; init; }

    // ============================================================
    // Sim lights + transponder
    // ============================================================

    /// <summary>Beacon light on?</summary>
    public bool? LightBeacon { get; init; }
    /// <summary>Nav / position lights (red/green wingtip) on?</summary>
    public bool? LightNav { get; init; }
    /// <summary>Strobe lights on?</summary>
    public bool? LightStrobe { get; init; }
    /// <summary>Landing light(s) on?</summary>
    public bool? LightLanding { get; init; }
    /// <summary>Taxi light(s) on?</summary>
    public bool? LightTaxi { get; init; }
    /// <summary>Logo lights on?</summary>
    public bool? LightLogo { get; init; }
    /// <summary>Wing lights on?</summary>
    public bool? LightWing { get; init; }

    /// <summary>Current squawk code.</summary>
    public int? Transponder { get; init; }

    // ---- Autopilot + flight director -----------------------------

    /// <summary>AP master engaged?</summary>
    public bool? AutopilotMaster { get; init; }
    /// <summary>Autothrust enabled?</summary>
    public bool? Autothrust { get; init; }
    /// <summary>Flight-director cue bars on?</summary>
    public bool? FlightDirector { get; init; }
    /// <summary>LOC mode armed?</summary>
    public bool? LocArmed { get; init; }
    /// <summary>Approach / glideslope mode armed?</summary>
    public bool? ApproachArmed { get; init; }
    /// <summary>Expedite mode active?</summary>
    public bool? Expedite { get; init; }

    // ---- Brakes / spoilers ---------------------------------------

    /// <summary>Autobrake mode string.</summary>
    public string? Autobrake { get; init; }
    /// <summary>Spoilers / speed brakes armed?</summary>
    public bool? SpoilersArmed { get; init; }
    /// <summary>Speed brake handle deflection 0..1.</summary>
    public double? SpeedbrakePct { get; init; }

    // ---- Transponder + TCAS --------------------------------------

    /// <summary>Transponder mode string.</summary>
    public string? TransponderMode { get; init; }
    /// <summary>TCAS function mode string.</summary>
    public string? TcasMode { get; init; }
    /// <summary>Altitude reporting on/off.</summary>
    public bool? AltitudeReporting { get; init; }
    /// <summary>Standard barometric setting selected?</summary>
    public bool? BaroStd { get; init; }

    // ---- Anti-ice ------------------------------------------------

    /// <summary>Engine 1 anti-ice.</summary>
    public bool? EngineAntiIce1 { get; init; }
    /// <summary>Engine 2 anti-ice.</summary>
    public bool? EngineAntiIce2 { get; init; }
    /// <summary>Wing anti-ice.</summary>
    public bool? WingAntiIce { get; init; }
    /// <summary>Pitot / probe heat.</summary>
    public bool? ProbeHeat { get; init; }

    // ---- Engine controls -----------------------------------------

    /// <summary>Engine 1 master / fuel control.</summary>
    public bool? EngineMaster1 { get; init; }
    /// <summary>Engine 2 master / fuel control.</summary>
    public bool? EngineMaster2 { get; init; }
    /// <summary>Engine mode selector string.</summary>
    public string? EngineModeSelector { get; init; }

    // ---- APU + power ---------------------------------------------

    /// <summary>APU RPM as percent.</summary>
    public double? ApuRpm { get; init; }
    /// <summary>Battery master on?</summary>
    public bool? Battery { get; init; }
    /// <summary>External power connected?</summary>
    public bool? ExternalPower { get; init; }

    // ---- Sim state -----------------------------------------------

    /// <summary>Current sim-rate multiplier (1.0 = real time).</summary>
    public double SimRate { get; init; } = 1.0;
    /// <summary>True if the sim is paused.</summary>
    public bool Paused { get; init; }
    /// <summary>True if unlimited fuel is enabled in the sim.</summary>
    public bool? UnlimitedFuel { get; init; }

    // ---- Misc passenger comfort ----------------------------------

    /// <summary>Main entry door(s). True = open.</summary>
    public bool? DoorOpen { get; init; }
    /// <summary>Fasten seat belt sign.</summary>
    public bool? Seatbelt { get; init; }
    /// <summary>Local hour 0..23.</summary>
    public int? LocalHour { get; init; }

    // ---- Warning / abnormal-state flags --------------------------

    /// <summary>Overspeed warning active.</summary>
    public bool? OverspeedWarning { get; init; }
    /// <summary>Stall warning active.</summary>
    public bool? StallWarning { get; init; }
    /// <summary>Thrust reverser deployed.</summary>
    public bool? ReverserDeployed { get; init; }

    // ---- Optional / forward-looking fields -----------------------

    /// <summary>Per-aircraft LVar/DataRef pass-through.</summary>
    public IReadOnlyDictionary<string, double> LVars { get; init; }

    // ---- Slew (free-cam) state -------------------------------------

    /// <summary>
    /// True if the simulator is currently in slew ("free-cam") mode. When
    /// active the aircraft no longer represents a valid flight.
    /// </summary>
    public bool Slew { get; init; }

    // ---- ATC info ----

    /// <summary>
    /// Full display name of the aircraft as registered in the sim.
    /// </summary>
    public string? AircraftTitle { get; init; }

    /// <summary>ATC model code, e.g. "B789".</summary>
    public string? AtcModel { get; init; }

    /// <summary>ATC identifier (registration).</summary>
    public string? AtcId { get; init; }
}
