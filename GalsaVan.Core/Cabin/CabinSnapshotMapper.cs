namespace GalsaVan.Core.Cabin;

using Sim;

/// <summary>Telemetry onto the cabin's view of the flight.</summary>
public static class CabinSnapshotMapper
{
    /// <summary><paramref name="seconds"/> is the snapshot time on a steady clock. Signals the sim
    /// did not send keep the snapshot's defaults (gear down, brake and lights off, door unknown).</summary>
    public static CabinSnapshot From(Telemetry t, double seconds) => new()
    {
        T = seconds,
        OnGround = t.OnGround,
        AltFt = t.AltitudeMslFt,
        AglFt = t.AltitudeAglFt,
        GsKt = t.GroundSpeedKt,
        VsFpm = t.VsFpm,
        ParkingBrake = t.ParkingBrake ?? false,
        EnginesRunning = t.EnginesRunning.Count(r => r),
        DoorOpen = t.DoorOpen,
        GearDown = t.GearExtended is not { } g || g > 0.5,
        LandingLights = t.LightLanding ?? false,
        Strobes = t.LightStrobe ?? false,
        G = t.GForce,
        Seatbelt = t.Seatbelt,
    };
}
